/*
 * Pairs a link target with its display text; the text starts empty and the Uri stays null until
 * set.
 */
using System;
using System.Windows.Markup;
using System.Windows;
using System.Windows.Controls;

namespace UpdateApplication
{
    public class LinkTreeItem
    {
        public LinkTreeItem()
        {
            LinkDescription = string.Empty;
        }

        public Uri LinkURI { get; set; }
        public string LinkDescription { get; set; }
    }
}
