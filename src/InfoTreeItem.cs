/*
 * Holds one detail row of a version: a text with an image, where the text starts as an empty
 * string rather than null.
 */
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;

namespace UpdateApplication
{
    public class InfoTreeItem
    {
        public InfoTreeItem()
        {
            InfoDescription = string.Empty;
        }

        public string InfoDescription { get; set; }
        public ImageSource InfoImageUri { get; set; }
    }
}
