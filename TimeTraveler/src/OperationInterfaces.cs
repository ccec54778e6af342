#region Using directives

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using TimeTraveler;
using TimeInformation;

using Shell32;
using SHDocVw;
using IServiceProvider = SHDocVw.IServiceProvider;


#endregion

namespace TimeTraveler
{   
    #region Interface: IConfigurationView

    /// <summary>
    /// The IConfigurationView interface describes a view that publishes messages and can be updated
    /// </summary>
    public interface IConfigurationView : MessagePublisher
    {
        /// <summary>
        /// Refreshes the view's displayed data.
        /// </summary>
        void UpdateView();
    }

    #endregion

    #region Interface: ForwardIterator

    /// <summary>
    /// The ForwardIterator interface describes an object that can be advanced
    /// </summary>
    internal interface ForwardIterator
    {
        void Increment();
    }

    #endregion
}

namespace TimeTraveler
{
    #region Enum's and Struct's

  /// <summary>
  /// Completion callback given to an asynchronous volume operation.
  /// </summary>
  public delegate void AsyncOperationCallback(AsyncOperation argument);

  /// <summary>
  /// Flags for a band object's placement; values can be combined.
  /// </summary>
  [Serializable]
  [Flags]
  public enum BandObjectStyle : uint {
    None       = 0x00000000,
    Vertical   = 0x00000001,
    Horizontal = 0x00000002,
    ExplorerToolbar = 0x00000004,
    TaskbarToolBar = 0x00000008,
  }

  /// <summary>
  /// Selects which DESKBANDINFO members the host asks for; unrequested members are ignored.
  /// </summary>
  [Flags]
  public enum DBIM : uint {
    MINSIZE = 0x0001,
    MAXSIZE = 0x0002,
    INTEGRAL = 0x0004,
    ACTUAL = 0x0008,
    TITLE = 0x0010,
    MODEFLAGS = 0x0020,
    BKCOLOR = 0x0040,
  }

  /// <summary>
  /// Mode flags for DESKBANDINFO.dwModeFlags; values are bits and may be combined.
  /// </summary>
  public enum DBIMF : uint {
    NORMAL = 0x0000,
    FIXED = 0x0001, // not sizeable
    FIXEDBMP = 0x0004, // OK to zoom Taskbar band bitmap
    VARIABLEHEIGHT = 0x0008,
    UNDELETEABLE = 0x0010, // not user closeable
    DEBOSSED = 0x0020, // erased background
    BKCOLOR = 0x0040, // use specified background color
    USECHEVRON = 0x0080, // Taskbar band chevron support (not ready yet)
    BREAK = 0x0100, // break to new line
    ADDTOFRONT = 0x0200, // add band in first position
    TOPALIGN = 0x0400, // default is to center align bands
    NOGRIPPER = 0x0800, // Taskbar bands gripper suppression
    ALWAYSGRIPPER = 0x1000, // Taskbar bands always gripper enable
    NOMARGINS = 0x2000, // Taskbar bands don't use the default margins
  }

  /// <summary>
  /// Field order and layout must stay as the shell expects, because this struct is passed by
  /// reference to GetBandInfo.
  /// </summary>
  [ StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public struct DESKBANDINFO {
    public DBIM dwMask;
    public System.Drawing.Point ptMinSize;
    public System.Drawing.Point ptMaxSize;
    public System.Drawing.Point ptIntegral;
    public System.Drawing.Point ptActual;
    /// <summary>
    /// Title is inlined as a fixed buffer of 256 Unicode characters, so a longer title is truncated
    /// by marshalling.
    /// </summary>
    [ MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256) ]
    public string wszTitle;
    public DBIMF dwModeFlags;
    /// <summary>
    /// Background colour, used only when BKCOLOR is set in the mask and mode flags.
    /// </summary>
    public int crBkgnd;
  };

  /// <summary>
  /// Header laid out ahead of a file list; pFiles is the byte offset of the list from the start of
  /// this struct.
  /// </summary>
  public struct DROPFILES {
    public int pFiles; //offset of file list
    public POINT pt; //drop point (coordinates depend on fNC)
    public bool fNC; //TRUE if pt is in nonclient area,FALSE in client area

    //specify if filenames are ANSI or Unicode
    //In the case of Windows NT, this member should always be TRUE
    public bool fWide;
  };

