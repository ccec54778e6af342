// Stand-in for Windows Explorer, the program that hosts the TimeTraveler band: one window with a
// folder view (the entries of the current folder; selecting, and opening a folder to navigate) and
// the band docked under it. It hands the band its site as Explorer does (SetSite with the browser
// window, the input object site and the shell browser whose view gives the selection as CF_HDROP),
// shows it with ShowDW, and raises the navigation events through the WebBrowserClass stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using SHDocVw;
using Shell32;
using TimeTraveler;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace ExplorerHost
{
    public class ExplorerWindow : Form, IServiceProviderCOM, IInputObjectSite, IShellBrowser, IShellView
    {
        private const int S_OK = 0;
        private const int E_NOTIMPL = unchecked((int)0x80004001);

        private readonly Label m_address = new Label();
        private readonly System.Windows.Forms.ListView m_folderView = new System.Windows.Forms.ListView();
        private ShellFolderView m_shellFolderView;
        private string m_folder;

        public ExplorerWindow(string folder)
        {
            Text = "Explorer";
            Size = new System.Drawing.Size(900, 600);
            m_address.Dock = DockStyle.Top;
            m_folderView.Dock = DockStyle.Fill;
            m_folderView.View = View.Details;
            m_folderView.Columns.Add("Name", 400);
            m_folderView.Columns.Add("Date modified", 200);
            m_folderView.HideSelection = false;
            m_folderView.SelectedIndexChanged += delegate { SelectionChanged(); };
            m_folderView.ItemActivate += delegate { OpenSelection(); };
            Controls.Add(m_folderView);
            Controls.Add(m_address);

            Browser = new WebBrowserClass();
            Browser.HWND = (int)Handle;
            Browser.FullName = Application.ExecutablePath;
            Browser.OpenFolder = OpenFolder;
            Browser.BrowserBarShown += delegate(string classId, bool show) { if (Band != null) Band.Visible = show; };
            Navigate(folder);

            // As Explorer does: the band gets its site, then is shown.
            Band = new TimeTraveler.TimeTraveler();
            ((IObjectWithSite)Band).SetSite(this);
            Band.Dock = DockStyle.Bottom;
            Controls.Add(Band);
            Band.ShowDW(true);
        }

        public WebBrowserClass Browser { get; private set; }

        public TimeTraveler.TimeTraveler Band { get; private set; }

        public System.Windows.Forms.ListView FolderView { get { return m_folderView; } }

        public void Navigate(string location)
        {
            object empty = null;
            Browser.Navigate(location, ref empty, ref empty, ref empty, ref empty);
        }

        /// <summary>A location is a folder path or a file URL of one.</summary>
        private static string FolderOf(string location)
        {
            return location.StartsWith("file://") ? location.Substring("file://".Length) : location;
        }

        private object OpenFolder(string location)
        {
            string folder = FolderOf(location);
            if (!Directory.Exists(folder))
            {
                return null;
            }
            m_folder = folder;
            m_address.Text = folder;
            m_folderView.Items.Clear();
            foreach (string entry in Directory.GetFileSystemEntries(folder).OrderBy(e => e))
            {
                ListViewItem item = new ListViewItem(Path.GetFileName(entry));
                item.SubItems.Add(File.GetLastWriteTime(entry).ToString());
                item.Tag = entry;
                m_folderView.Items.Add(item);
            }
            m_shellFolderView = new ShellFolderView();
            return m_shellFolderView;
        }

        private List<string> SelectedPaths()
        {
            return m_folderView.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag).ToList();
        }

        private void SelectionChanged()
        {
            foreach (ListViewItem item in m_folderView.Items)
            {
                object folderItem = new FolderItem((string)item.Tag);
                m_shellFolderView.SelectItem(ref folderItem, item.Selected ? 1 : 0);
            }
        }

        private void OpenSelection()
        {
            List<string> selection = SelectedPaths();
            if (selection.Count == 1 && Directory.Exists(selection[0]) && m_shellFolderView.OnDefaultVerbInvoked())
            {
                Navigate(selection[0]);
            }
        }

        #region The band's site
        public void QueryService(ref Guid guid, ref Guid riid, out object Obj)
        {
            Obj = (guid == new Guid("{0002DF05-0000-0000-C000-000000000046}")) ? (object)Browser : this;
        }

        public int OnFocusChangeIS(object punkObj, int fSetFocus)
        {
            return S_OK;
        }

        int IShellBrowser.GetWindow(out IntPtr phwnd) { phwnd = Handle; return S_OK; }
        int IShellBrowser.ContextSensitiveHelp(bool fEnterMode) { return E_NOTIMPL; }
        public int InsertMenusSB(IntPtr hmenuShared, ref IntPtr lpMenuWidths) { return E_NOTIMPL; }
        public int SetMenuSB(IntPtr hmenuShared, IntPtr holemenuRes, IntPtr hwndActiveObject) { return E_NOTIMPL; }
        public int RemoveMenusSB(IntPtr hmenuShared) { return E_NOTIMPL; }
        public int SetStatusTextSB(string pszStatusText) { return E_NOTIMPL; }
        public int EnableModelessSB(bool fEnable) { return E_NOTIMPL; }
        public int TranslateAcceleratorSB(IntPtr pmsg, short wID) { return E_NOTIMPL; }
        public int BrowseObject(IntPtr pidl, uint wFlags) { return E_NOTIMPL; }
#pragma warning disable 618
        public int GetViewStateStream(uint grfMode, ref System.Runtime.InteropServices.UCOMIStream ppStrm) { return E_NOTIMPL; }
#pragma warning restore 618
        public int GetControlWindow(uint id, ref IntPtr phwnd) { return E_NOTIMPL; }
        public int SendControlMsg(uint id, uint uMsg, UIntPtr wParam, IntPtr lParam, ref IntPtr pret) { return E_NOTIMPL; }
        public int QueryActiveShellView(ref IShellView ppshv) { ppshv = this; return S_OK; }
        public int OnViewWindowActive(IShellView pshv) { return E_NOTIMPL; }
        public int SetToolbarItems(IntPtr lpButtons, uint nButtons, uint uFlags) { return E_NOTIMPL; }

        int IShellView.GetWindow(out IntPtr phwnd) { phwnd = m_folderView.Handle; return S_OK; }
        int IShellView.ContextSensitiveHelp(bool fEnterMode) { return E_NOTIMPL; }
        public int TranslateAcceleratorA(IntPtr pmsg) { return E_NOTIMPL; }
        public int EnableModeless(bool fEnable) { return E_NOTIMPL; }
        public int UIActivate(SVUIA_STATUS uState) { return E_NOTIMPL; }
        int IShellView.Refresh() { return E_NOTIMPL; }
        public int CreateViewWindow(IShellView psvPrevious, ref FOLDERSETTINGS pfs, IShellBrowser psb, ref RECT prcView, out IntPtr phWnd) { phWnd = IntPtr.Zero; return E_NOTIMPL; }
        public int DestroyViewWindow() { return E_NOTIMPL; }
        public int GetCurrentInfo(ref FOLDERSETTINGS pfs) { return E_NOTIMPL; }
        public int AddPropertySheetPages(uint dwReserved, IntPtr pfnPtr, IntPtr lparam) { return E_NOTIMPL; }
        public int SaveViewState() { return E_NOTIMPL; }
        public int SelectItem(IntPtr pidlItem, uint uFlags) { return E_NOTIMPL; }

        /// <summary>The selection of the folder view, as a data object offering CF_HDROP.</summary>
        public int GetItemObject(uint uItem, ref Guid riid, ref IntPtr ppv)
        {
            ppv = Marshal.GetIUnknownForObject(new DroppedFiles(SelectedPaths()));
            return S_OK;
        }
        #endregion
    }

    /// <summary>Paths offered as CF_HDROP: a DROPFILES header followed by wide, double-null-terminated names.</summary>
    public class DroppedFiles : ComTypes.IDataObject
    {
        private const short CF_HDROP = 15;
        private const int DV_E_FORMATETC = unchecked((int)0x80040064);
        private const int DropFilesSize = 20;
        private readonly List<string> m_paths;

        public DroppedFiles(List<string> paths)
        {
            m_paths = paths;
        }

        public int QueryGetData(ref ComTypes.FORMATETC format)
        {
            return format.cfFormat == CF_HDROP && (format.tymed & ComTypes.TYMED.TYMED_HGLOBAL) != 0 ? 0 : DV_E_FORMATETC;
        }

        public void GetData(ref ComTypes.FORMATETC format, out ComTypes.STGMEDIUM medium)
        {
            if (QueryGetData(ref format) != 0)
            {
                Marshal.ThrowExceptionForHR(DV_E_FORMATETC);
            }
            byte[] names = Encoding.Unicode.GetBytes(string.Concat(m_paths.Select(p => p + "\0")) + "\0");
            IntPtr block = Marshal.AllocHGlobal(DropFilesSize + names.Length);
            Marshal.WriteInt32(block, 0, DropFilesSize);
            Marshal.WriteInt64(block, 4, 0);
            Marshal.WriteInt32(block, 12, 0);
            Marshal.WriteInt32(block, 16, 1);
            Marshal.Copy(names, 0, block + DropFilesSize, names.Length);
            medium = new ComTypes.STGMEDIUM { tymed = ComTypes.TYMED.TYMED_HGLOBAL, unionmember = block };
        }

        public void GetDataHere(ref ComTypes.FORMATETC format, ref ComTypes.STGMEDIUM medium) { throw new NotImplementedException(); }
        public int GetCanonicalFormatEtc(ref ComTypes.FORMATETC formatIn, out ComTypes.FORMATETC formatOut) { formatOut = formatIn; return DV_E_FORMATETC; }
        public void SetData(ref ComTypes.FORMATETC formatIn, ref ComTypes.STGMEDIUM medium, bool release) { throw new NotImplementedException(); }
        public ComTypes.IEnumFORMATETC EnumFormatEtc(ComTypes.DATADIR direction) { throw new NotImplementedException(); }
        public int DAdvise(ref ComTypes.FORMATETC pFormatetc, ComTypes.ADVF advf, ComTypes.IAdviseSink adviseSink, out int connection) { connection = 0; return E_NOTIMPL; }
        public void DUnadvise(int connection) { throw new NotImplementedException(); }
        public int EnumDAdvise(out ComTypes.IEnumSTATDATA enumAdvise) { enumAdvise = null; return E_NOTIMPL; }
        private const int E_NOTIMPL = unchecked((int)0x80004001);
    }
}
