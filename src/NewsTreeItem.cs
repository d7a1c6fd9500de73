/*
 * Holds a news entry's text and its links. The constructor creates the collection so links can be
 * added at once, and ObservableCollection tells bound WPF controls of each add or remove.
 */
using System.Collections.ObjectModel;
using System.Windows.Markup;
using System.Windows;
using System.Windows.Controls;

namespace UpdateApplication
{
    /* 
     *
     *  class NewsTreeItem
     *          ||
     *          \/
     *  newsLinks (list of class LinkTreeItem)
     * 
     */

    public class NewsTreeItem
    {
        public string NewsDescription { get; set; }
        public ObservableCollection<LinkTreeItem> NewsLinks { get; set; }
        
        public NewsTreeItem() {
            this.NewsLinks = new ObservableCollection<LinkTreeItem>();
        }
    }
}
