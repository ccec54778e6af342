/*
 * Acts as an Explorer browser helper. Registration adds this type's GUID under the machine's
 * Browser Helper Objects key, and Explorer then passes each window's browser to SetSite. With a
 * site, the helper toggles the TimeTraveler bar once and installs a keyboard hook; when the site
 * is set to null, the hook is removed. After that, each fresh Ctrl+T press flips the bar's
 * visibility for that window and is swallowed. The explorer field set in SetSite is the state that
 * both the first toggle and the hook callback act on.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;
using Microsoft.Win32;
using SHDocVw;

namespace TimeTraveler
{
	/// <summary>
	/// This class catches ctrl-t messages when Explorer has the focus in order to
	/// toggle TimeTraveler on and off. TimeTraveler is also started here.
	/// </summary>
	[Guid ("2DBE7DFA-D4AF-4f82-90A9-AB87AA064DA2")]
	[ComVisible (true)]
	public partial class ExplorerHook : WindowsHook, IObjectWithSite
	{
		#region Fields --------------------------------------------------------
		/// <summary>
		/// Browser of the window this helper is sited in, or null when the site is not a
		/// WebBrowserClass; both visibility toggles pass it to TimeTraveler.
		/// </summary>
		private WebBrowserClass explorer;
		/// <summary>
		/// The site object exactly as given, so GetSite can return it unchanged whatever its type.
		/// </summary>
		private object site;
		private static ComponentResourceManager s_resources = new ComponentResourceManager (typeof (TimeTraveler));
		private static Tracer s_tracer = new Tracer (s_resources.GetString ("ProductName"));	// note that trace level isn't set so we log all messages
		#endregion

		#region Private Methods -----------------------------------------------
		private void ShowTimeTraveler()
		{
			// Acts only when auto-load is on and the window is Windows Explorer; the check takes
			// explorer by reference, so it may change the field.
			if (AutoLoad.AutoLoadEnabled () && ExplorerPlugIn.IsWindowsExplorer (ref explorer))
			{
				// With no bar found, the bar is shown; otherwise its current visibility is
				// inverted, so a visible bar is hidden.
				bool visible = true;
				TimeTraveler bar = TimeTraveler.GetBarFromExplorer (explorer);
				if (bar != null)
				{
					visible = !bar.Visible;
				}

				TimeTraveler.ShowBrowserBar (visible, explorer);
			}
		}
		#endregion

		#region IObjectWithSite Methods ---------------------------------------
		/// <summary>
		/// Explorer hands its browser to the helper when a window opens, and null when it closes.
		/// The keyboard hook for Ctrl+T lives as long as the site.
		/// </summary>
		void IObjectWithSite.SetSite (Object newSite)
		{
			this.site = newSite;
			this.explorer = newSite as WebBrowserClass;
			// A null site means the window is going away: the keyboard hook is removed and no bar
			// is touched.
			if (newSite == null)
			{
				UnHook ();
				return;
			}

			// The bar is toggled before the hook is installed, so the first Ctrl+T acts on the
			// state this call leaves.
			ShowTimeTraveler ();
			Hook (WH_KEYBOARD);
		}

		/// <summary>
		/// Win32 hook type for keyboard messages, passed to Hook.
		/// </summary>
		private const int WH_KEYBOARD = 2;

		void IObjectWithSite.GetSite (ref Guid riid, out Object outSite)
		{
			outSite = this.site;
		}
		#endregion

		#region Overrides (WindowsHook) ---------------------------------------
		/// <summary>
		/// Called when a keystroke is detected. We only intercept ctrl-t.
		/// </summary>
		[SuppressMessage ("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands")]
		[SuppressMessage ("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId="System.Diagnostics.Trace.WriteLine(System.String)")]
		[SuppressMessage ("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="Exceptions are simply logged. (And w3wp callback might be on another thread.)")]
		protected override int HookCallBack (int ncode, int wParam, int lParam)
		{
			// For a keyboard hook, wParam holds the virtual-key code, and the top two bits of
			// lParam give the previous key state and the transition state. Both bits zero means a
			// fresh press, so auto-repeats and key-ups are ignored. ModifierKeys must equal
			// Control alone, so Ctrl+Shift+T passes through.
			if (wParam == (int) Keys.T && Control.ModifierKeys == System.Windows.Forms.Keys.Control && (lParam & 0xC0000000) == 0)
			{								
				bool visible = true;
				TimeTraveler bar = TimeTraveler.GetBarFromExplorer (explorer);
				if (bar != null)
				{
					visible = !bar.Visible;
				}

				TimeTraveler.ShowBrowserBar (visible, explorer);
				// Returning nonzero keeps the keystroke from reaching Explorer once the bar has
				// been toggled.
				return 1;
			}

			// Every other key, and every Ctrl+T repeat or release, goes to the base handling.
			return base.HookCallBack (ncode, wParam, lParam);
		}
		#endregion

		#region COM Methods ---------------------------------------------------
		[SuppressMessage ("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification="Registration is done once when the plugIn is built (and doesn't require full trust).")]
		[SuppressMessage ("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId="System.Diagnostics.Trace.TraceError(System.String,System.Object)", Justification="The registry sub keys shouldn't be localizable.")]
		[SuppressMessage ("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId="System.Diagnostics.Trace.TraceInformation(System.String)", Justification="The registry sub keys shouldn't be localizable.")]
		[SuppressMessage ("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId="Microsoft.Win32.RegistryKey.CreateSubKey(System.String)", Justification="The registry sub keys shouldn't be localizable.")]
		[ComRegisterFunction]
		public static void Register (Type t)
		{
			// Format B wraps the GUID in braces, e.g. {2dbe7dfa-d4af-4f82-90a9-ab87aa064da2} for
			// this class, which is the form the key name takes.
			string guidString = t.GUID.ToString ("B");

			// Only an empty key named by the GUID is written, so it is closed straight away.
			RegistryKey bhoKey = Registry.LocalMachine.CreateSubKey ("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Browser Helper Objects\\" + guidString);
			bhoKey.Close ();
		}

		[SuppressMessage ("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification="Unregistration is done once when the plugIn is built (and doesn't require full trust).")]
		[SuppressMessage ("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId="System.Diagnostics.Trace.TraceError(System.String,System.Object)", Justification="The registry sub keys shouldn't be localizable.")]
		[SuppressMessage ("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId="System.Diagnostics.Trace.TraceInformation(System.String)", Justification="The registry sub keys shouldn't be localizable.")]
		[SuppressMessage ("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId="Microsoft.Win32.RegistryKey.CreateSubKey(System.String)", Justification="The registry sub keys shouldn't be localizable.")]
		[ComUnregisterFunction]
		public static void Unregister (Type t)
		{
			string guidString = t.GUID.ToString ("B");

			// CreateSubKey opens the parent key, creating it if absent. Passing false to
			// DeleteSubKey makes a missing GUID key no error, so unregistering twice does not
			// throw.
			using (RegistryKey bhoKey = Registry.LocalMachine.CreateSubKey ("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Browser Helper Objects"))
			bhoKey.DeleteSubKey (guidString, false);
		}
		#endregion
	}
}
