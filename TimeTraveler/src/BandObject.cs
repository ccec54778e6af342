using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using SHDocVw;
using Timer = System.Windows.Forms.Timer;
using System.Runtime.InteropServices.ComTypes;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace TimeTraveler {
    
    /// <summary>
    /// Summary description for the BandObject.
    /// </summary>
    public partial class BandObject : UserControl, IObjectWithSite, IDeskBand, IDockingWindow, IOleWindow, IInputObject {
        //Registry keys
        private const string c_ieToolbarRegistryKey =
            @"SOFTWARE\Microsoft\Internet Explorer\Toolbar";

        /// <summary>
        /// Read by GetInstallationPath under HKEY_LOCAL_MACHINE; the install directory is kept in
        /// the InstallDir value.
        /// </summary>
        protected const string c_timeTravelerRegistryKey =
            @"SOFTWARE\Harbor Pine Software\TimeTraveler";
        protected const string c_installDirValue = "InstallDir";

        //HRESULT return values
        private const int E_FAIL = unchecked((int) 0x80004005);
        private const int E_NOTINTERFACE = unchecked((int) 0x80004002);
        private const int S_OK = 0;
        private const int DV_E_LINDEX = unchecked((int) 0x8004006A);
        private const int DV_E_TYMED = unchecked((int) 0x80040069);
        private const int DV_E_FORMATETC = unchecked((int) 0x80040064);
        private const int DV_E_DVASPECT = unchecked((int)0x8004006B);
        private const int OLE_E_NOTRUNNING = DV_E_DVASPECT - 2;

        //Standard Clipboard Format Constants
        private const int CF_TEXT = 1;
        private const int CF_SYLK = 4;
        private const int CF_HDROP = 15;
        private const int CF_UNICODETEXT = 13;

        //Custom clip formats
        private const string CFSTR_INETURL = "UniformResourceLocator";
        private const string CFSTR_SHELLIDLIST = "Shell IDList Array";

        /// <summary>
        /// This component loads resource data from it's associated .resx assembly.
        /// </summary>
        protected static System.ComponentModel.ComponentResourceManager s_resources;

        protected static readonly string s_name;

        static BandObject() {
            s_resources = new System.ComponentModel.ComponentResourceManager(typeof(TimeTraveler));
            s_name = s_resources.GetString("ProductName");
        }

        public event EventHandler ExplorerAttached;
        public event EventHandler ExplorerDetaching;

        protected SHDocVw.WebBrowserClass Explorer = null;
        protected IInputObjectSite BandObjectSite = null;
        protected IShellBrowser m_shellBrowser = null;
        protected IShellView m_shellView = null;
        private Tracer m_tracer;
        private string m_title;

        /// <summary>
        /// -1 in every size field is the starting value, and the DefaultValue attributes below
        /// repeat it so the designer leaves it out of generated code.
        /// </summary>
        private Size m_minSize = new Size(-1, -1);
        private Size m_maxSize = new Size(-1, -1);
        private Size m_integralSize = new Size(-1, -1);

        public BandObject() {
            InitializeComponent();
            m_tracer = new Tracer(s_name);
        }

        private void InitializeComponent() {
            this.SuspendLayout();

            this.BackColor = SystemColors.ControlLightLight;
            this.Margin = new Padding(0, 0, 0, 0);
            this.Name = s_name;
            this.Top = 0;

            this.ResumeLayout(false);
        }

        [Browsable(true), DefaultValue("")]
        public string Title {
            get { return m_title; }
            set { m_title = value; }
        }

        [DefaultValue(typeof(Size), "-1,-1"), Browsable(true)]
        public Size MinSize {
            get { return m_minSize; }
            set { m_minSize = value; }
        }

        [DefaultValue(typeof(Size), "-1,-1"), Browsable(true)]
        public Size MaxSize {
            get { return m_maxSize; }
            set { m_maxSize = value; }
        }

        [DefaultValue(typeof(Size), "-1,-1"), Browsable(true)]
        public Size IntegralSize {
            get { return m_integralSize; }
            set { m_integralSize = value; }
        }
        
        #region IDeskBand Members

        /// <summary>
        /// The host sets bits in dwMask for the fields it wants, so only those fields are written.
        /// Sizes are handed over unchanged, so the -1 defaults reach the shell as -1.
        /// </summary>
        public virtual void GetBandInfo(uint dwBandID, uint dwViewMode, ref DESKBANDINFO dbi) {
            if ((dbi.dwMask & DBIM.TITLE) != 0) {
                dbi.wszTitle = Title;
            }

            if ((dbi.dwMask & DBIM.ACTUAL) != 0) {
                dbi.ptActual.X = Size.Width;
                dbi.ptActual.Y = Size.Height;
            }

            if ((dbi.dwMask & DBIM.MAXSIZE) != 0) {
                dbi.ptMaxSize.X = this.MaxSize.Width;
                dbi.ptMaxSize.Y = this.MaxSize.Height;
            }

            if ((dbi.dwMask & DBIM.MINSIZE) != 0) {
                dbi.ptMinSize.X = MinSize.Width;
                dbi.ptMinSize.Y = MinSize.Height;
            }

            if ((dbi.dwMask & DBIM.INTEGRAL) != 0) {
                dbi.ptIntegral.X = IntegralSize.Width;
                dbi.ptIntegral.Y = IntegralSize.Height;
            }

            if ((dbi.dwMask & DBIM.MODEFLAGS) != 0) {
                // The band always reports the same mode flags: variable height with no gripper and
                // no margins, whatever size properties are set.
                dbi.dwModeFlags = DBIMF.FIXED |
                    DBIMF.VARIABLEHEIGHT |
                    DBIMF.DEBOSSED |
                    DBIMF.NOGRIPPER |
                    DBIMF.NOMARGINS;
            }

            if ((dbi.dwMask & DBIM.BKCOLOR) != 0) {
                //Use the default background color by removing this flag.
                dbi.dwMask &= ~(DBIM.BKCOLOR);
            }
        }

        #endregion

        #region IDockingWindow Members

        public virtual void ShowDW(bool fShow) {
            if (fShow) {
                Show();
            }else{
                Hide();
            }
        }

        /// <summary>
        /// The control is disposed here, so a band closed by the host cannot be shown again.
        /// </summary>
        public virtual void CloseDW(uint dwReserved) {
            Dispose(true);
        }

        public virtual void ResizeBorderDW(IntPtr prcBorder,
        [MarshalAs(UnmanagedType.IUnknown)] object punkToolbarSite, bool fReserved) {
            // Not used by a band object.
        }

        #endregion

        #region IOleWindow Members

        public virtual void GetWindow(out IntPtr phwnd) {
            // Reading Handle creates the window if it does not exist yet, so the host always gets
            // a valid HWND.
            phwnd = Handle;
        }

        public virtual void ContextSensitiveHelp(bool fEnterMode) {
            // Not used in a band object.
        }

        #endregion

        public void Navigate(String url) {
            Marshal.GetNativeVariantForObject(Explorer, IntPtr.Zero);
        }

        #region IObjectWithSite Members

        /// <summary>
        /// Explorer hands in its site when it shows the band and null when it takes the band away.
        /// The site is the band's IInputObjectSite, and its services give the browser window
        /// (Explorer) and the shell browser that GetViewSelection reads.
        /// </summary>
        public virtual void SetSite(Object pUnkSite) {
            if (Explorer != null) {
                OnExplorerDetaching(EventArgs.Empty);
            }
            BandObjectSite = pUnkSite as IInputObjectSite;
            Explorer = null;
            m_shellBrowser = null;
            if (BandObjectSite == null) {
                return;
            }

            try {
                IServiceProviderCOM serviceProvider = (IServiceProviderCOM) pUnkSite;
                Guid service = ExplorerGUIDs.IID_IWebBrowserApp;
                Guid riid = ExplorerGUIDs.IID_IUnknown;
                object browser;
                serviceProvider.QueryService(ref service, ref riid, out browser);
                Explorer = browser as WebBrowserClass;

                service = ExplorerGUIDs.SID_STopLevelBrowser;
                riid = ExplorerGUIDs.IID_IShellBrowser;
                serviceProvider.QueryService(ref service, ref riid, out browser);
                m_shellBrowser = browser as IShellBrowser;
            }
            catch (Exception e) {
                m_tracer.Log(String.Format(CultureInfo.CurrentCulture, s_resources.GetString("LogException"), e.Message), Tracer.TraceType.Error);
            }

            if (Explorer != null) {
                OnExplorerAttached(EventArgs.Empty);
            }
        }

        /// <summary>
        /// With no site, an E_FAIL COMException reaches the caller. A failed query is only logged,
        /// so the caller gets null with no error.
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2103:ReviewImperativeSecurity")]
        public virtual void GetSite(ref Guid riid, out Object ppvSite) {
            ppvSite = null;

            if (BandObjectSite == null) {
                Marshal.ThrowExceptionForHR(E_FAIL);
            }

            IServiceProviderCOM serviceProvider = BandObjectSite as IServiceProviderCOM;
            Guid iidUnknown = ExplorerGUIDs.IID_IUnknown;

            try {
                // riid is passed as the service id, and the interface asked for is IUnknown.
                serviceProvider.QueryService(ref riid, ref iidUnknown, out ppvSite);
            }
            catch (COMException e) {
                Trace.TraceError("GetSite() failed: " + e.Message);
            }
            catch(Exception e) {
                Trace.TraceError("GetSite() failed: " + e.Message);
                m_tracer.Log(String.Format(CultureInfo.CurrentCulture, s_resources.GetString("LogException"), e.Message), Tracer.TraceType.Error);
            }
        }

        #endregion

        #region IInputObject Members

        /// <summary>
        /// Only activation is handled; a zero fActivate does nothing. Exceptions are logged and
        /// never reach the host.
        /// </summary>
        public virtual void UIActivateIO(int fActivate, ref MSG Msg) {
            try {
                if (fActivate != 0) {
                    // GetNextControl(this, true) gives the first child in tab order. When Shift is
                    // held, the step goes back from that child, and null means nothing is
                    // selected.
                    Control next = GetNextControl(this, true);
                    if (Control.ModifierKeys == Keys.Shift) {
                        next = GetNextControl(next, false);
                    }

                    if (next != null) {
                        next.Select();
                    }

                    //This is necessary to set the focus properly for when the task bar 
                    //band is being resized.
                    Focus();
                }
            }
            catch (Exception e) {
                m_tracer.Log(String.Format(CultureInfo.CurrentCulture, s_resources.GetString("LogException"), e.Message), Tracer.TraceType.Error);
            }
        }

        public virtual int HasFocusIO() {
            // S_FALSE tells the host the band does not hold focus.
            return (ContainsFocus ? S_OK : (int)S.FALSE);
        }

        public virtual int TranslateAcceleratorIO(ref MSG msg) {
            try {
                if (msg.message == Win32.WM_KEYDOWN) {
                    //Tab the next control
                    if (((uint) msg.wParam == (uint) Keys.Tab) || ((uint) msg.wParam == (uint) Keys.F6)) {
                        // wrap is false, so past the last or first tab stop this returns false.
                        // The method then returns S_FALSE and the host moves focus out of the
                        // band.
                        if (SelectNextControl(ActiveControl,
                            Control.ModifierKeys != Keys.Shift, true, true, false)) {
                            return S_OK;
                        }
                    }
                }
            }
            catch (Exception e) {
                m_tracer.Log(String.Format(CultureInfo.CurrentCulture, s_resources.GetString("LogException"), e.Message), Tracer.TraceType.Error);
            }

            // S_FALSE: the key was not handled and the host processes it itself.
            return (int)S.FALSE;
        }

        #endregion

        /// <summary>
        /// Register the component as a Band Object.
        /// </summary>
        /// <param name="t">The Type to register as a Band Object.</param> 
        [ComRegisterFunction]
        public static void Register(Type t) {
            // The event source must exist before the WriteEntry calls below can log under s_name.
            CreateEventLogSource(s_name, "Registration");
            EventLog.WriteEntry(s_name, s_resources.GetString("LogRegistration"));

            try {
                //Get the CLSID
                string clsid = t.GUID.ToString("B");
                //Create the subkey
                string subkey = "CLSID\\" + clsid;
                RegistryKey clsidKey = Registry.ClassesRoot.CreateSubKey(subkey);

                if (clsidKey == null) {
                    EventLog.WriteEntry(s_name, string.Format(CultureInfo.CurrentCulture, s_resources.GetString("LogRegistryKeyFailure"), subkey), EventLogEntryType.Error);
                    return;
                }

                //Create implemented categories subkey
                subkey = "Implemented Categories";
                RegistryKey categoriesKey = clsidKey.CreateSubKey(subkey);
                if (categoriesKey == null) {
                    EventLog.WriteEntry(s_name, string.Format(CultureInfo.CurrentCulture, s_resources.GetString("LogRegistryKeyFailure"), subkey), EventLogEntryType.Error);
                    Unregister(t);
                    return;
                }

                //Check if this component supports vertical, horizontal or 
                //taskbar toolbars.
                BandObjectAttribute[] attributes =
                    (BandObjectAttribute[]) t.GetCustomAttributes(typeof(BandObjectAttribute), false);
                string name = t.Name;
                string helpText = t.Name;
                BandObjectStyle style = BandObjectStyle.None;

                // Without exactly one attribute, the type name is used for name and help text and
                // the style stays None, so no category keys are written.
                if (attributes.Length == 1) {
                    //Use name from the attribute if available.
                    if (attributes[0].Name != null) {
                        name = attributes[0].Name;
                    }

                    //Use helptext from the attribute if available.
                    if (attributes[0].HelpText != null) {
                        helpText = attributes[0].HelpText;
                    }

                    //Get any other attributes.
                    style = attributes[0].Style;
                }

                //Set Defaults of name, and helptext
                clsidKey.SetValue(null, name);

                //Menu text is the same as name.
                clsidKey.SetValue("MenuText", name);
                clsidKey.SetValue("HelpText", helpText);

                RegistryKey verticalCategoryKey;
                if ((style & BandObjectStyle.Vertical) != 0) {
                    // A category is marked by an empty subkey named with its GUID; its presence is
                    // all that is written.
                    subkey = "{00021493-0000-0000-C000-000000000046}";
                    verticalCategoryKey = categoriesKey.CreateSubKey(subkey);
                    if (verticalCategoryKey == null) {
                        EventLog.WriteEntry(s_name, string.Format(CultureInfo.CurrentCulture, s_resources.GetString("LogRegistryKeyFailure"), subkey), EventLogEntryType.Error);
                        Unregister(t);
                        return;
                    }
                }

                RegistryKey horizontalCategoryKey;
                if ((style & BandObjectStyle.Horizontal) != 0) {
                    subkey = "{00021494-0000-0000-C000-000000000046}";
                    horizontalCategoryKey = categoriesKey.CreateSubKey(subkey);
                    if (horizontalCategoryKey == null) {
                        EventLog.WriteEntry(s_name, string.Format(CultureInfo.CurrentCulture, s_resources.GetString("LogRegistryKeyFailure"), subkey), EventLogEntryType.Error);
                        Unregister(t);
                        return;
                    }
                }

                RegistryKey taskbarCategoryKey;
                if ((style & BandObjectStyle.TaskbarToolBar) != 0) {
                    subkey = "{00021492-0000-0000-C000-000000000046}";
                    taskbarCategoryKey = categoriesKey.CreateSubKey(subkey);
                    if (taskbarCategoryKey == null) {
                        EventLog.WriteEntry(s_name, string.Format(CultureInfo.CurrentCulture, s_resources.GetString("LogRegistryKeyFailure"), subkey), EventLogEntryType.Error);
                        Unregister(t);
                        return;
                    }
                }

                RegistryKey toolbarKey;
                if ((style & BandObjectStyle.ExplorerToolbar) != 0) {
                    subkey = c_ieToolbarRegistryKey;
                    toolbarKey = Registry.LocalMachine.CreateSubKey(subkey);

                    if (toolbarKey == null) {
                        EventLog.WriteEntry(s_name, string.Format(CultureInfo.CurrentCulture, s_resources.GetString("LogRegistryKeyFailure"), subkey), EventLogEntryType.Error);
                        Unregister(t);
                        return;
                    }

                    // The value name is the CLSID and its data is the display name; Unregister
                    // deletes this same value.
                    toolbarKey.SetValue(clsid, name);
                }
            }
            catch (Exception e) {
                EventLog.WriteEntry(s_name, e.Message, EventLogEntryType.Error);
                // Any failure after the CLSID key exists calls Unregister, which only deletes the
                // Explorer toolbar value.
                Unregister(t);
                return;
            }

            EventLog.WriteEntry(s_name, s_resources.GetString("LogRegistrationSucceed"));
        }

        /// <summary>
        /// Unregister the Band Object.
        /// </summary>
        /// <param name="t">The Type to unregister as a Band Object.</param> 
        [ComUnregisterFunction]
        public static void Unregister(Type t) {
            CreateEventLogSource(s_name, "LogUnregistration");
            EventLog.WriteEntry(s_name, s_resources.GetString("LogUnregistration"));

            try {
                //Get the CLSID
                string clsid = t.GUID.ToString("B");
                //Check for which registry entries to remove.
                BandObjectAttribute[] attributes =
                    (BandObjectAttribute[]) t.GetCustomAttributes(typeof(BandObjectAttribute), false);
                BandObjectStyle style = BandObjectStyle.None;
                if (attributes.Length == 1) {
                    style = attributes[0].Style;
                }

                RegistryKey toolbarKey;
                if ((style & BandObjectStyle.ExplorerToolbar) != 0) {
                    toolbarKey = Registry.LocalMachine.CreateSubKey(c_ieToolbarRegistryKey);
                    if (toolbarKey != null) {
                        EventLog.WriteEntry(s_name,
                            @"Deleting SOFTWARE\Microsoft\Internet Explorer\Toolbar" + clsid);
                        // throwOnMissingValue is true, so a missing value throws. The catch below
                        // then logs it, and the success entry is not written.
                        toolbarKey.DeleteValue(clsid, true);
                        EventLog.WriteEntry(s_name, c_ieToolbarRegistryKey + clsid + " has been deleted");
                    } else {
                        EventLog.WriteEntry(s_name, c_ieToolbarRegistryKey + clsid + " has NOT been deleted",
                            EventLogEntryType.Error);
                    }
                }
            }
            catch (Exception e) {
                EventLog.WriteEntry(s_name, "Unregister " + s_name + " failed: " + e.Message);
                return;
            }

            EventLog.WriteEntry(s_name, s_resources.GetString("LogUnregistrationSucceed"));
        }

        /// <summary>
        /// Returns the current selection of the window returned by GetShellView.
        /// </summary>
        /// <returns>String array of selected files</returns>
        protected List<string> GetViewSelection() {

            // On any failure the list returned holds only the paths collected before the error. If
            // there is no shell browser it is empty.
            List<string> selectedPaths = new List<string>();
            try {
                //Get current view
                m_shellBrowser.QueryActiveShellView(ref m_shellView);

                //Get a IDataObject which represents the selection
                IntPtr ptDataObject = IntPtr.Zero;
                // Asks the active view for its current selection as an IDataObject. A zero pointer
                // means there is nothing to read, and the list stays empty.
                m_shellView.GetItemObject((uint) SVGIO.SVGIO_SELECTION, ref ExplorerGUIDs.IID_IDataObject, ref ptDataObject);
                if (ptDataObject != IntPtr.Zero) {
                    System.Runtime.InteropServices.ComTypes.IDataObject dataObject = (System.Runtime.InteropServices.ComTypes.IDataObject) Marshal.GetObjectForIUnknown(ptDataObject);

                    //this should work for Windows Explorer.  It will fail gracefully.
                    FORMATETC format = new FORMATETC();
                    format.cfFormat = CF_HDROP;
                    format.ptd = IntPtr.Zero;
                    format.dwAspect = DVASPECT.DVASPECT_CONTENT;
                    format.lindex = -1;     //all
                    format.tymed = TYMED.TYMED_HGLOBAL;

                    STGMEDIUM medium = new STGMEDIUM();
                    int queryResult = dataObject.QueryGetData(ref format);
                    if (queryResult == S_OK) {
                        //if here, this is an Explorer directory selection
                        dataObject.GetData(ref format, out medium);

                        unsafe {
                            void* ptr = (void*) medium.unionmember;

                            if (ptr != null) {
                                //DROPFILES part of clipboard format, so offset past this
                                //to get to the list of strings.
                                DROPFILES* dropFiles = (DROPFILES*) ptr;
                                long currentAdr = (long)dropFiles;
                                // pFiles is a byte offset from the start of the DROPFILES header
                                // to the first path.
                                currentAdr += dropFiles->pFiles;
                                // Paths are read as UTF-16 chars, so this branch expects the wide
                                // form of the list.
                                char* buffer = (char*)currentAdr;

                                //the list of strings is a double-null terminated list of strings, so we 
                                //read the first string until the null, and then advance the nulls, until 
                                //we hit an empty string, which indicates the double-null.
                                string szFile = ZenbeRix.InteropUtilities.buildStringFromChars(buffer, false);
                                while (szFile.Length != 0) {
                                    selectedPaths.Add(szFile);
                                    currentAdr = (long)buffer;
                                    // Pointer arithmetic is in chars. For example, "C:\a.txt" has
                                    // length 8, so the pointer moves 9 chars, past the string and
                                    // its terminator.
                                    buffer += (szFile.Length + 1);
                                    szFile = ZenbeRix.InteropUtilities.buildStringFromChars(buffer, false);
                                }
                            }
                        }
                    }
                    else {
                        //didn't find an HDROP format, try another format
                        format.cfFormat = (short) (NativeFunctions.RegisterClipboardFormat(CFSTR_SHELLIDLIST));
                        format.ptd = IntPtr.Zero;
                        format.dwAspect = DVASPECT.DVASPECT_CONTENT;
                        format.lindex = -1;     //all
                        format.tymed = TYMED.TYMED_HGLOBAL;

                        queryResult = dataObject.QueryGetData(ref format);
                        if (queryResult == S_OK) {
                            dataObject.GetData(ref format, out medium);

                            //this should be a CIDA clipboard format, with an array of PIDLs
                            //in the STGMEDIUM.
                            unsafe {
                                void* ptr = (void*) medium.unionmember;

                                if (ptr != null) {
                                    //count of number of objects
                                    int count = *(int*)ptr;

                                    //the following IDLIST is a single directory, where the last byte
                                    //is the 'uSERIALNUM', which probably helps match IDLISTS to their
                                    //doc objects.
                                    IntPtr folderPidl = (IntPtr)((long)ptr + *(uint*)((long)ptr+4));

                                    //folderPath is the directory which the selection are in.
                                    //use this if we don't get back a list of selected items
                                    StringBuilder folderPath = new StringBuilder(32768);
                                    // The folder path is resolved once and reused for any item
                                    // that gives no path of its own.
                                    NativeFunctions.SHGetPathFromIDList(folderPidl, folderPath);

                                    m_tracer.Trace("selection is " + folderPath, "BandObject.GetViewSelection()", Tracer.TraceType.Verbose);

                                    //first is path.length/item count, second is path to containing
                                    //folder, additional items are path to selected items.
                                    for (uint i = 0; i < count; i++) {

                                        // Item offsets follow the folder offset, so item i's
                                        // offset is at byte (i+2)*4. With count 2, offsets are
                                        // read at bytes 8 and 12.
                                        IntPtr pidl = (IntPtr)((long)ptr + *(uint*)((long)ptr+(i+2)*4));
                                        StringBuilder itemPath = new StringBuilder(32768);
                                        NativeFunctions.SHGetPathFromIDList(pidl, itemPath);

                                        m_tracer.Trace("selection is " + itemPath, "BandObject.GetViewSelection()", Tracer.TraceType.Verbose);
                                        if (itemPath.Length > 0) {
                                            selectedPaths.Add(itemPath.ToString());
                                        }
                                        else{
                                            // An item with no file-system path is replaced by the
                                            // folder path, and only if that is non-empty. So the
                                            // list can hold the folder more than once.
                                            if (folderPath.Length > 0){
                                                selectedPaths.Add(folderPath.ToString());
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The view is queried again on every call and released here, so m_shellView is
                // null between calls.
                Marshal.ReleaseComObject(m_shellView);
                m_shellView = null;
            }
            catch(COMException e){
            
                m_tracer.Log(String.Format(CultureInfo.CurrentCulture, s_resources.GetString("LogGetViewSelection"), e.Message), Tracer.TraceType.Error);
            }
            catch (Exception e) {
                m_tracer.Log(String.Format(CultureInfo.CurrentCulture, s_resources.GetString("LogGetViewSelection"), e.Message), Tracer.TraceType.Error);
            }
            return selectedPaths;
        }

        #region overrides
        protected virtual void OnExplorerAttached(EventArgs ea) {
            if (ExplorerAttached != null) {
                ExplorerAttached(this, ea);
            }
        }

        protected virtual void OnExplorerDetaching(EventArgs ea) {
            if (ExplorerDetaching != null) {
                ExplorerDetaching(this, ea);
            }
        }

        /// <summary>
        /// This member overrides Control.OnGotFocus.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) {
            base.OnGotFocus(e);
            // BandObjectSite must be set before the control can take focus, because the site is
            // told of every change: 1 on gain, 0 on loss.
            BandObjectSite.OnFocusChangeIS(this, 1);
        }

        /// <summary>
        ///  This member overrides Control.OnLostFocus.
        /// </summary> 
        protected override void OnLostFocus(EventArgs e) {
            base.OnLostFocus(e);
            BandObjectSite.OnFocusChangeIS(this, 0);
        }
        #endregion

        /// <summary>
        /// Creating a source can fail, for example without rights to the log. The failure is shown
        /// in a message box, and the caller carries on either way.
        /// </summary>
        private static void CreateEventLogSource(string name, string action) {
            if (!EventLog.SourceExists(name)) {
                try {
                    EventLog.CreateEventSource(name, "Application");
                }
                catch (Exception e) {
                    string message = name + " COM ";
                    message += action;
                    message += ": failed to create event log source: ";
                    message += e.Message;
                    message += ".  ";
                    message += action;
                    message += " process will continue.";
                    MessageBox.Show(message);
                }
            }
        }

        /// <summary>
        /// Returns "" when the key or value is absent, when the value is not a string, or when
        /// reading throws. The exception is logged to the event log.
        /// </summary>
        protected static string GetInstallationPath() {
            string installLocation = "";
            try {
                RegistryKey timeTravelerKey = Registry.LocalMachine.OpenSubKey(c_timeTravelerRegistryKey);
                if (timeTravelerKey != null) {
                    installLocation = timeTravelerKey.GetValue(c_installDirValue) as string;
                }
                installLocation = (installLocation == null) ? "" : installLocation;
            }
            catch (Exception e) {
                EventLog.WriteEntry(s_name,
                    string.Format(CultureInfo.CurrentCulture, s_resources.GetString("LogException"), e.ToString()),
                    EventLogEntryType.Error);
            }

            return installLocation;
        }
    }

}
