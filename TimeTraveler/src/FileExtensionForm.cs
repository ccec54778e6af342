/*
 * Dialog that lists known file extensions with their descriptions and lets the user pick one or
 * more as a comma-separated wildcard pattern. The constructor fills the list from FileExtensions
 * and then wires the list and button handlers. Each selection change rebuilds Extension from
 * scratch. Select closes with DialogResult.OK and keeps that value, while Cancel clears it. Column
 * clicks sort the list through a nested comparer, and a repeated click on the same column reverses
 * the direction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Versioning;

namespace TimeTraveler
{
    public partial class FileExtensionForm : Form
    {
        public FileExtensionForm()
        {
            m_tracer = new Tracer(s_resources.GetString("ProductName"), null);

            InitializeComponent();
            Populate();

            m_list.SelectedIndexChanged += new EventHandler(SelectedIndexChanged);
            m_list.ColumnClick += new ColumnClickEventHandler(ListColumnClick);
            m_cancelButton.Click += new EventHandler(CancelButtonClick);
            m_selectButton.Click += new EventHandler(SelectButtonClick);
        }

        public string Extension
        {
            get
            {
                return m_extension;
            }
            set
            {
                m_extension = value;
            }
        }

        private void ListColumnClick(
            object sender,
            ColumnClickEventArgs arguments)
        {
            // Check if we are clicking the same column again
            if (arguments.Column == m_sortedOnColumn)
            {
                // Clicking the column already sorted on reverses the direction; clicking a new
                // column keeps the current direction.
                if (m_list.Sorting == SortOrder.Ascending)
                {
                    m_list.Sorting = SortOrder.Descending;
                }
                else
                {
                    m_list.Sorting = SortOrder.Ascending;
                }
            }

            m_sortedOnColumn = arguments.Column;
            // Assigning a new comparer makes the ListView re-sort its items with it.
            m_list.ListViewItemSorter = new ListViewItemComparer(arguments.Column, m_list.Sorting);
            m_list.SetSortIcon(arguments.Column, m_list.Sorting);
        }

        private void CancelButtonClick(
            object sender, EventArgs arguments)
        {
            // Clearing Extension means a cancelled dialog hands back null even when items were
            // selected.
            Extension = null;
            Close();
        }

        private void SelectButtonClick(
            object sender,
            EventArgs arguments)
        {
            // Extension already holds the pattern built by the last selection change; setting
            // DialogResult marks the close as accepted.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void SelectedIndexChanged(
            object sender,
            EventArgs arguments)
        {
            // The pattern is rebuilt from the whole current selection each time: items whose first
            // column reads .txt and .cs yield "*.txt,*.cs". The Select button is enabled only
            // while at least one item contributed.
            Extension = null;
            bool anySelection = false;
            foreach (ListViewItem item in m_list.SelectedItems)
            {
                if (item.SubItems != null && item.SubItems.Count > 0)
                {
                    if (Extension != null && Extension.Length > 0)
                    {
                        Extension += ",";
                    }
                    Extension += "*" + item.SubItems[0].Text;
                    anySelection = true;
                }
            }
            m_selectButton.Enabled = anySelection;
        }

        /// <summary>
        /// Builds 16x16 images keyed by extension from each entry's Icon string, read as a file
        /// path, a comma and an icon index: "shell32.dll,4" extracts icon 4 of shell32.dll. Only
        /// the first 10 extensions that yield an icon are included.
        /// </summary>
        private ImageList CreateImageList(
            FileExtensions fileExtensions)
        {
            // An ImageList to hold icons for each type
            ImageList imageList = new ImageList();
            imageList.ImageSize = new Size(16, 16);
            imageList.ColorDepth = ColorDepth.Depth8Bit;

            int iconCount = 0;

            // Go through each extension
            foreach (KeyValuePair<string, FileExtension> entry in fileExtensions)
            {
                Icon icon = null;
                // Get the icon from the file
                if (entry.Value.Icon != null)
                {
                    string file = entry.Value.Icon;
                    int comma = file.IndexOf(",");
                    if (comma != -1)
                    {
                        file = file.Substring(0, comma);
                    }

                    try
                    {
                        // A trailing comma leaves no index, so no icon is extracted. Without a
                        // comma, comma is -1 and the whole string is parsed as the index. Any
                        // parse or extraction exception is logged and the entry gets no icon.
                        if (comma + 1 < entry.Value.Icon.Length)
                        {
                            int index = Int32.Parse(entry.Value.Icon.Substring(comma + 1));
                            IntPtr iconHandle = ExtractIcon(IntPtr.Zero, file, index);
                            if (iconHandle != IntPtr.Zero)
                            {
                                // The icon is cloned so the managed copy stays valid after the
                                // native handle from ExtractIcon is destroyed.
                                icon = (Icon)Icon.FromHandle(iconHandle).Clone();
                                DestroyIcon(iconHandle);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        m_tracer.Log(
                            String.Format(s_resources.GetString("LogException"), exception.Message),
                            exception.StackTrace,
                            Tracer.TraceType.Error);
                        icon = null;
                    }
                }

                if (icon != null)
                {
                    // Add the icon to the list of reference icons
                    imageList.Images.Add(entry.Key, icon);

                    // Do we have 10 icons already?
                    iconCount++;
                    if (iconCount == 10)
                    {
                        break;
                    }
                }
            }
            return imageList;
        }

        [DllImport("shell32.dll")]
        static extern IntPtr ExtractIcon(IntPtr instance, string fileName, int iconIndex);

        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// Only extensions with a non-empty description are listed. Column 0 holds the extension,
        /// which SelectedIndexChanged reads back, and column 1 holds the description.
        /// </summary>
        private void Populate()
        {
            // Get the file extensions that we know about
            FileExtensions fileExtensions = new FileExtensions();

            // Go through each extension and add them to the list
            foreach (KeyValuePair<string, FileExtension> entry in fileExtensions)
            {
                // Do we have a description for this extension?
                if (entry.Value.Description != null && entry.Value.Description.Length > 0)
                {
                    String[] listEntries = new String[2];
                    listEntries[0] = entry.Key;
                    listEntries[1] = entry.Value.Description;
                    ListViewItem item = new ListViewItem(listEntries);
                    m_list.Items.Add(item);
                }
            }
        }

        // Comparer class to sort the list entries
        private class ListViewItemComparer : System.Collections.IComparer
        {
            private int m_column;
            private SortOrder m_order;

            public ListViewItemComparer()
            {
                m_column = 0;
            }
            public ListViewItemComparer(int column, SortOrder order)
            {
                m_column = column;
                m_order = order;
            }
            /// <summary>
            /// Compares the text of the chosen column with String.Compare; any order other than
            /// Ascending swaps the operands, which gives the reverse order.
            /// </summary>
            public int Compare(
                object x,
                object y)
            {
                if (m_order == SortOrder.Ascending)
                {
                    return String.Compare(((ListViewItem)x).SubItems[m_column].Text, ((ListViewItem)y).SubItems[m_column].Text);
                }
                else
                {
                    return String.Compare(((ListViewItem)y).SubItems[m_column].Text, ((ListViewItem)x).SubItems[m_column].Text);
                }
            }
        }

        private string m_extension;
        /// <summary>
        /// Column last sorted on. It starts at 0, so the first click on the first column toggles
        /// the current order.
        /// </summary>
        private int m_sortedOnColumn;
        private Tracer m_tracer;
        /// <summary>
        /// Resources of the TimeTraveler type, shared by all instances, supplying the product name
        /// and the exception log format.
        /// </summary>
        private static ComponentResourceManager s_resources = new ComponentResourceManager(typeof(TimeTraveler));
    }
}
