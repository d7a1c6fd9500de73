// Stand-in for the maker's Ops library, which can't be had here: only SingleClient, which keeps
// one running instance per name by holding a system-wide named mutex.
using System.Threading;

namespace Ops
{
    public class SingleClient
    {
        private Mutex mutex;
        private bool ownsMutex;

        /// <summary>
        /// True when another running instance already holds the mutex of this name.
        /// </summary>
        public readonly bool existingClient;

        public SingleClient(string name)
        {
            mutex = new Mutex(true, name, out ownsMutex);
            existingClient = !ownsMutex;
        }

        /// <summary>
        /// Releases the mutex if this instance owns it and closes it; a second call does nothing.
        /// </summary>
        public void releaseMutex()
        {
            if (mutex == null)
                return;
            if (ownsMutex)
                mutex.ReleaseMutex();
            mutex.Close();
            mutex = null;
        }
    }
}
