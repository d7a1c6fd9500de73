/*
 * Middle tier of the version tree: a version's link and text plus its info rows. The constructor
 * creates the row collection empty, and it notifies bound controls of changes; the Uri and text
 * stay null until set.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Markup;
using System.Windows;
using System.Windows.Controls;

namespace UpdateApplication
{
    public class VersionTreeItem
    {
        public Uri VersionURI { get; set; }

        public string VersionDescription { get; set; }

        public ObservableCollection<InfoTreeItem> VersionsLinks { get; set; }

        public VersionTreeItem()
        {
            this.VersionsLinks = new ObservableCollection<InfoTreeItem>();
        }
    }
}