  /// <summary>
  /// Folder view flags; values are bits and may be combined.
  /// </summary>
  [Flags] //from shellview.h
  public enum FOLDERFLAGS : int {
    FWF_AUTOARRANGE = 0x1,
    FWF_ABBREVIATEDNAMES = 0x2,
    FWF_SNAPTOGRID = 0x4,
    FWF_OWNERDATA = 0x8,
    FWF_BESTFITWINDOW = 0x10,
    FWF_DESKTOP = 0x20,
    FWF_SINGLESEL = 0x40,
    FWF_NOSUBFOLDERS = 0x80,
    FWF_TRANSPARENT = 0x100,
    FWF_NOCLIENTEDGE = 0x200,
    FWF_NOSCROLL = 0x400,
    FWF_ALIGNLEFT = 0x800,
    FWF_NOICONS = 0x1000,
    FWF_SHOWSELALWAYS = 0x2000,
    FWF_NOVISIBLE = 0x4000,
    FWF_SINGLECLICKACTIVATE = 0x8000,
    FWF_NOWEBVIEW = 0x10000,
    FWF_HIDEFILENAMES = 0x20000,
    FWF_CHECKSELECT = 0x40000
  }

  public struct FOLDERSETTINGS {
    public FOLDERFLAGS ViewMode;
    public FOLDERVIEWMODE fFlags;
  }
  /// <summary>
  /// FVM_FIRST and FVM_LAST bound the valid range, 1 through 7.
  /// </summary>
  public enum FOLDERVIEWMODE : int {
    FVM_FIRST = 1,
    FVM_ICON = 1,
    FVM_SMALLICON = 2,
    FVM_LIST = 3,
    FVM_DETAILS = 4,
    FVM_THUMBNAIL = 5,
    FVM_TILE = 6,
    FVM_THUMBSTRIP = 7,
    FVM_LAST = 7,
  }

    #endregion

