/*
 * Top level of a three-tier tree: a history holds versions, and each version holds info rows. The
 * constructor creates the collection so callers can add to it without a null check, and as an
 * ObservableCollection it tells bound WPF controls of each change. The description has no default
 * and stays null until set.
 */
using System.Collections.ObjectModel;
using System.Windows.Markup;
using System.Windows;
using System.Windows.Controls;

namespace UpdateApplication
{
    /* 
     *
     *  class VersionHistoryTreeItem
     *          ||
     *          \/
     *  versions (list of class VersionTreeItem)
     *          ||
     *          \/
     *  class VersionTreeItem
     *          ||
     *          \/
     *  links (list of class InfoTreeItem)
     * 
     */

    public class VersionHistoryTreeItem
    {
        public string VersionHistoryDescription { get; set; }

        public ObservableCollection<VersionTreeItem> VersionsHistoryLinks { get; set; }

        public VersionHistoryTreeItem()
        {
            this.VersionsHistoryLinks = new ObservableCollection<VersionTreeItem>();
        }
    }
}
