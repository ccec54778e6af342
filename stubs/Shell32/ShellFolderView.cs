// Stand-in for Windows' Shell32 interop assembly: the folder view of an Explorer window
// (ShellFolderView) with its selected items, only as far as the TimeTraveler band uses it. The
// program hosting the band fills the selection and raises the view's events.
using System.Collections;
using System.Collections.Generic;

namespace Shell32
{
    public delegate void DShellFolderViewEvents_SelectionChangedEventHandler();
    public delegate bool DShellFolderViewEvents_VerbInvokedEventHandler();
    public delegate bool DShellFolderViewEvents_DefaultVerbInvokedEventHandler();
    public delegate bool DShellFolderViewEvents_BeginDragEventHandler();

    /// <summary>An item of a folder: a file or folder at Path.</summary>
    public class FolderItem
    {
        public FolderItem(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class FolderItems : IEnumerable
    {
        readonly List<FolderItem> m_items;

        public FolderItems(IEnumerable<FolderItem> items)
        {
            m_items = new List<FolderItem>(items);
        }

        public IEnumerator GetEnumerator()
        {
            return m_items.GetEnumerator();
        }
    }

    public class ShellFolderView
    {
        readonly List<FolderItem> m_selection = new List<FolderItem>();

        public event DShellFolderViewEvents_SelectionChangedEventHandler SelectionChanged;
        public event DShellFolderViewEvents_VerbInvokedEventHandler VerbInvoked;
        public event DShellFolderViewEvents_DefaultVerbInvokedEventHandler DefaultVerbInvoked;
        public event DShellFolderViewEvents_BeginDragEventHandler BeginDrag;

        public FolderItems SelectedItems()
        {
            return new FolderItems(m_selection);
        }

        /// <summary>Selects the item (a FolderItem); flags 0 deselects it, any other value selects it.</summary>
        public void SelectItem(ref object item, int flags)
        {
            FolderItem folderItem = item as FolderItem;
            m_selection.RemoveAll(i => i.Path == folderItem.Path);
            if (flags != 0)
                m_selection.Add(folderItem);
            OnSelectionChanged();
        }

        /// <summary>The user opened an item (Enter or double click); true lets the view carry on.</summary>
        public bool OnDefaultVerbInvoked()
        {
            return DefaultVerbInvoked == null || DefaultVerbInvoked();
        }

        public void OnSelectionChanged()
        {
            if (SelectionChanged != null)
                SelectionChanged();
        }
    }
}