    #region Interface: IInputObject
    /* IO_ interface (because we're IInputObject) */
    [ComImport, 
      Guid("68284faa-6a48-11d0-8c78-00c04fd918b4"),
      InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInputObject {
      /// <summary>
      /// Preserved signatures return HRESULT values directly instead of throwing, so callers must
      /// check the returned code.
      /// </summary>
      void UIActivateIO(int fActivate, ref MSG msg);
      [PreserveSig] int HasFocusIO();
      [PreserveSig] int TranslateAcceleratorIO(ref MSG msg);
    }
    #endregion

    #region Interface: IInputObjectSite
    /* IO_ interface (because we're IInputObjectSite)  */
    [ComImport, 
      Guid("f1db8392-7331-11d0-8c99-00a0c92dbfe8"),
      InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInputObjectSite {
      [PreserveSig] int OnFocusChangeIS([MarshalAs(UnmanagedType.IUnknown)] object punkObj,
                                        int fSetFocus);
    }
    #endregion

    #region Interfaces: IDeskBand, IDockingWindow, IServiceProviderCOM, IObjectWithSite, IOleWindow, IPersist, IPersistStream
  /* Only needed for Band Object */

  [ComImport,
  Guid("EB0FE172-1A3A-11D0-89B3-00A0C90A90AC"),
  InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IDeskBand {
    /// <summary>
    /// Method order must follow the COM vtable: the IOleWindow and IDockingWindow members come
    /// first, then GetBandInfo.
    /// </summary>
    void GetWindow(out IntPtr phwnd);
    void ContextSensitiveHelp([In] bool fEnterMode);
    void ShowDW([In] bool fShow);
    void CloseDW([In] uint dwReserved);
    void ResizeBorderDW(IntPtr prcBorder,
                        [In, MarshalAs(UnmanagedType.IUnknown)] object punkToolbarSite,
                        bool fReserved);
    void GetBandInfo(uint dwBandID, uint dwViewMode, ref DESKBANDINFO pdbi);
  };

  /// <summary>
  /// Same leading methods as IDeskBand in the same order, because the vtable layouts are shared.
  /// </summary>
  [ComImport,
  Guid("012dd920-7b26-11d0-8ca9-00a0c92dbfe8"),
  InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IDockingWindow {
    void GetWindow(out IntPtr phwnd);
    void ContextSensitiveHelp([In] bool fEnterMode);
    void ShowDW([In] bool fShow);
    void CloseDW([In] uint dwReserved);
    void ResizeBorderDW(IntPtr prcBorder,
                        [In, MarshalAs(UnmanagedType.IUnknown)] object punkToolbarSite,
                        bool fReserved);
  };

  // I used this definition from http://www.codeproject.com/csharp/customexplorerbars.asp
  // since the SID_SExplorerBrowserFrame service only queries for the IUnknown interface
  // so attempting to query for the IServiceProvider does not work.
  [ComImport, 
      Guid("6d5140c1-7436-11ce-8034-00aa006009fa"),
      InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IServiceProviderCOM {
      /// <summary>
      /// Declared here because the host service returns only IUnknown, so querying for
      /// IServiceProvider itself fails.
      /// </summary>
      void QueryService(
          ref Guid guid,
          ref Guid riid,
          [MarshalAs(UnmanagedType.Interface), Out] out object Obj );
  };

  [ComImport, 
  Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352"),
  InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IObjectWithSite {
    /// <summary>
    /// The shell passes the host site here; a null site means the object is being detached.
    /// </summary>
    void SetSite([In, MarshalAs(UnmanagedType.IUnknown)] object pUnkSite);
    void GetSite(ref Guid riid,
                 [MarshalAs(UnmanagedType.IUnknown)] out object ppvSite);
  };

  [ComImport,
  Guid("00000114-0000-0000-C000-000000000046"),
  InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IOleWindow {
    void GetWindow(out IntPtr phwnd);
    void ContextSensitiveHelp([In] bool fEnterMode);
  };

  [ComImport,
  Guid("0000010c-0000-0000-C000-000000000046"),
  InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IPersist {
    void GetClassID(out Guid pClassID);
  };

  [ComImport,
  Guid("00000109-0000-0000-C000-000000000046"),
  InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IPersistStream {
    void GetClassID(out Guid pClassID);

    /// <summary>
    /// Order of members follows the COM vtable; IsDirty's return code is not seen, because it is
    /// not preserved.
    /// </summary>
    void IsDirty();
    void Load([In, MarshalAs(UnmanagedType.Interface)] object pStm);
    void Save([In, MarshalAs(UnmanagedType.Interface)] object pStm,
              [In] bool fClearDirty);
    void GetSizeMax(out ulong pcbSize);
  };

    #endregion

    #region Interface: IShellBrowser

    [ComImport, 
      Guid("000214E2-0000-0000-C000-000000000046"),
      InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellBrowser {
      /// <summary>
      /// Every method keeps its HRESULT so shell failures come back as codes rather than
      /// exceptions.
      /// </summary>
      [PreserveSig] int GetWindow(out IntPtr phwnd);
      [PreserveSig] int ContextSensitiveHelp(bool fEnterMode);
      [PreserveSig] int InsertMenusSB(IntPtr hmenuShared, ref IntPtr lpMenuWidths);
      [PreserveSig] int SetMenuSB(IntPtr hmenuShared, IntPtr holemenuRes, 
                                  IntPtr hwndActiveObject);
      [PreserveSig] int RemoveMenusSB(IntPtr hmenuShared);
      [PreserveSig] int SetStatusTextSB(string pszStatusText);
      [PreserveSig] int EnableModelessSB(bool fEnable);
      [PreserveSig] int TranslateAcceleratorSB(IntPtr pmsg, Int16 wID);

      [PreserveSig] int BrowseObject(IntPtr pidl, uint wFlags);
      [PreserveSig] int GetViewStateStream(uint grfMode, ref UCOMIStream ppStrm);
      [PreserveSig] int GetControlWindow(uint id, ref IntPtr phwnd);
      [PreserveSig] int SendControlMsg(uint id, uint uMsg, UIntPtr wParam, IntPtr lParam,
                                       ref IntPtr pret);
      [PreserveSig] int QueryActiveShellView(ref IShellView ppshv);
      [PreserveSig] int OnViewWindowActive(IShellView pshv);
      [PreserveSig] int SetToolbarItems(IntPtr lpButtons, uint nButtons, uint uFlags);
    }
    #endregion

    #region Interface: IFolderView2

    [ComImport, 
      InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
      Guid("1AF3A467-214F-4298-908E-06B03E0B39F9")]         
      public interface IFolderView2 {
      /// <summary>
      /// Only GetSelection is declared; the gap stands for the 14 methods of IFolderView and the 15
      /// of IFolderView2 before it, so that its call takes its own vtable slot.
      /// </summary>
      void _VtblGap1_29();
      void GetSelection([In] bool fNoneImpliesFolder, out IntPtr ppsia);
    }
    #endregion
}
