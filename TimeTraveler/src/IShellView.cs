using System;
using System.Runtime.InteropServices;

namespace TimeTraveler
{
    /// <summary>
    /// The slot order of this interface must match the native IShellView vtable exactly, because a
    /// COM import binds methods by position and not by name; reordering, inserting or removing a
    /// member makes every later call land on the wrong native method. Every method keeps
    /// PreserveSig, so failures come back as HRESULT values to be checked by the caller rather than
    /// as thrown exceptions, and S_FALSE counts as success, not failure. The first two slots stand
    /// in for IOleWindow and the next ones for IShellView's own members, since a COM import cannot
    /// inherit those slots from another interface declaration. The parameter types fix the native
    /// stack layout, so a narrower or wider type breaks every call to that slot on a given
    /// platform. Both ref structures are passed by address, so the caller keeps ownership of those
    /// buffers and they only need to live for the duration of the call. Any window handle written
    /// to an out parameter may be zero even when the returned HRESULT signals success.
    /// </summary>
    [ComImport,
    Guid("000214E3-0000-0000-C000-000000000046"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellView
    {
        /// <summary>Retrieves the window handle.</summary>
        /// <param name="phwnd">A pointer to the window handle.</param>
        /// <returns>If this method succeeds, it returns S_OK. Otherwise, it returns an HRESULT error code. </returns>
        /// <remarks>
        /// <para>This method is identical to IOleWindow::GetWindow.</para>
        /// <para>If the view window has not been created, or if the view window does not support windowless activation, </para>
        /// <para>this method sets *phwnd to NULL.</para>
        /// </remarks>
        [PreserveSig]
        int GetWindow(
          [Out] out IntPtr phwnd);

        /// <summary>Determines whether context-sensitive help mode should be entered during an 
        /// <para>in-place activation session.</para></summary>
        /// <param name="fEnterMode">TRUE if help mode should be entered; FALSE if it should be exited. </param>
        /// <returns>Returns S_OK if the mode is entered or exited successfully.</returns>
        /// <remarks><para>This method is identical to IOleWindow::ContextSensitiveHelp.</para></remarks>
        [PreserveSig]
        int ContextSensitiveHelp(
          [In, MarshalAs(UnmanagedType.Bool)] bool fEnterMode);

        /// <summary>Translates accelerator keystrokes intended for the browser's frame.</summary>
        /// <param name="pmsg">The keystroke structure.</param>
        /// <returns>This method returns S_OK if the keystroke is translated or S_FALSE otherwise.</returns>
        /// <remarks>
        /// <para>If the Shell view window is UI-active, accelerators should be taken care of 
        /// calling this method, thus making sure that menu selections are taken care of, etc.</para>
        /// <para>It is recommended that the view implementer call the IShellBrowser::GetControlWindow method 
        /// for each of the four frame toolbars and call the Win32 IsDialogMessage function. 
        /// <para>If any return nonzero, exit the iterative search and pass the message to IShellView::TranslateAcceleratorSB. 
        /// Once the search is complete, if none of the four toolbars responded, call the IShellView::TranslateAcceleratorSB method.</para>
        /// </para>
        /// <para>Do not pass DLGC_WANTTAB.</para>
        /// </remarks>
        [PreserveSig]
        int TranslateAcceleratorA(
          [In] System.IntPtr pmsg);

        /// <summary>Enables or disables a modeless dialog box.</summary>
        /// <param name="fEnable">TRUE to enable the dialog box; FALSE to disable it.</param>
        /// <returns>This method returns S_OK in all cases. </returns>
        /// <remarks><para>If the Shell view object creates a modeless dialog box, it must disable all other objects and windows when 
        /// that dialog box is active. This method is typically called when a modal dialog box is active. The browser cannot process 
        /// any messages destined for the dialog box of this view until the modal dialog box is cleared. To ensure the modeless 
        /// dialog box is still processing when the user returns from a modal dialog box, inform it of this change with this method.</para>
        /// <para>This behavior is suggested in its simplest form. For a more robust implementation, the browser maintains a count 
        /// of the disable/enable request. For example, if it is disabled three times, it should be enabled three times.</para></remarks>
        [PreserveSig]
        int EnableModeless(
          [In, MarshalAs(UnmanagedType.Bool)] bool fEnable);

        /// <summary>Activates or deactivates the Shell view object.</summary>
        /// <param name="uState">One of the following: SVUIA_ACTIVATE_NOFOCUS SVUIA_ACTIVATE_FOCUS SVUIA_DEACTIVATE</param>
        /// <returns>This method returns S_OK.</returns>
        /// <remarks><para>IShellBrowser interface allows the Shell view object to inform the frame of context-sensitive
        /// user-interface events. By passing different values for uState, the frame can inform the view when the view is active 
        /// and whether it has the focus. The frame should pass this info to all Shell views, except when the view deactivates to 
        /// run its own menu message loop.</para>
        /// <para>When the parent frame calls UIActivate with uState set to SVUIA_ACTIVATE_FOCUS or SVUIA_ACTIVATE_NOFOCUS, 
        /// the Shell view should perform the following:</para>
        /// <para>- Insert menu items into the specified menu by calling GetMenu and passing the returned HMENU to 
        ///     the Shell browser's InsertMenusSB method. For example:
        ///     HMENU hmenu = CreatePopupMenu();
        ///     OleMenuDescriptor.pmenuShared = hmenu;
        ///     if (SUCCEEDED(m_pViewFrame->InsertMenusSB(hmenu, NULL)))...
        /// </para>
        /// <para>- Merge its tools by calling the frame's SetToolbarItems method.</para>
        /// <para>- Call SetMenuSB to set the menu, owner window, and menu-specific data.</para>
        /// <para>- Inform the frame that the Shell view has these menu items by sending the frame a WM_MENUSELECT message for each menu item. 
        ///         This message must pass the menu handle stored in the OleMenuDescriptor.pmenuShared member, the menu-item identifier, 
        ///         and a bitmask of the flags that are specified in the Win32 API for WM_MENUSELECT. You can do this in one of several ways,
        ///         such as by calling SendMessage for each active menu item.</para></remarks>
        [PreserveSig]
        int UIActivate(SVUIA_STATUS uState);

        /// <summary>Refreshes the Shell view, for example, if sorting or filtering changes.</summary>
        /// <returns>If the refresh is successful, this method returns S_OK to indicate that the Shell view was refreshed correctly, </returns>
        /// <remarks>
        /// <para>If the view is not successfully refreshed, an HRESULT error code is returned. </para>
        /// <para>IEShellFolderViewCB::RefreshViewAPI method permits the frame to refresh all of the Shell views it owns.</para>
        /// </remarks>
        [PreserveSig]
        int Refresh();

        /// <summary>Creates the window for the Shell view object.</summary>
        /// <param name="psvPrevious">A pointer to the previous Shell view object.</param>
        /// <param name="pfs">A pointer to a FOLDERSETTINGS structure describing the view mode and options for the new folder view. </param>
        /// <param name="psb">A pointer to the Shell browser's IShellBrowser interface.</param>
        /// <param name="prcView">Pointer to a RECT structure.</param>
        /// <param name="phWnd">Returns A pointer to the view window.</param>
        /// <returns>This method returns S_OK.</returns>
        /// <remarks>
        /// <para>This method allows the hosting browser to create or resize the view's window.  If psvPrevious is not NULL, 
        /// the view should inherit its window size, position, and settings.</para>
        /// <para>If prcView is not NULL, use it as the parent window size. Typically, the view will receive notification 
        /// of an IServiceProvider::IOleWindow::GetWindow call using QueryService after this method is called.</para>
        /// <para>When pfs is not NULL, use it to set the view information. Make sure the right column information as well as sort info is properly set.</para>
        /// <para>You can use SHCreateShellFolderView to create an object that implements IShellView if you are not responsible for 
        /// your own view implementation.</para></remarks>
        [PreserveSig]
        int CreateViewWindow(
          [In] IShellView psvPrevious,
          [In] ref FOLDERSETTINGS pfs,
          [In] IShellBrowser psb,
          [In] ref RECT prcView,
          [Out] out IntPtr phWnd);

        /// <summary>Destroys the Shell view's window.</summary>
        /// <returns>If all is well and the destroy was successful, S_OK. Else it will be E_FAIL.</returns>
        [PreserveSig]
        int DestroyViewWindow();

        /// <summary>Returns the Shell view's FOLDERSETTINGS structure.</summary>
        /// <param name="pfs">A pointer to the FOLDERSETTINGS structure.</param>
        /// <returns>This method returns S_OK.</returns>
        [PreserveSig]
        int GetCurrentInfo(
          ref FOLDERSETTINGS pfs);

        /// <summary>Adds the Shell view's page information to a property sheet.</summary>
        /// <param name="dwReserved">Reserved.</param>
        /// <param name="pfnPtr">PFNADDPROPSHEETPAGE callback pointer.</param>
        /// <param name="lparam">LPARAM value passed to the callback.</param>
        /// <returns>This method returns a standard COM error value.</returns>
        [PreserveSig]
        int AddPropertySheetPages(
          [In] uint dwReserved,
          [In] IntPtr pfnPtr, // Actually a function pointer
          [In] IntPtr lparam);

        /// <summary>Indicates to the Shell view that the view settings are about to change.</summary>
        /// <returns>This method returns S_OK.</returns>
        /// <remarks>Calls the Shell view's ISVOleCommandTarget interface's IOleCommandTarget::Exec method</remarks>
        [PreserveSig]
        int SaveViewState();

        /// <summary>Selects or deselects an item in the view.</summary>
        /// <param name="pidlItem">The item to select.</param>
        /// <param name="uFlags">Either zero or one of the SVSI_ flags.</param>
        /// <returns>This method returns S_OK.</returns>
        [PreserveSig]
        int SelectItem(
          [In] IntPtr pidlItem,
          [In] uint uFlags);

        /// <summary>Returns information about mulitple item selections in the view.</summary>
        /// <param name="uItem">Either zero or one of the SVGIO_ enum values, or SVGIO_FLAG_VIEWORDER ORed 
        /// into one of the members of that enumeration.</param>
        /// <param name="riid">The reference ID of the interface to return.</param>
        /// <param name="ppv">A pointer to the interface specified in riid.</param>
        /// <returns>This method returns S_OK.</returns>
        /// <remarks>
        /// <para>IOleCommandTarget::Exec from ISVOleCommandTarget interface for a description of the Shell view-supported 
        /// commands.</para>The object returned in ppv is a temporary object, and its lifetime is limited.  You must add 
        /// a reference to the object returned by this method if it needs to stay alive for a longer time.</remarks>
        [PreserveSig]
        int GetItemObject(
          [In] uint uItem,
          [In] ref Guid riid,
          ref IntPtr ppv);
        }
}
