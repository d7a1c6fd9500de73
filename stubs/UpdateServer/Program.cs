// Stand-in for the update server, which can't be had here: it answers GET /updatecheck/{code}
// with the change log file that it was started with, and 404 to any other path.
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace UpdateServer
{
    public class Program
    {
        /// <summary>
        /// Started as "dotnet run --project stubs/UpdateServer -- stubs/changelog.xml"; listens on
        /// this machine only.
        /// </summary>
        public static void Main(string[] args)
        {
            string changelogPath = Path.GetFullPath(args[0]);

            WebApplication app = WebApplication.Create();
            // The code may be empty, as it is when the edition has no .lic file. The file is read
            // afresh at each request, so an edited file is a new change log for the program.
            app.MapGet("/updatecheck/{code?}",
                () => Results.Bytes(File.ReadAllBytes(changelogPath), "text/xml"));
            app.Run("http://127.0.0.1:8080");
        }
    }
}
