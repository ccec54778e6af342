/*
 * Adds a horizontal band to each Explorer window. Its track bar steps through the saved points in
 * time of the drive Explorer is showing, and moving it sends Explorer to that moment. When
 * Explorer finishes navigating, ExplorerNavigateComplete calls AdjustTimeTrackerToUrl, which reads
 * the drive from the URL, refills m_pointsInTime through TimeGateway when the drive changes, and
 * puts the slider on the time named in the URL. When the slider moves, TimeTrackerHasNewValue
 * calls AdjustUrlToTimeTracker, which mounts the chosen point in time and navigates Explorer into
 * it. After PopulateTimeTracker, m_pointsInTime ends with a DateTime.MaxValue slot for the
 * present, so the bar's Maximum index is "now". The mutex m_lock serializes these paths with
 * Notify(), and Notify() hands fresh lists to the UI thread through BeginInvoke.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Shell32;
using SHDocVw;
using System.Diagnostics;
using ZenbeRix;
using System.Globalization;

namespace TimeTraveler
{
   /// <summary>
   /// Summary description for TimeTraveler.
   /// </summary>
   [BandObjectAttribute("TimeTraveler\tCtrl+T", BandObjectStyle.Horizontal, HelpText="TimeTraveler takes file systems back in time")]
   [GuidAttribute("689D6F73-35CA-4e16-8D88-6FE23ABD371B")]
   public partial class TimeTraveler : BandObject, ITimeTraveler, MessagePublisher
   {
   #region Members

      /// <summary>
      /// Navigates Explorer from a history view back to the live location. OnPaint hides it while
      /// m_busy is set and shows m_busyIndicator in its place; both controls call NowButtonClick.
      /// </summary>
      private TransparentLinkLabel m_nowButton;

      /// <summary>
      /// Hidden until ZoomInNotification shows it. It is kept 70 scaled pixels from the track bar's
      /// right edge and 3 scaled pixels from its top, both on resize and on zoom in. Clicking it
      /// resets the view through ZoomOutNotification.
      /// </summary>
      private ZoomButton m_zoomButton;

      private TransparentLinkLabel m_busyIndicator;

      private Panel m_timePanel;

      /// <summary>
      /// Slider whose TimeValue indexes m_pointsInTime. Maximum is set to the index of the trailing
      /// present slot, so a slider at Maximum means the live file system.
      /// </summary>
      private TimeTravelerBar m_timeNavigationTrackBar;

      /// <summary>
      /// Status icon driven by SetText: hidden for an empty message, an error or information image
      /// otherwise, with the message text in m_statusTooltip.
      /// </summary>
      private TransparentLabel m_status;

      private TransparentLinkLabel m_helpLink;

      private ToolTip m_helpToolTip;

      private ButtonPanel m_buttonPanel;

      private TransparentLabel m_configButton;

      private ToolTip m_configToolTip;

      /// <summary>
      /// Process-wide count of bars built with the parameterless constructor, raised at the end of
      /// that constructor. TimeTravelerDisposed lowers it, and when it reaches zero the shared
      /// mount point is deleted.
      /// </summary>
      private static uint s_nbInstances = 0;

      // Explorer windows mapped to their bars
      private static Hashtable s_bars = Hashtable.Synchronized(new Hashtable());

      /// <summary>
      /// Drive taken from Explorer's URL by TimePath.GetDriveFromUrl, or "" when the location has
      /// none. AdjustTimeTrackerToUrl compares it with each new URL's drive to decide whether to
      /// fetch history again.
      /// </summary>
      private string m_drive;

      /// <summary>
      /// Filled once by LoadInstallationPath and then reused to find the help file.
      /// </summary>
      private string m_installPath = "";
      private string m_mountPoint;
      /// <summary>
      /// Selection and location last handled by SetPointsInTimeState. When neither changes, it
      /// skips the work. PathFromExplorer compares the two to tell whether a folder or an item
      /// inside it is selected.
      /// </summary>
      private string m_selection;
      private string m_currentUrl;

      /// <summary>
      /// Slider position of the last navigation that did not throw. AdjustUrlToTimeTracker puts the
      /// slider back here when a mount or a navigation fails, and returns early when the slider
      /// already equals it.
      /// </summary>
      private int m_timeIndex;

      //The list of VSS history points in time
      private ArrayList m_pointsInTime = new ArrayList();

      private int m_threadId;

      //An object to communicate with the driver.
      private TimeGateway m_timeGateway;

      /// <summary>
      /// Set to false only by the bool constructor. In that case AdjustUrlToTimeTracker never
      /// navigates, though the slider stays enabled.
      /// </summary>
      private bool m_connectedToExplorer = true;

      //Whether we are settings the time navigation track bar
      private bool m_settingTimeNavigationTrackBar;

      /// <summary>
      /// Last known activation state. ProcessActivationState, Activate and Deactivate set it. While
      /// it is Expired, PopulateTimeTracker fetches no history.
      /// </summary>
      private ZenbeRix.ActivationState m_activationState;

      /// <summary>
      /// Folder view of Explorer's current document. GetShellFolderView releases the old COM object
      /// before replacing it, and the selection event handlers are attached to this object.
      /// </summary>
      private ShellFolderView m_shellFolderView;
      /// <summary>
      /// The one selected item captured before a time navigation. After the navigation,
      /// AdjustTimeTrackerToUrl selects it again in the new view and then clears it.
      /// </summary>
      private object m_selectedObject;

      //Declaration
      [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
      private static extern bool SetProcessDPIAware();

      /// <summary>
      /// Background worker started in the constructor and stopped on disposal. SetPointsInTimeState
      /// passes it the path and diamond states to examine through Invalidate.
      /// </summary>
      private ChangeDetector m_changeDetector;

      /// <summary>
      /// Set through Busy(). OnPaint reads it to choose between the now button and the busy
      /// indicator.
      /// </summary>
      private bool m_busy;
      /// <summary>
      /// Whether this band was last shown or hidden through ShowBrowserBar. PopulateTimeTracker
      /// hides the band when there is no history and shows it again only when this is false.
      /// </summary>
      private bool m_barShown = true;

      // Tool tips
      private ToolTip m_nowButtonTooltip = new ToolTip();
      private ToolTip m_busyIndicatorTooltip = new ToolTip();
      private ToolTip m_statusTooltip = new ToolTip();
      private ToolTip m_activationStatusTooltip = new ToolTip();
      private ToolTip m_barTooltip = new ToolTip();

      /// <summary>
      /// Set by TimeTrackerHasNewValue and cleared by SetPointsInTimeState. While it is set, that
      /// method skips resetting the states and rerunning the change detector, unless it is asked to
      /// invalidate.
      /// </summary>
      private bool m_timeChange;

      // COM error code returned when the navigation is cancelled
      private const int NavigatingCancelled = -2147024726;

      // Point of entry in OnExplorerNavigateComplete2
      private enum EntryPoint
      {
         /// <summary>
         /// Unknown means no handler is running. The first of ExplorerNavigateComplete or
         /// TimeTrackerHasNewValue to enter records its kind. ExplorerNavigateComplete puts it back
         /// to Unknown when done, and AdjustTimeTrackerToUrl refreshes the diamonds only for
         /// UrlChange.
         /// </summary>
         Unknown, UrlChange, TimeChange
      }
      // Point of entry in OnExplorerNavigateComplete2
      private EntryPoint m_entryPoint;

      /// <summary>
      /// Second background worker, started in the constructor and stopped on disposal.
      /// </summary>
      private PointInTimeListener m_pointInTimeListener;

      /// <summary>
      /// True after VerbInvoked, DefaultVerbInvoked or BeginDrag detaches the selection handlers.
      /// DownloadComplete attaches them again and clears it.
      /// </summary>
      private bool m_selectionDelegateDisengaged = false;

      /// <summary>
      /// A Mutex may be taken again by the thread that owns it. So when SetTime raises ValueChanged
      /// while ExplorerNavigateComplete holds the lock, TimeTrackerHasNewValue's WaitOne on the
      /// same thread goes through instead of blocking.
      /// </summary>
      private System.Threading.Mutex m_lock;
      /// <summary>
      /// Set first thing on disposal so that a later Notify() returns before it uses the gateway.
      /// </summary>
      private bool m_tearDown;

      private TraceForm m_traceForm;

      // Configuration form of shown
      private ConfigurationForm m_configurationForm;

      // Activation form of shown
      private ActivationForm m_activationForm;

      /// <summary>
      /// Created by SpawnProgressForm. CloseProgressForm is passed to the restore actions so they
      /// can close it.
      /// </summary>
      private ProgressForm m_progressForm;

   #endregion

   #region Properties

      private int TimeIndex
      {
         get
         {
            return m_timeIndex;
         }
         set
         {
            m_timeIndex = value;
               // Every change of the committed slider position is traced at debug level.
               Trace.TraceInformation("Setting time index to " + m_timeIndex.ToString(),"TimeTraveler.TimeIndex", Tracer.TraceType.Debug);
         }
      }

      private string Drive
      {
         get
         {
            return m_drive;
         }
         set
         {
            m_drive = value;
         }
      }
   #endregion

   #region Standard methods
      /// <summary>
      /// Builds the controls, wires the click and value handlers, creates the gateway and starts
      /// both background workers after the track bar exists. Any exception except
      /// OutOfMemoryException is written to the event log and not rethrown.
      /// </summary>
      public TimeTraveler()
      {
         m_traceForm = new TraceForm();
         m_lock = new System.Threading.Mutex();
         try
         {
            InitializeComponent();
            this.TabStop = true;
            this.TabIndex = 1;
            m_nowButtonTooltip.SetToolTip(m_nowButton, s_resources.GetString("Now"));
            m_busyIndicatorTooltip.SetToolTip(m_busyIndicator, s_resources.GetString("Now"));

         // Add an event handler.
            m_timeNavigationTrackBar.ValueChanged += new System.EventHandler(this.TimeTrackerValueChanged);
            m_configButton.Click += new System.EventHandler(this.ConfigButtonClick);
            m_busyIndicator.Click += new System.EventHandler(this.NowButtonClick);
            m_helpLink.Click += new System.EventHandler(this.HelpLinkClick);
            m_zoomButton.Click += new System.EventHandler(this.ZoomButtonClick);
            m_nowButton.Click += new System.EventHandler(this.NowButtonClick);

            m_timeGateway = new TimeGateway();

            this.Disposed += new System.EventHandler(this.TimeTravelerDisposed);
            this.Resize += new System.EventHandler(this.TimeTravelerResize);

            string title = s_resources.GetString("Time");
            title+= char.ConvertFromUtf32(0xA9);
            Title = title;

            // The change detector gets the track bar and the trace form by reference, and this bar
            // for two of its parameters.
            m_changeDetector = new ChangeDetector(ref m_timeNavigationTrackBar,this,this,ref m_traceForm);
            m_changeDetector.Start();

            m_pointInTimeListener = new PointInTimeListener(this,ref m_traceForm);
            m_pointInTimeListener.Start();
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            ReportError(string.Format(s_resources.GetString("LogCtor"),excep.ToString()));
         }
         // Counted even when a step above threw, because the increment is outside the try.
         s_nbInstances++;
      }

      /// <summary>
      /// Keeps the zoom button at the same offset from the track bar's right edge as
      /// ZoomInNotification uses. For example, a 600-pixel-wide bar at scale 1 puts it at x 530, y
      /// 3.
      /// </summary>
      private void TimeTravelerResize(object sender, EventArgs arguments)
      {
         try
         {
            DpiScale dpiScale = new DpiScale(Graphics.FromHwnd(Handle));
            m_zoomButton.Location = new Point(m_timeNavigationTrackBar.ClientRectangle.Width-dpiScale.ScaleX(70), dpiScale.ScaleY(3));
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception exception)
         {
            SetText(exception.Message,true);
            ReportError(string.Format(s_resources.GetString("LogException"),exception.ToString()));
         }
      }

      /// <summary>
      /// Any exception is shown as an error in the status icon and also logged, the same as in the
      /// other click handlers.
      /// </summary>
      private void ZoomButtonClick(object sender, EventArgs arguments)
      {
         try
         {
            ZoomOutNotification(true);
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            SetText(excep.Message,true);
            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }
      }

      /// <summary>
      /// Builds only the controls and the now button handler. It creates no gateway or workers and
      /// does not raise s_nbInstances. m_timeGateway stays null, and RestoreFileOrFolder creates
      /// one if it is needed.
      /// </summary>
      public TimeTraveler(bool connectedToExplorer)
      {
         //
         // Required for Windows Form Designer support
         //
         m_connectedToExplorer = connectedToExplorer;
         InitializeComponent();
         m_nowButton.Click += new System.EventHandler(this.NowButtonClick);
      }

      /// <summary>
      /// Registers the bar under its Explorer window so the static GetBarFromExplorer can find it.
      /// </summary>
      protected override void OnExplorerAttached (EventArgs ea)
      {
         base.OnExplorerAttached(ea);

         //Put yourself in the hashtable
         s_bars[Explorer] = this;

         //Get your thread id, just this once.
         m_threadId = NativeFunctions.GetCurrentThreadId();
      }

      protected override void OnExplorerDetaching(EventArgs ea)
      {
         base.OnExplorerDetaching(ea);

         s_bars.Remove(Explorer);
      }

      /// <summary>
      /// Returns null for a window with no registered bar. A null key makes the Hashtable indexer
      /// throw ArgumentNullException, which the ArgumentException handler turns into a null result.
      /// </summary>
      public static TimeTraveler GetBarFromExplorer(WebBrowserClass explorer)
      {
         TimeTraveler bar = null;

         try
         {
            bar = (TimeTraveler)s_bars[explorer];
         }
         catch(OutOfMemoryException)
         {
         }
         catch(ArgumentException)
         {
         }

         return bar;
      }

      /// <summary>
      /// The class ID passed to Explorer is the same GUID as the class attribute, so the call shows
      /// or hides this band in the given window. A null window does nothing.
      /// </summary>
      public static void ShowBrowserBar(bool show, WebBrowserClass explorer)
      {
         if(explorer != null)
         {
            object bandClsid = "{689D6F73-35CA-4e16-8D88-6FE23ABD371B}";
            object visible = show;
            object size = false;
            explorer.ShowBrowserBar(ref bandClsid, ref visible, ref size);
         }
      }

      /// <summary>
      /// Clearing the field lets SpawnConfigurationForm build a new form next time and makes
      /// IsConfigurationFormShown return false.
      /// </summary>
      private void ConfigurationFormDisposed(object sender, EventArgs arguments)
      {
                        m_configurationForm = null;
      }
    #endregion

      /// <summary>
      /// Attaches the selection handlers only when the current document is a folder view.
      /// GetShellFolderView replaces m_shellFolderView first, so the handlers go on the new view.
      /// </summary>
      private void EnableSelectionDelegatesProxy()
      {
         Trace.TraceInformation("EnableSelectionDelegatesProxy()");
         try
         {
            if(GetShellFolderView())
            {
               EnableSelectionDelegates();
               m_selectionDelegateDisengaged = false;
            }
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            ReportError("Caught exception: " + excep.ToString());
         }
      }

      private void TimeTrackerValueChanged(object sender, System.EventArgs e)
      {
         try
         {
            TimeTrackerHasNewValue();
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            SetText(excep.Message,true);
            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }
      }

      /// <summary>
      /// Loads the installation path only on the first call and keeps it for later calls.
      /// </summary>
      private void LoadInstallationPath()
      {
         if(m_installPath == "")
         {
            //Find this app's location which is where help file is
            m_installPath = BandObject.GetInstallationPath();
         }
      }

      private void HelpLinkClick(object sender, EventArgs arguments)
      {
         try
         {
            LoadInstallationPath();
            // The path handed to the shell is the installation directory, a forward slash, then
            // the help file name from the resources.
            System.Diagnostics.Process.Start(m_installPath + @"/" + s_resources.GetString("HelpFile"));
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            SetText(s_resources.GetString("OpenHelpFail"),true);
            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }
      }

      //This method is called when a backup that refers to the current
      //working drive has been completed.
      private void TimeTravelerInvalidated(object sender, EventArgs args)
      {
         // Runs on the UI thread, posted by Notify() through BeginInvoke. The sender is the
         // freshly read list and the arguments carry the drive at the time of the request.
         try
         {
            //You may have snapshots in memory that will cause problems for the driver.
            //Collect releases any key the memory mapped io driver has.
            GC.Collect();

            if(args is TimeTravelerEventArgs)
            {
               TimeTravelerEventArgs ttargs = args as TimeTravelerEventArgs;
               // If Explorer moved to another drive after the request was posted, the list belongs
               // to the old drive and is dropped.
               if(ttargs.Drive != Drive)
               {
                  Trace.TraceInformation("TimeTravelerInvalidated() got a different drive");
                  return;
               }
            }

            if(sender is ArrayList)
            {
               // The fresh list has no present slot, so its count is compared with Count-1, along
               // with its first and last entries. Example: current [t1, t2, Max] and fresh [t1,
               // t2] give 2 == 3-1 with equal ends, so nothing changes. A fresh [t1, t2, t3]
               // differs in count and is loaded. An empty fresh list is ignored unless
               // m_pointsInTime is null.
               ArrayList pointsInTime = sender as ArrayList;

               //Only update it if they are different
               //Watch out for the only/last element which is DateTime.MaxValue
               if(m_pointsInTime == null ||
                     pointsInTime.Count != 0 && m_pointsInTime.Count != 0 &&
                     (pointsInTime.Count != m_pointsInTime.Count-1 ||
                     !pointsInTime[0].Equals(m_pointsInTime[0]) ||
                     !pointsInTime[pointsInTime.Count-1].Equals(m_pointsInTime[pointsInTime.Count-1])))
               {
                  try
                  {
                     // Keeps the slider on the moment it showed. If that index no longer fits the
                     // history, the second call discards the given list and asks the gateway
                     // instead, without keeping the value.
                     PopulateTimeTracker(true,true,pointsInTime);
                  }
                  catch(HistoryOutOfSync)
                  {
                     PopulateTimeTracker(true,false,null);
                  }
                  // Invalidate followed by Update repaints the bar at once instead of waiting for
                  // the next paint message.
                  m_timeNavigationTrackBar.Invalidate();
                  m_timeNavigationTrackBar.Update();
               }
            }
         }
         catch(OutOfMemoryException)
         {
         }

         catch(Exception excep)
         {
            //No throwing here!
            ReportError(string.Format(s_resources.GetString("LogInvalidated"),excep.ToString()));
         }
      }

      /// <summary>
      /// The busy state is applied at paint time. This is why Busy() only sets m_busy and calls
      /// Invalidate.
      /// </summary>
      protected override void OnPaint(PaintEventArgs arguments)
      {
         if(m_busy)
         {
            m_nowButton.Visible = false;
            m_busyIndicator.Visible = true;
         }
         else
         {
            m_nowButton.Visible = true;
            m_busyIndicator.Visible = false;
         }

         base.OnPaint(arguments);
      }

      private void TimeTrackerScroll(object sender, EventArgs arguments)
      {
         try
         {
            SetTime(m_timeNavigationTrackBar.TimeValue, true);
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            SetText(excep.Message,true);
            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }
      }

      /// <summary>
      /// Holds m_lock for the whole adjustment. It marks the entry as a URL change unless a slider
      /// change already set m_entryPoint, and resets it to Unknown afterwards. The release sits
      /// after the catch blocks, so it also runs after a handled exception.
      /// </summary>
      private void ExplorerNavigateComplete(string URL)
      {
         try
         {
            m_lock.WaitOne();

            if(m_entryPoint == EntryPoint.Unknown)
            {
               m_entryPoint = EntryPoint.UrlChange;
            }

            AdjustTimeTrackerToUrl();

            m_entryPoint = EntryPoint.Unknown;
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            SetText(s_resources.GetString("OperationCannotComplete"),true);
            ReportError(string.Format(s_resources.GetString("LogAdjustTimeTrackerToUrl"),excep.ToString()));
         }

         m_lock.ReleaseMutex();
      }

      /// <summary>
      /// After each navigation, focus goes back to the slider and the Explorer background color is
      /// updated for history or live locations.
      /// </summary>
      private void ExplorerNavigateComplete2(object pDisp, ref object URL)
      {
         m_timeNavigationTrackBar.Focus();

         ChangeExplorerBackgroundColor(true);
      }

      private void TimeTrackerKeyUp(object sender, KeyEventArgs e)
      {
         try
         {
            // AdjustUrlToTimeTracker returns early when the slider equals TimeIndex, so repeated
            // calls for the same position do not navigate again.
            TimeTrackerHasNewValue();
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            SetText(excep.Message,true);

            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }
      }

      private void TimeTrackerMouseUp(object sender, MouseEventArgs e)
      {
         try
         {
            TimeTrackerHasNewValue();
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            SetText(excep.Message,true);

            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }
      }

      /// <summary>
      /// Does nothing outside a history location. Otherwise it resets a zoomed bar and navigates to
      /// ComputeNowPath, which is the live form of the current history path.
      /// </summary>
      private void NowButtonClick(object sender, EventArgs arguments)
      {
         try
         {
            if(TimePath.IsHistoryPath(Explorer.LocationURL))
            {
               if(m_timeNavigationTrackBar.View != null)
               {
                  ZoomOutNotification(true);
               }

               string nowPath = ComputeNowPath();
               object obj = null;
               Explorer.Navigate(nowPath,ref obj,ref obj,ref obj,ref obj);
            }
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            SetText(excep.Message,true);
            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }
      }

      /// <summary>
      /// The lock is taken before the try and released after the catch blocks. m_timeChange is set
      /// before any work so SetPointsInTimeState can tell that a slider move started this.
      /// </summary>
      private void TimeTrackerHasNewValue()
      {
         m_lock.WaitOne();

         m_timeChange = true;

         try
         {
            if(m_entryPoint == EntryPoint.Unknown)
            {
               m_entryPoint = EntryPoint.TimeChange;
            }

            // This is a one-shot flag raised when code, not the user, moved the slider, as in
            // SetTimeOnTimeTracker. Consuming it here stops that move from triggering a navigation
            // back.
            if(m_settingTimeNavigationTrackBar)
            {
               m_settingTimeNavigationTrackBar = false;
            }
            else
            {
               AdjustUrlToTimeTracker();
            }
         }
         catch(OutOfMemoryException)
         {
         }
         //We are here because of a GUI event. We need to catch and report,
         //but not redisplay the exception
         catch(Exception excep)
         {
            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }

         m_lock.ReleaseMutex();
      }

      private void SnapshotButtonKeyPress(object sender,KeyPressEventArgs e)
      {
         try
         {
            SpawnConfigurationForm();
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            SetText(s_resources.GetString("OpenConfigurationFail"),true);
            ReportError(string.Format(s_resources.GetString("LogSnapshotConfigurationFail"),excep.ToString()));
         }
      }

      private void ConfigButtonClick(object sender, System.EventArgs arguments)
      {
         try
         {
            // Either opens the configuration form or brings the existing one to the front.
            SpawnConfigurationForm();
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            SetText(s_resources.GetString("OpenConfigurationFail"),true);
            ReportError(string.Format(s_resources.GetString("LogSnapshotConfigurationFail"),excep.ToString()));
         }
      }

      private void ActivationStatusClick(object sender, EventArgs arguments)
      {
         try
         {
            // This bar itself serves as the message publisher that shows busy state and errors.
            SpawnActivationForm(this);
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            SetText(excep.Message,true);
            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }
      }

      private void TimeTravelerDisposed(object sender, EventArgs arguments)
      {
         try
         {
            // Set before the workers stop, so a Notify() that runs during teardown returns at
            // once.
            m_tearDown = true;

            //Stop the active thread
            m_changeDetector.Stop();
            m_pointInTimeListener.Stop();

            // Only the last bar in the process deletes the mount point. Every bar closes its own
            // gateway.
            if(--s_nbInstances == 0)
            {
               //This is the last instance of the driver. Delete the mount point here
               m_timeGateway.DeleteMountPoint();
            }

            m_timeGateway.Close();
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }
      }

      private void TimeTravelerBarGotFocus(object sender, EventArgs e)
      {
         try
         {
            // Tells the band site that the band gained input focus (1). The lost-focus handler
            // reports 0.
            BandObjectSite.OnFocusChangeIS(this, 1);
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            SetText(excep.Message,true);
            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }
      }

      private void TimeTravelerBarLostFocus(object sender, EventArgs e)
      {
         try
         {
            BandObjectSite.OnFocusChangeIS(this, 0);
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            SetText(excep.Message,true);
            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }
      }

      /// <summary>
      /// When Explorer activates the band, focus goes to the slider. Deactivation does nothing.
      /// </summary>
      public override void UIActivateIO(int fActivate, ref MSG Msg)
      {
         if(fActivate == 1)
         {
            m_timeNavigationTrackBar.Focus();
         }
      }

      /// <summary>
      /// Lets other objects flag that their next change to the slider comes from code, so
      /// TimeTrackerHasNewValue does not navigate for it.
      /// </summary>
      public bool SettingTimeNavigationTrackBar
      {
         set
         {
            m_settingTimeNavigationTrackBar = value;
         }
      }

      /// <summary>
      /// Reports S_OK while the slider has focus and S_FALSE otherwise. These are the two answers a
      /// band gives when Explorer asks about input focus.
      /// </summary>
      public override int HasFocusIO()
      {
         if(m_timeNavigationTrackBar.Focused)
         {
            return (int)S.OK;
         }
         return (int)S.FALSE;
      }

      /// <summary>
      /// A completed document brings a new folder view object, so the selection handlers are
      /// attached to it again.
      /// </summary>
      private void ExplorerDocumentComplete(object pDisp, ref object URL)
      {
         EnableSelectionDelegatesProxy();
      }

      /// <summary>
      /// Returns true when the current document is a folder view. The previous COM object is
      /// released first so each document's view is not held after it is replaced.
      /// </summary>
      private bool GetShellFolderView()
      {
         if(m_shellFolderView != null)
         {
            Marshal.ReleaseComObject(m_shellFolderView);
            m_shellFolderView = null;
         }

         m_shellFolderView = Explorer.Document as ShellFolderView;

         if(m_shellFolderView == null)
         {
            return false;
         }
         return true;
      }

      /// <summary>
      /// Leaves m_selectedObject holding the item only when exactly one item is selected. Example:
      /// one selected file is kept. With two files, the second pass clears the field and stops.
      /// With nothing selected, the field is left as it was.
      /// </summary>
      private void SetSelectedObject()
      {
         FolderItems selectedItems = null;
         if(m_shellFolderView != null)
         {
            selectedItems = m_shellFolderView.SelectedItems();
         }

         if(selectedItems != null)
         {
            System.Collections.IEnumerator folderEnum = selectedItems.GetEnumerator();
            if(folderEnum != null)
            {
               while(folderEnum.MoveNext())
               {
                  if(m_selectedObject == null)
                  {
                     m_selectedObject = folderEnum.Current;
                  }
                  else
                  {
                     m_selectedObject = null;
                     break;
                  }
               }
            }
         }
      }

      /// <summary>
      /// Ignored when there is no drive. On a local drive it clears the status and recomputes the
      /// diamonds from the cached history, and SetPointsInTimeState returns early if neither the
      /// selection nor the location changed.
      /// </summary>
      private void SelectionChanged()
      {
         if(Drive == null || Drive.Length == 0)
         {
            return;
         }

         if(TimePath.IsLocalDrive(Drive))
         {
            SetText("", false);

            SnapshotInformation[] snapshots;
            SetPointsInTimeState(false,out snapshots,false);
         }
      }

      /// <summary>
      /// Opening an item detaches the selection handlers so selection events during that operation
      /// cause no recomputation. DownloadComplete attaches them again.
      /// </summary>
      private bool VerbInvoked()
      {
         DisableSelectionDelegates();
         m_selectionDelegateDisengaged = true;
         return true;
      }

      private bool DefaultVerbInvoked()
      {
         DisableSelectionDelegates();
         m_selectionDelegateDisengaged = true;
         return true;
      }

      /// <summary>
      /// Dragging detaches the handlers in the same way as invoking a verb.
      /// </summary>
      private bool BeginDrag()
      {
         DisableSelectionDelegates();
         m_selectionDelegateDisengaged = true;
         return true;
      }

      private void DownloadComplete()
      {
         Trace.TraceInformation("DownloadComplete()");
         try
         {
            // The handlers are attached again only if one of the verb or drag handlers detached
            // them and a folder view is still held.
            if(m_selectionDelegateDisengaged && m_shellFolderView != null)
            {
               EnableSelectionDelegates();
               m_selectionDelegateDisengaged = false;
            }

            if(TimePath.IsHistoryPath(Explorer.LocationURL))
            {
               ChangeExplorerBackgroundColor(true);
            }
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            SetText(s_resources.GetString("OperationCannotComplete"),true);
            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }
      }

      /// <summary>
      /// Every error goes both to the trace output and to the application event log, using the
      /// control's Name as the event source.
      /// </summary>
      private void ReportError(string error)
      {
         Trace.TraceError(error);
         System.Diagnostics.EventLog.WriteEntry(Name,error,System.Diagnostics.EventLogEntryType.Error);
      }

      /// <summary>
      /// An empty message hides the icon and enables the now button. An error shows the error image
      /// and disables the now button until a later message replaces it. Information shows the info
      /// image and keeps the button enabled.
      /// </summary>
      private void SetText(string message, bool isError)
      {
         // No message: clean up the status icon
         if(message.Length == 0)
         {
            // Erase icon
            m_status.Image = null;
            m_status.Visible = false;
            m_nowButton.Enabled = true;

            return;
         }

         m_status.Visible = true;
         // Check whether we have a message or an error
         if(isError)
         {
            m_status.Image = (Image)s_resources.GetObject("Error_14x14");
            m_nowButton.Enabled = false;
         }
         else
         {
            m_status.Image = (Image)s_resources.GetObject("Info_15x15");
            m_nowButton.Enabled = true;
         }

         // the following calls won't display a tooltip because the client is on top of it
         Graphics g = Graphics.FromHwnd(m_status.Handle);
         Rectangle clientRect = m_status.ClientRectangle;
         g.DrawImage(m_status.Image, clientRect);

         m_statusTooltip.SetToolTip(m_status, message);
      }

      /// <summary>
      /// Turns a slider position into a navigation. It returns early when the slider has not moved,
      /// picks the live path for Maximum or mounts the chosen point and builds its history path,
      /// then navigates. A failure puts the slider back to TimeIndex. Example: with [t0, t1, Max],
      /// moving from 2 to 0 mounts index 0 and navigates to the history path built for the current
      /// URL.
      /// </summary>
      private void AdjustUrlToTimeTracker()
      {
         try
         {
            //Check if the bar is supposed to be conencted or not: we don't want
            //it grayed because that prevents the mouse up to be seen.
            if(!m_connectedToExplorer)
            {
               return;
            }

            if(m_timeNavigationTrackBar.TimeValue == TimeIndex)
            {
               return;
            }

            // The list is never left without its present slot, even if it was lost.
            if(m_pointsInTime == null)
            {
               m_pointsInTime = new ArrayList();
               m_pointsInTime.Add(DateTime.MaxValue);
            }

            // Clamps to the present slot. Example: with 3 entries, a slider at 5 is set back to 2.
            if(m_timeNavigationTrackBar.TimeValue > m_pointsInTime.Count-1)
            {
               m_timeNavigationTrackBar.TimeValue = m_pointsInTime.Count-1;
            }

            // The selection is captured before navigating, because the new view will not have it.
            // AdjustTimeTrackerToUrl selects it again afterwards.
            SetSelectedObject();

            //Find the path for the new value
            string mountPointToViewPath = "";
            if(m_timeNavigationTrackBar.TimeValue == m_timeNavigationTrackBar.Maximum)
            {
               mountPointToViewPath = ComputeNowPath();
            }
            else
            {
               // On a failed mount the slider goes back to TimeIndex with the status left as it
               // is, and no navigation happens.
               if(!m_timeGateway.MountPointInTime(m_timeNavigationTrackBar.TimeValue, Drive,
                      m_pointsInTime, this, ref mountPointToViewPath, this, true))
               {
                  //This request failed. Abort.
                  SetTime(TimeIndex, false);
                  return;
               }
               // ComputeHistoryPath combines Explorer's current URL with the mount result to give
               // the path inside the chosen point in time.
               mountPointToViewPath = TimePath.ComputeHistoryPath(Explorer.LocationURL,mountPointToViewPath);
            }

            // An empty target leaves the slider where the user put it, without navigating or
            // changing TimeIndex.
            if(mountPointToViewPath.Length == 0)
            {
               return;
            }

            object emptyObj = null;

            //Navigate
            try
            {
               // Only when this call returns normally, or is cancelled with Explorer already at
               // the target, does the code after the catch blocks store the slider into TimeIndex
               // and refocus the slider.
               Explorer.Navigate(mountPointToViewPath, ref emptyObj, ref emptyObj, ref emptyObj, ref emptyObj);

               SetText("", false);
            }
            catch(System.Runtime.InteropServices.COMException excep)
            {
               //Ignore navigating cancelled = current selection the same as new one
               if(excep.ErrorCode == NavigatingCancelled)
               {
                  // A cancelled navigation whose location is already the target counts as success
                  // and falls through to the commit. Otherwise the slider is restored.
                  if(Explorer.LocationURL != mountPointToViewPath)
                  {
                     //Restore the initial selection
                     SetTime(TimeIndex,false);
                     return;
                  }
               }
               else
               {
                  //Show the error in the bar
                  SetText(excep.Message,true);
                  ReportError(string.Format(s_resources.GetString("LogWebBrowserClass"),excep.ToString()));

                  //Restore the initial selection
                  m_timeNavigationTrackBar.TimeValue  = TimeIndex;
                  return;
               }
            }
            catch(OutOfMemoryException)
            {
            }
            catch(Exception excep)
            {
               SetText(excep.Message,true);

               ReportError(string.Format(s_resources.GetString("LogWebBrowserClass"),excep.ToString()));

               //Restore the initial selection
               m_timeNavigationTrackBar.TimeValue  = TimeIndex;
               return;
            }

            //Navigate did not throw an exception, so update the member
            this.TimeIndex = m_timeNavigationTrackBar.TimeValue;

            //Grant back the focus to time tracker ==> force it
            m_timeNavigationTrackBar.Focus();
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            ReportError(string.Format(s_resources.GetString("LogAdjustUrlToTimeTracker"),excep.ToString()));
         }
      }

      /// <summary>
      /// Fits the bar to Explorer's location. With no drive it clears the history. On a drive
      /// change it resets the bar and fetches history. On a URL change within the same drive it
      /// refreshes only the diamond states. Then it places the slider from the URL's time and
      /// selects the remembered item again.
      /// </summary>
      private void AdjustTimeTrackerToUrl()
      {
         try
         {
            //Find the drive of the new location
            string url = Explorer.LocationURL;
            string newDrive = TimePath.GetDriveFromUrl(url);

            //Shut off the bar if the url has no drive component
            if(newDrive == null || newDrive == "")
            {
               Drive = "";

               try
               {
                  // Without fetching, the list holds only the present slot, so PopulateTimeTracker
                  // takes its no-history branch. A HistoryOutOfSync is retried once with a fetch,
                  // and a second one is only logged.
                  PopulateTimeTracker(false,false,null);
               }
               catch(HistoryOutOfSync)
               {
                  try
                  {
                     PopulateTimeTracker(true,false,null);
                  }
                  catch(HistoryOutOfSync)
                  {
                     ReportError(s_resources.GetString("LogIgnoreSecondHistoryOutOfSync"));
                  }
               }
               return;
            }

            //Populate the time tracker when there is a change of drive
            if(Drive == null || Drive == "" || Drive != newDrive)
            {
				// The bar's drive-change handling and a zoom reset run before Drive is replaced
				// and the new drive's history is fetched.
				m_timeNavigationTrackBar.DriveChange();

               ZoomOutNotification(true);

               Drive = newDrive;

               try
               {
                  // As elsewhere, an out-of-sync history gets exactly one more attempt before the
                  // failure is logged and ignored.
                  PopulateTimeTracker(true,false,null);
               }
               catch(HistoryOutOfSync)
               {
                  try
                  {
                     PopulateTimeTracker(true,false,null);
                  }
                  catch(HistoryOutOfSync)
                  {
                     ReportError(s_resources.GetString("LogIgnoreSecondHistoryOutOfSync"));
                  }
               }
            }
            else if(m_entryPoint == EntryPoint.UrlChange)
            {
               DateTime[] pointsInTimeValues;
               // A change coming from the slider skips this branch, so only an Explorer navigation
               // within the same drive refreshes the diamonds.
               ConversionUtilities.ConvertPointsInTime(ref m_pointsInTime,out pointsInTimeValues);

               //Update the arrows
               if(TimePath.IsLocalDrive(Drive))
               {
                  SnapshotInformation[] snapshots;
                  TimeTravelerBar.PointInTimeState[] pointsInTimeState = SetPointsInTimeState(false,out snapshots,false);
                  // A null result means the states were not recomputed, for example because the
                  // selection and path are unchanged, so the bar is left as it is.
                  if(pointsInTimeState != null)
                  {
                     m_timeNavigationTrackBar.SetPointsInTime(pointsInTimeValues,pointsInTimeState,snapshots,TimeIndex);
                     SetText("", false);
                     m_timeNavigationTrackBar.Invalidate();
                  }
               }
            }

            // A URL carrying the history marker names a moment to find in the list. Any other URL
            // is the live file system, which is the Maximum position.
            if(url.Contains(TimePath.HistoryMarker))
            {
               AdjustTimeTrackerToUrl(url);
            }
            else
            {
               SetTimeOnTimeTracker(DateTime.MaxValue);
            }

            // GetShellFolderView must return the new view before the item can be selected again.
            // The field is cleared whether or not selecting it worked.
            if(m_selectedObject != null && GetShellFolderView())
            {
               try
               {
                  m_shellFolderView.SelectItem(ref m_selectedObject,1);
               }
               catch(OutOfMemoryException)
               {
               }
               catch(Exception excep)
               {
                  ReportError(string.Format(s_resources.GetString("LogAdjustTimeTrackerToUrl"),excep.ToString()));
               }

               m_selectedObject = null;
            }
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            ReportError(string.Format(s_resources.GetString("LogAdjustTimeTrackerToUrl"),excep.ToString()));
         }
      }

      /// <summary>
      /// Moves the slider to the entry matching a timestamp. DateTime.MaxValue means the present
      /// slot. Other values are matched through ToString(), which for the default pattern ignores
      /// fractions of a second, so 10:15:30.4 matches 10:15:30.9. It throws when no entry matches,
      /// and callers catch and report that.
      /// </summary>
      private void SetTimeOnTimeTracker(DateTime timestamp)
      {
         if(timestamp == DateTime.MaxValue)
         {
            SetTime(m_timeNavigationTrackBar.Maximum,true);
            TimeIndex = m_timeNavigationTrackBar.Maximum;
            return;
         }

         if(m_pointsInTime == null)
         {
            m_pointsInTime = new ArrayList();
            m_pointsInTime.Add(DateTime.MaxValue);
         }

         // The last entry is the present slot and is never matched here.
         for(int i = 0; i < m_pointsInTime.Count-1;i++)
         {
            if(timestamp.ToString() == ((DateTime)m_pointsInTime[i]).ToString())
            {
               // Flagged before SetTime so that the ValueChanged this move raises is consumed
               // without navigating back.
               m_settingTimeNavigationTrackBar = true;
               SetTime(i,true);
               TimeIndex = i;
               return;
            }
         }

            string error = string.Format(s_resources.GetString("ExceptionPiTnotInHistory"),timestamp.ToString(),Drive);

         throw new Exception(error);
      }

      /// <summary>
      /// Rebuilds m_pointsInTime and the slider. With keepValue, the shown moment is read first so
      /// SetBar can restore it. Without getHistory, or while expired, only the present slot
      /// remains. A list of one entry hides the band. Otherwise SetBar fills the bar.
      /// HistoryOutOfSync tells callers to retry.
      /// </summary>
      private void PopulateTimeTracker(bool getHistory,bool keepValue,ArrayList newPointsInTime)
      {
         DateTime currentValue = DateTime.MaxValue;

         if(keepValue)
         {
            try
            {
               if(m_pointsInTime != null)
               {
                  // A TimeIndex beyond the list makes the ArrayList indexer throw
                  // ArgumentOutOfRangeException, which is reported as HistoryOutOfSync so the
                  // caller can retry without keeping the value.
                  currentValue = (DateTime)m_pointsInTime[TimeIndex];
               }
            }
            catch(ArgumentOutOfRangeException)
            {
               //Must have been the last one before somebody wiped out your history
               throw new HistoryOutOfSync();
            }
         }

         bool getPointsInTimeSucceeded = true;

         //Erase the existing history ist
         if(m_pointsInTime != null)
         {
            m_pointsInTime.Clear();
         }
         else
         {
            m_pointsInTime = new ArrayList();
         }

         int retry;
         if(getHistory && m_activationState != ActivationState.Expired)
         {
            if(newPointsInTime == null)
            {
               // At most three attempts are made. Example: two failures and then a success make
               // three calls. The list is passed by reference, so it is checked for null
               // afterwards.
               retry = 0;
               do
               {
                  getPointsInTimeSucceeded = m_timeGateway.GetPointsInTime(Drive, ref m_pointsInTime, this, true);
                  retry++;
                  if(!getPointsInTimeSucceeded)
                  {
                     Trace.TraceWarning("GetPointsInTime() failed");
                  }
               } while(!getPointsInTimeSucceeded && retry < 3);

               if(m_pointsInTime == null)
               {
                  m_pointsInTime = new ArrayList();
               }
            }
            else
            {
               // The caller's list becomes the member itself, so the present slot appended below
               // is added to that same list object.
               m_pointsInTime = newPointsInTime;
            }
         }

         // The trailing present slot makes Count-1 the live position and each earlier index a
         // point in time.
         m_pointsInTime.Add(DateTime.MaxValue);

         int snapshotsCount = m_pointsInTime.Count;

         m_timeNavigationTrackBar.Minimum = 0;

         //Special value: disable if no history
         if(snapshotsCount == 1)
         {
            // The no-history message appears only when fetching worked and activation has not
            // expired. After a failed fetch the bar just empties.
            if(getPointsInTimeSucceeded && m_activationState != ActivationState.Expired)
            {
               m_timeNavigationTrackBar.TitleText = "";
               m_timeNavigationTrackBar.Invalidate();
               // Information
               SetText(s_resources.GetString("NoHistoryAvailable"),false);
            }
            // The bar gets empty arrays and Maximum 0, so the present is its only position.
            m_timeNavigationTrackBar.SetPointsInTime(new DateTime[0],new TimeTravelerBar.PointInTimeState[]{},null,0);
            m_timeNavigationTrackBar.Enabled = true;
            m_timeNavigationTrackBar.Maximum = 0;
            TimeIndex = m_timeNavigationTrackBar.Maximum;
            // The band is hidden only while not expired. An expired bar stays visible with no
            // history.
            if(m_activationState != ActivationState.Expired)
            {
            ShowBrowserBar(false,Explorer);
            m_barShown = false;
         }
         }
         //Regular time tracker
         else
         {
            if(!m_barShown)
            {
               ShowBrowserBar(true,Explorer);
               m_barShown = true;
            }
            // A hidden band is shown again first, once history exists.
            SetBar(getHistory,keepValue,currentValue);
         }

         m_timeNavigationTrackBar.TickFrequency = 1;
      }

      /// <summary>
      /// Sets Maximum to Count-1 and places the slider. Without keepValue the position is
      /// pointsInTimeValues.Length. With it, ComputeTimeValue gives the position of the kept
      /// moment. An IndexOutOfRangeException here is reported as HistoryOutOfSync.
      /// </summary>
      private void SetBar(bool getHistory,bool keepValue, DateTime currentValue)
      {
         try
         {
            DateTime[] pointsInTimeValues;
            ConversionUtilities.ConvertPointsInTime(ref m_pointsInTime,out pointsInTimeValues);

            m_timeNavigationTrackBar.Enabled = true;
            m_timeNavigationTrackBar.Maximum = m_pointsInTime.Count-1;

            //Find out if we need to keep the current value or re-adjust everything
            int value = pointsInTimeValues.Length;

            if(keepValue)
            {
               value = TimeUtilities.ComputeTimeValue(ref pointsInTimeValues,currentValue);
            }

            SnapshotInformation[] snapshots;
            TimeTravelerBar.PointInTimeState[] pointsInTimeState = SetPointsInTimeState(getHistory,out snapshots,false);
            // TimeIndex and the status change only when new states were produced. A null result
            // leaves the bar's previous points and states in place.
            if(pointsInTimeState != null)
            {
               m_timeNavigationTrackBar.SetPointsInTime(pointsInTimeValues,pointsInTimeState,snapshots,value);
               SetText("",false);

               TimeIndex = value;

               //No message
               m_timeNavigationTrackBar.Invalidate();
            }
         }
         //We can only get there if the local time store and the history is out of synch
         catch(IndexOutOfRangeException)
         {
            throw new HistoryOutOfSync();
         }
      }

      /// <summary>
      /// Uses the single selected item, with its network share name resolved. An empty selection or
      /// any count other than one falls back to the given folder path.
      /// </summary>
      private string GetSelection(String explorerPath)
      {
         List<string> viewSelection = GetViewSelection();
         string selection;
         if(viewSelection.Count == 1)
         {
            selection = viewSelection[0];
            if(selection.Length > 0)
            {
               Trace.TraceInformation("TimeTraveler.SetPointsInTimeState(): Selection is " + selection);
                  selection = TimePath.ResolveNetworkShares(selection);
               Trace.TraceInformation("TimeTraveler.SetPointsInTimeState(): Name resolved selection is " + selection);
            }
            else
            {
               Trace.TraceInformation("TimeTraveler.SetPointsInTimeState(): No selection");
               selection = explorerPath;
               Trace.TraceInformation("TimeTraveler.SetPointsInTimeState(): Defaulting to " + selection);
            }
         }
         else
         {
            Trace.TraceInformation("TimeTraveler.SetPointsInTimeState(): No selection");
            selection = explorerPath;
            Trace.TraceInformation("TimeTraveler.SetPointsInTimeState(): Defaulting to " + selection);
         }

         return selection;
      }

      // Get/Set the state of the diamonds in the track bar
      private TimeTravelerBar.PointInTimeState[] SetPointsInTimeState(bool getHistory,out SnapshotInformation[] snapshots,
         bool invalidate)
      {
         // We don't know the history yet
         snapshots = null;

         // Find out where we are
         string currentPath = ComputeNowPath();

         // We are not even showing a path
         if(currentPath.Length == 0)
         {
            // A null result from this method always means "states not recomputed". That happens
            // for an empty location, an empty resolved path, or an unchanged selection and
            // location when history was not refetched.
            return null;
         }

         // Remove the network cookie (== share name) if any
            currentPath = TimePath.ResolveNetworkShares(currentPath);

         // If the name is empty, the file must have been removed
         if(currentPath.Length == 0)
         {
            return null;
         }

         string selection = GetSelection(currentPath);

         // If the url and selection have already been set, don't do it again
         // Also, don't take into account cached history
         if(!getHistory && selection == m_selection && currentPath == m_currentUrl)
         {
            // With getHistory true the cache is bypassed, because refetched history needs fresh
            // states even for the same selection.
            return null;
         }

         // Remember it
         m_selection = selection;
         m_currentUrl = currentPath;

         // Turn the file on the title bar if appropriate
         if(!string.IsNullOrEmpty(selection))
         {
				// The bar title shows only the file name of the selection.
				m_timeNavigationTrackBar.TitleText = Path.GetFileName(m_selection);
				m_timeNavigationTrackBar.Invalidate();
         }

         // Getting the local path is going to be fooled by a selection on a UNC path with a wrong drive!
         string path = "";
         try
         {
            // The selection is read as a URI to get its local path. A failure is logged with the
            // selection and rethrown to the caller.
            Uri uri = new Uri(selection);
            path = uri.LocalPath;
         }
         catch(OutOfMemoryException)
         {
            return null;
         }
         catch(Exception e)
         {
            ReportError(string.Format(s_resources.GetString("LogUriFailure"),selection,e.ToString()));
            throw;
         }

         // One state per entry, including the present slot.
         TimeTravelerBar.PointInTimeState[] pointsInTimeState = new TimeTravelerBar.PointInTimeState[m_pointsInTime.Count];

         Trace.TraceInformation("TimeTraveler path is " + path);

         // Special case a drive: there is no detection
         //Go thru the motions to get yourself some history first
         if(TimePath.IsDrive(path))
         {
            // A drive root is not sent to the change detector. Every point is marked as changed,
            // restore points are overlaid, and the title shows the first two characters of the
            // path, such as "C:".
            for(int i = 0; i < m_pointsInTime.Count; i++)
            {
               pointsInTimeState[i] = TimeTravelerBar.PointInTimeState.SelectionHasChanged;
            }

            AddSystemRestorePoints(ref pointsInTimeState,out snapshots);
            if(path.Length>=2)
            {
					m_timeNavigationTrackBar.TitleText = TimePath.GetPathToDisplay(path.Substring(0,2));
            }

            return pointsInTimeState;
         }

         // If the path is empty, the file must have been removed
         // But what if it is a remote unc that's really on the current drive?
         // We won't know now. Let it go through to see if the selection is off.

         for(int i = 0; i < m_pointsInTime.Count; i++)
         {
            pointsInTimeState[i] = TimeTravelerBar.PointInTimeState.LightBlue;
         }

         if(getHistory)
         {
            // Without getHistory, the fresh array is thrown away and the bar's current states are
            // reused, so only the detector step below can change them.
            AddSystemRestorePoints(ref pointsInTimeState,out snapshots);
         }
         else
         {
         // no need to get any other info
         pointsInTimeState = m_timeNavigationTrackBar.PointsInTimeState;
         }

         // Start detecting if which diamond changes we need to put in orange
         // Call the modification detector
         // If the selection changed we need to see it! Default to full time array (see TimeArrayListener.Run)

         // Strip down to local path, leave /~history/ in place
         if(path.Length>2 && path[1] == ':')
         {
            // Drops the drive prefix. For example "C:\dir\f.txt" becomes "dir\f.txt" before the
            // history part is stripped.
            path = path.Remove(0,3);
         }

         string newPath = TimePath.StripHistory(path);

         Trace.TraceInformation("Calling change detector with " + newPath,"TimeTraveler.SetPointsInTimeState",Tracer.TraceType.Debug);

         // When the change came from a slider move, the detector is not rerun and the states stay
         // as they are, unless invalidate forces it. Otherwise the states are reset to their base
         // colors before the detector gets them.
         if(!m_timeChange || invalidate)
         {
            ResetPointInTimeStates(ref pointsInTimeState);
            m_changeDetector.Invalidate(newPath, Drive, m_pointsInTime, pointsInTimeState,snapshots, m_timeNavigationTrackBar.View);
         }
         if(m_timeChange)
         {
            m_timeChange = false;
         }

         return pointsInTimeState;
      }

      /// <summary>
      /// Removes the colors that depend on the selection but keeps restore point marking. DarkGreen
      /// goes back to RestorePoint, and both selection states go back to LightBlue. LightLightGreen
      /// is not changed here.
      /// </summary>
      private static void ResetPointInTimeStates(ref TimeTravelerBar.PointInTimeState[] pointsInTimeState)
      {
         for(int i = 0; i < pointsInTimeState.Length; i++)
         {
            if(pointsInTimeState[i] == TimeTravelerBar.PointInTimeState.DarkGreen)
            {
            pointsInTimeState[i] = TimeTravelerBar.PointInTimeState.RestorePoint;
         }
            else if(pointsInTimeState[i] == TimeTravelerBar.PointInTimeState.SelectionHasChanged)
            {
               pointsInTimeState[i] = TimeTravelerBar.PointInTimeState.LightBlue;
            }
            else if(pointsInTimeState[i] == TimeTravelerBar.PointInTimeState.SelectionDoesNotExist)
            {
               pointsInTimeState[i] = TimeTravelerBar.PointInTimeState.LightBlue;
            }
         }
      }

      /// <summary>
      /// Returns "" when Explorer has no location. A live path is returned after demangling. A
      /// history path is mapped to its live equivalent, demangled again, and trimmed of components
      /// that no longer exist.
      /// </summary>
      string ComputeNowPath()
      {
         if(Explorer == null || string.IsNullOrEmpty(Explorer.LocationURL))
         {
            return string.Empty;
         }

         string path = Explorer.LocationURL;

         Trace.TraceInformation("Explorer Path is " + path,"TimeTraveler.ComputeNowPath()");

         // Remove URL mangling
         path = TimePath.DemanglePathFromExplorer(path);

         // Not in history mode, or last part was out of range, mounting point was not used: return path
         if(!path.Contains(TimePath.HistoryMarker))
         {
            return path;
         }

         // Which version directory is it in?
         string newPath = TimePath.ComputeNowPath(path);

         // Remove URL mangling
         newPath = TimePath.DemanglePathFromExplorer(newPath);

         // Shell operations on a directory that does not exist anymore would fail.
         newPath = TimePath.RemoveUnexistentComponents(newPath);

         return newPath;
      }

      private bool IsCurrentLocationHistory()
      {
         return TimePath.IsHistoryPath(Explorer.LocationURL);
      }

      /// <summary>
      /// Overlays restore points on the states for the current drive. The snapshot list must hold
      /// one entry per point in time, excluding the present slot, with equal times in the same
      /// order. Otherwise it throws HistoryOutOfSync. Example: 3 points plus the present give 4
      /// states and need exactly 3 snapshots.
      /// </summary>
      private void AddSystemRestorePoints(ref TimeTravelerBar.PointInTimeState[] pointsInTimeState,
			out SnapshotInformation[] snapshots)
      {
         snapshots = null;

         if(Drive.Length == 0)
         {
            return;
         }

         // Get all the volumes
         TimeInformation.VolumeInformation[] volumes = null;
         bool messagePublished;

         if(!m_timeGateway.PopulateVolumes(ref volumes,this,out messagePublished))
         {
            // 253 volumes can't fit in a tool bar
            return;
         }

         if(volumes == null)
         {
            return;
         }

         // Now, look for the current drive
         TimeInformation.VolumeInformation currentVolume = new TimeInformation.VolumeInformation();

         uint i;
         // The volume is matched on the first character of its drive letter only, using an exact
         // character comparison.
         for(i = 0; i < volumes.Length; i++)
         {
            if(volumes[i].m_driveLetter != null && volumes[i].m_driveLetter.Length != 0 &&
                  volumes[i].m_driveLetter[0] == Drive[0])
            {
               currentVolume = volumes[i];
               break;
            }
         }

         // We didn't find it?
         if(i == volumes.Length)
         {
            // The loop ran to the end without a match, so no volume covers the drive and the
            // states are left unchanged.
            return;
         }

         if(!m_timeGateway.GetSnapshotInformation(ref currentVolume, out snapshots,this))
         {
            return;
         }

         if(snapshots == null)
         {
            return;
         }

         if(snapshots.Length != pointsInTimeState.Length-1)
         {
            throw new HistoryOutOfSync();
         }

         try
         {
            for(i = 0; i < pointsInTimeState.Length-1; i++)
            {
               if(snapshots[i].m_time != (DateTime)m_pointsInTime[(int)i])
               {
                  throw new HistoryOutOfSync();
               }

               // A snapshot from a system event with a nonzero sequence number marks a restore
               // point. Combined with the selection state, DoesNotExist becomes LightLightGreen,
               // HasChanged becomes DarkGreen, and anything else becomes RestorePoint.
               if(snapshots[i].m_triggerType == SnapshotInformation.TriggerType.SystemEvent && snapshots[i].m_sequenceNumber != 0)
               {
                  if(pointsInTimeState[i] == TimeTravelerBar.PointInTimeState.SelectionDoesNotExist)
                  {
                     pointsInTimeState[i] = TimeTravelerBar.PointInTimeState.LightLightGreen;
                  }
                  else if(pointsInTimeState[i] == TimeTravelerBar.PointInTimeState.SelectionHasChanged)
                  {
                     pointsInTimeState[i] = TimeTravelerBar.PointInTimeState.DarkGreen;
                  }
                  else
                  {
                     pointsInTimeState[i] = TimeTravelerBar.PointInTimeState.RestorePoint;
                  }
               }
            }
         }
         catch(ArgumentOutOfRangeException)
         {
            throw new HistoryOutOfSync();
         }
      }

      /// <summary>
      /// Puts the slider on the time written in a history URL. It scans components from the end so
      /// the deepest marked component wins, and moves the slider only when that time differs from
      /// the one it already shows.
      /// </summary>
      private void AdjustTimeTrackerToUrl(string url)
      {
         char[] delimiters = new char[] { '/', '\\'};
         string[] pathComponents = url.Split(delimiters);

         // Find the highest component that specifies a time
         try
         {
            for(int i = pathComponents.Length-1; i >=0 ; i--)
            {
               if(pathComponents[i].StartsWith(TimePath.HistoryMarker))
               {
                  // The first five characters of the component are skipped. The rest is parsed
                  // with the URL time format.
                  string dateString = pathComponents[i].Substring(5);

                  // An empty culture name gives the invariant culture, so parsing does not depend
                  // on the user's regional settings.
                  CultureInfo invariantCulture = new CultureInfo("");
                  DateTime date = DateTime.ParseExact(dateString, ConversionUtilities.s_urlTimeFormat, invariantCulture);

                  // Gotta go local
                  date = date.ToLocalTime();

                  DateTime timeValue = DateTime.Now;
                  // At the Maximum position the shown time is DateTime.Now. Since that never
                  // matches a history time in practice, a history URL always moves a slider that
                  // is at the present.
                  if(m_timeNavigationTrackBar.TimeValue != m_timeNavigationTrackBar.Maximum)
                  {
                     timeValue = (DateTime)m_pointsInTime[m_timeNavigationTrackBar.TimeValue];
                  }

                  if(date.ToString() != timeValue.ToString())
                  {
                     SetTimeOnTimeTracker(date);
                  }
                  break;
               }
            }
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            SetText(excep.Message,true);
            ReportError(string.Format(s_resources.GetString("LogAdjustTimeTrackerToUrl"),excep.ToString()));
         }
      }

      /// <summary>
      /// resetStatus clears the status icon. Callers restoring after a failure pass false so the
      /// current message stays.
      /// </summary>
      private void SetTime(int value,bool resetStatus)
      {
         m_timeNavigationTrackBar.TimeValue = value;

         if(resetStatus)
         {
            SetText("",false);
         }
      }

      /// <summary>
      /// Matches TimeTravelerInvalidated's signature, so Notify() can post it with BeginInvoke.
      /// </summary>
      public delegate void InvokeDelegate(object sender, TimeTravelerEventArgs e);
      private delegate void NotifyDelegate(string volumeName);

      /// <summary>
      /// Define the arguments of the event
      /// </summary>
      public class TimeTravelerEventArgs : EventArgs
      {
         /// <summary>
         /// The drive at the time of the request, checked again in TimeTravelerInvalidated.
         /// </summary>
         private string m_drive;

         public TimeTravelerEventArgs()
         {
         }

         public string Drive
         {
            get
            {
               return m_drive;
            }
            set
            {
               m_drive = value;
            }
         }
      }

      /// <summary>
      /// Ctrl+Alt+V toggles the change detector's display of file version times, and Ctrl+Alt+Up
      /// opens the configuration form. Both run under lock(this).
      /// </summary>
      public void KeyPressed(KeyEventArgs arguments)
      {
         try
         {
            lock(this)
            {
               //Turn the file system diff mode on or off
               if(arguments.Alt && arguments.Control && arguments.KeyCode == Keys.V)
               {
                  m_changeDetector.DisplayFileVersionTimes = !m_changeDetector.DisplayFileVersionTimes;
               }

               //Show the configuration form
               if(arguments.Alt && arguments.Control && arguments.KeyCode == Keys.Up)
               {
                  SpawnConfigurationForm();
               }
            }
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }
      }

      private void ChangeExplorerBackgroundColor(bool inThePast)
      {
         Trace.TraceError("ChangeExplorerBackgroundColor()");
               // The color depends only on whether Explorer's location is a history path. The
               // inThePast argument is not read.
               ExplorerPlugIn.SetBackgroundColor(IsCurrentLocationHistory(),null,Explorer.HWND);
            }

      /// <summary>
      /// Runs when the bar is loaded, and again after an activation or deactivation to update the
      /// bar: when the activation state lets the bar work, it follows Explorer's navigation and
      /// shows the history of the current location; otherwise it stops following it.
      /// </summary>
      private void TimeTravelerLoad(object sender, EventArgs arguments)
      {
         try
         {
            if(Explorer == null)
            {
               return;
            }

            // Unsubscribed first, so a second load does not subscribe the handlers twice.
            Explorer.NavigateComplete -= new DWebBrowserEvents_NavigateCompleteEventHandler(ExplorerNavigateComplete);
            Explorer.NavigateComplete2 -= new DWebBrowserEvents2_NavigateComplete2EventHandler(ExplorerNavigateComplete2);
            Explorer.DocumentComplete -= new DWebBrowserEvents2_DocumentCompleteEventHandler(ExplorerDocumentComplete);
            Explorer.DownloadComplete -= new DWebBrowserEvents2_DownloadCompleteEventHandler(DownloadComplete);

            // When activation does not allow use, the handlers stay detached, so the bar no longer
            // follows navigation until a later load succeeds.
            if(!ProcessActivationState())
            {
               return;
            }

            Explorer.NavigateComplete += new DWebBrowserEvents_NavigateCompleteEventHandler(ExplorerNavigateComplete);
            Explorer.NavigateComplete2 += new DWebBrowserEvents2_NavigateComplete2EventHandler(ExplorerNavigateComplete2);
            Explorer.DocumentComplete += new DWebBrowserEvents2_DocumentCompleteEventHandler(ExplorerDocumentComplete);
            Explorer.DownloadComplete += new DWebBrowserEvents2_DownloadCompleteEventHandler(DownloadComplete);

            // Show the history of the location Explorer is already at.
            ExplorerNavigateComplete(Explorer.LocationURL);
            EnableSelectionDelegatesProxy();
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }
      }

      /// <summary>
      /// Follows the selection of the folder view; opening or dragging an item suspends it until
      /// the next download completes.
      /// </summary>
      private void EnableSelectionDelegates()
      {
         // These act on m_shellFolderView, so GetShellFolderView must have set it.
         // EnableSelectionDelegatesProxy makes sure of that.
         m_shellFolderView.SelectionChanged += new DShellFolderViewEvents_SelectionChangedEventHandler(SelectionChanged);
         m_shellFolderView.VerbInvoked += new DShellFolderViewEvents_VerbInvokedEventHandler(VerbInvoked);
         m_shellFolderView.DefaultVerbInvoked += new DShellFolderViewEvents_DefaultVerbInvokedEventHandler(DefaultVerbInvoked);
         m_shellFolderView.BeginDrag += new DShellFolderViewEvents_BeginDragEventHandler(BeginDrag);
      }

      private void DisableSelectionDelegates()
      {
         // Removing a newly built delegate works because delegates with the same target and method
         // compare equal.
         m_shellFolderView.SelectionChanged -= new DShellFolderViewEvents_SelectionChangedEventHandler(SelectionChanged);
         m_shellFolderView.VerbInvoked -= new DShellFolderViewEvents_VerbInvokedEventHandler(VerbInvoked);
         m_shellFolderView.DefaultVerbInvoked -= new DShellFolderViewEvents_DefaultVerbInvokedEventHandler(DefaultVerbInvoked);
         m_shellFolderView.BeginDrag -= new DShellFolderViewEvents_BeginDragEventHandler(BeginDrag);
      }

      // Activate the bar and, if succesful, turn on the rest of the GUI
      private bool ProcessActivationState()
      {
         Trace.TraceInformation("Getting the activation state");

         DateTime expirationTime;
         // Asks the gateway for the current state and also hands it to the slider.
         m_activationState = m_timeGateway.GetActivationState(m_timeNavigationTrackBar,TimeIndex, this,out expirationTime);
         Trace.TraceInformation("ActivationState is " + m_activationState.ToString());

         m_timeNavigationTrackBar.ActivationState = m_activationState;

         // In these states, we have history and the user can restore
         if(m_activationState == ActivationState.NotActivated)
         {
            m_nowButton.Enabled = true;
            m_configButton.Enabled = true;

            return true;
         }

         if(m_activationState == ActivationState.TempTrial)
         {
            m_nowButton.Enabled = true;
            m_configButton.Enabled = true;

            return true;
         }

         else if(m_activationState == ActivationState.TrialExpired)
         {
            m_nowButton.Enabled = false;
            m_configButton.Enabled = false;

            return false;
         }
         else if(m_activationState == ActivationState.TrialSubscribed)
         {
            m_nowButton.Enabled = true;
            m_configButton.Enabled = true;

            return true;
         }
         else if(m_activationState == ActivationState.Expired)
         {
            m_nowButton.Enabled = false;
            m_configButton.Enabled = false;

            return false;
         }

         return false;
      }

      /********************/
      /* ITimeTraveler */
      /********************/

           /// <summary>
      /// Activate the driver for 1 year
      /// </summary>
      public void Activate(string email, string productKey)
      {
         // Exceptions from the gateway call leave this method before any state changes. After it,
         // the state is set to TrialSubscribed and the history is reloaded with one retry.
         m_timeGateway.Activate(email, productKey, this);

         m_activationState = ActivationState.TrialSubscribed;
         m_nowButton.Enabled = true;

         try
         {
            PopulateTimeTracker(true,false,null);
         }
         catch(HistoryOutOfSync)
         {
            try
            {
               PopulateTimeTracker(true,false,null);
            }
            catch(HistoryOutOfSync)
            {
               ReportError(s_resources.GetString("LogIgnoreSecondHistoryOutOfSync"));
            }
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }

         // Force update of the state of the bar - one time only...
         TimeTravelerLoad(null,null);
      }

      public void Deactivate(string email, string productKey)
      {
         m_timeGateway.Deactivate(email, productKey, this);

         // Expired makes PopulateTimeTracker skip fetching and keeps the band visible with only
         // the present slot. The following load detaches the handlers if the gateway also reports
         // a blocking state.
         m_activationState = ActivationState.Expired;

         try
         {
            PopulateTimeTracker(false,false,null);
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }

         // Force update of the state of the bar - one time only...
         TimeTravelerLoad(null,null);
      }

      /// <summary>
      /// Returns the drive's expiration state/time
      /// </summary>
      public void GetActivationState(out ActivationState state, out DateTime expirationTime)
      {
         // Queries the gateway on each call and does not update m_activationState.
         state = m_timeGateway.GetActivationState(m_timeNavigationTrackBar, TimeIndex, this, out expirationTime);
      }

      private string GetActivationProductKey(MessagePublisher publisher)
      {
         string productKey;
         m_timeGateway.GetInformation(InformationType.ProductKey, out productKey, publisher);
         return productKey;
      }

      private string GetActivationEmailAddress(MessagePublisher publisher)
      {
         string email;
         m_timeGateway.GetInformation(InformationType.EmailAddress, out email, publisher);
         return email;
      }

      // Set the time navigation track bar's tooltip content
      public void SetTooltipText(string text)
      {
         m_barTooltip.SetToolTip(m_timeNavigationTrackBar, text);
      }

      // Return true if the configuration form is shown
      public bool IsConfigurationFormShown()
      {
         return (m_configurationForm != null);
      }

      /// <summary>
      /// Safe to call from any thread. Off the UI thread, DoNotify is posted with BeginInvoke and
      /// this call does not wait for it.
      /// </summary>
      public void Notify(string volumeName)
      {
         if(this.InvokeRequired)
         {
            NotifyDelegate notifyDelegate = new NotifyDelegate(DoNotify);
            this.BeginInvoke(notifyDelegate, new object[] {volumeName});
         }
         else
         {
            DoNotify(volumeName);
         }
      }

      public void DoNotify(string volumeName)
      {
         try
         {
            // Reloads keeping the shown moment. If it no longer exists, the history is reloaded
            // once without keeping it, and a second failure is only logged.
            PopulateTimeTracker(true,true,null);
         }
         catch(HistoryOutOfSync)
         {
            try
            {
               PopulateTimeTracker(true,false,null);
            }
            catch(HistoryOutOfSync)
            {
               ReportError(s_resources.GetString("LogIgnoreSecondHistoryOutOfSync"));
            }
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }

         Invalidate();
         m_timeNavigationTrackBar.Invalidate();
      }

      /// <summary>
      /// Reads the drive's points in time into a new list, leaving m_pointsInTime untouched. It
      /// then posts that list and the drive to TimeTravelerInvalidated on the UI thread, which
      /// decides whether anything changed. It holds m_lock, and the finally block releases it on
      /// every path, including the early return.
      /// </summary>
      public void Notify()
      {
         m_timeNavigationTrackBar.Invalidate();

         try
         {
            m_lock.WaitOne();

            if(m_tearDown || Drive == null || Drive.Length == 0)
            {
               return;
            }

            //Only new drives with history receive notifications
            bool getPointsInTimeSucceeded = true;
            ArrayList pointsInTime = null;
            // Only local drives are queried, and nothing is posted when the read fails or Explorer
            // is gone.
            if(TimePath.IsLocalDrive(Drive))
            {
               getPointsInTimeSucceeded = m_timeGateway.GetPointsInTime(Drive, ref pointsInTime, this, false);
               if(getPointsInTimeSucceeded && Explorer != null)
               {
               //Start an asynch method to invalidate the points in time
               TimeTravelerEventArgs eventArgs = new TimeTravelerEventArgs();
               eventArgs.Drive = Drive;
               //It will be picked up by TimeTravelerInvalidated
               InvokeDelegate invokeDelegate = new InvokeDelegate(TimeTravelerInvalidated);
               this.BeginInvoke(invokeDelegate ,new object[] {pointsInTime,eventArgs});
               }
            }
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }
         finally
         {
            m_lock.ReleaseMutex();
         }
      }

         /// <summary>
         /// Lets the gateway and the forms show a message or error in this bar's status icon.
         /// </summary>
         public void Publish(string message, bool error)
         {
         SetText(message,error);
         }

         /// <summary>
         /// Only records the flag and repaints. OnPaint then swaps the now button and the busy
         /// indicator.
         /// </summary>
         public void Busy(bool busy)
         {
         m_busy = busy;
         Invalidate();
      }

      /// <summary>
      /// Keeps one configuration form. It is placed above the bar, centered in the width left after
      /// 27 scaled pixels, with its top kept at least 20 scaled pixels from the screen top. Example
      /// at scale 1: bar at y 900 and form height 300 gives y 595, while a bar at y 100 gives 20.
      /// </summary>
      private void SpawnConfigurationForm()
      {
         if(m_configurationForm == null)
         {
            m_configurationForm = new ConfigurationForm(Drive,this, ref m_traceForm);

            // Position directly above the button
            DpiScale dpiScale = new DpiScale(Graphics.FromHwnd(Handle));
            Point location = PointToScreen(ClientRectangle.Location);
            location.X = location.X + (ClientRectangle.Size.Width-dpiScale.ScaleX(27)-m_configurationForm.Size.Width)/2;
            location.Y = location.Y - (m_configurationForm.Size.Height + dpiScale.ScaleY(5));
            location.Y = location.Y < dpiScale.ScaleY(20) ? dpiScale.ScaleY(20) : location.Y;

            m_configurationForm.StartPosition = FormStartPosition.Manual;
            m_configurationForm.Location = location;

            // Disposal clears m_configurationForm, which allows the next call to build a new form.
            m_configurationForm.Disposed += new EventHandler(ConfigurationFormDisposed);
            m_configurationForm.Visible = true;


            //Make its new size well felt
            m_configurationForm.ResumeLayout(true);
         }

         // Runs for both a new and an existing form, bringing it to the front.
         m_configurationForm.Activate();
      }

   //MessagePublisher is a parameter to avoid having cross referencing based on that the driver was already set
      public void SpawnActivationForm(MessagePublisher publisher)
      {
         try
         {
            // Opens nothing while any activation form instance exists.
            if(ActivationForm.s_nbInstances == 0)
            {
               publisher.Busy(true);

               // Create the form
               if(m_activationState == ZenbeRix.ActivationState.TempTrial)
               {
                  m_activationForm = new ActivationForm(false,null,null,this, ref m_traceForm);
                  publisher.Busy(false);
               }
               else if(m_activationState == ActivationState.TrialSubscribed)
               {
                  // For a subscribed trial, the form is filled with the stored email and product
                  // key. If reading either throws, no new form is created in this branch.
                  string productKey = null;
                  string email = null;

                  bool exceptionFound = false;
                  try
                  {
                     productKey = GetActivationProductKey(publisher);
                     email = GetActivationEmailAddress(publisher);
                  }
                  catch(Exception)
                  {
                     exceptionFound = true;
                  }

                  if(!exceptionFound)
                  {
                     m_activationForm = new ActivationForm(true,email,productKey,this, ref m_traceForm);
                     publisher.Busy(false);
                  }
                  }
                  else
                  {
                  m_activationForm = new ActivationForm(false,null,null,this, ref m_traceForm);
                  publisher.Busy(false);
               }

               if(m_activationForm != null)
               {
                  // Position directly above the button
                  DpiScale dpiScale = new DpiScale(Graphics.FromHwnd(Handle));
                  // Same placement as the configuration form: above the bar, centered, and clamped
                  // 20 scaled pixels below the screen top.
                  Point location = PointToScreen(ClientRectangle.Location);
                  location.X = location.X + (ClientRectangle.Size.Width-dpiScale.ScaleX(27)-m_activationForm.Size.Width)/2;
                  location.Y = location.Y - (m_activationForm.Size.Height + dpiScale.ScaleY(5));
                  location.Y = location.Y < dpiScale.ScaleY(20) ? dpiScale.ScaleY(20) : location.Y;

                  m_activationForm.StartPosition = FormStartPosition.Manual;
                  m_activationForm.Location = location;
                  m_activationForm.Visible = true;

                  //Draw it
                  m_activationForm.ResumeLayout(true);

                  //Make it in front
                  m_activationForm.Activate();
               }
            }
         }
         catch(OutOfMemoryException)
         {
         }
         catch( Exception excep)
         {
            publisher.Publish(s_resources.GetString("OperationCannotComplete"),true);

            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }
      }

      public void CloseProgressForm()
      {
         m_progressForm.Close();
      }

      /// <summary>
      /// Starts the restore asynchronously. A non-null string from AsyncRun is shown in a progress
      /// form 280 scaled pixels wide, which the action can close through CloseProgressForm.
      /// </summary>
      public void RestoreSystem(uint sequenceNumber)
      {
         DpiScale dpiScale = new DpiScale(Graphics.FromHwnd(Handle));
         RestoreSystemAction restoreSystemAction = new RestoreSystemAction(sequenceNumber,CloseProgressForm);
         string error = restoreSystemAction.AsyncRun();
         if(error != null)
         {
            SpawnProgressForm(error,dpiScale.ScaleX(280));
         }
      }

      // Install an old driver; restore from backup
      public void RestoreFileOrFolder(string selection,string time, int pointInTimeIndex)
      {
         if(selection == null || selection.Length == 0)
         {
            return;
         }
         // Incredibly, if the driver is still installed, you can navigate a file system back to before driver uninstall!
         if(m_timeGateway == null)
         {
            // A bar built without the gateway gets one here, on demand.
            m_timeGateway = new TimeGateway();
         }

         // Mount a history path that works on the file system driver
         string mountPoint = null;
         if(!m_timeGateway.MountPointInTime(pointInTimeIndex, Drive, m_pointsInTime, this, ref mountPoint, this, true))
         {
            return;
         }

         // GOt to replace the weird slashes that come from [Desktop] ...uggh
         string sourcePath = TimePath.GetPathFromDisplay(selection);

         // Compose the path into the view from the explorer
         sourcePath = PathFromExplorer(sourcePath);

         // Strip the History component of the path to get the real full path
         string fullPath = TimePath.PathWithoutHistory(sourcePath);

         // This is the path to restore
         sourcePath = TimePath.PathWithHistory(Drive,m_pointsInTime,fullPath,pointInTimeIndex);

         RestoreFileOrFolderAction restoreFileOrFolderAction = new RestoreFileOrFolderAction(sourcePath,fullPath,selection,time,CloseProgressForm);
         string error = restoreFileOrFolderAction.AsyncRun();
         if(error != null)
         {
            DpiScale dpiScale = new DpiScale(Graphics.FromHwnd(Handle));
            SpawnProgressForm(error,dpiScale.ScaleX(420));
         }

      }

      /// <summary>
      /// Centers the form horizontally over the bar and raises it 200 scaled pixels above the bar's
      /// top. Example: a width of 420 on a 600-pixel bar gives an x offset of 90.
      /// </summary>
      private void SpawnProgressForm(string message, int width)
      {
         m_progressForm = new ProgressForm(message, width);

         // Position the form over the time bar
         m_progressForm.StartPosition = FormStartPosition.Manual;
         Point location = PointToScreen(ClientRectangle.Location);
         location.X = location.X + (ClientRectangle.Width-width)/2;

         // DPI aware
         DpiScale dpiScale = new DpiScale(Graphics.FromHwnd(Handle));

         // Put it at the bottom of the Explorer window
            location.Y -= dpiScale.ScaleY(200);

            m_progressForm.Location = location;

            // Visible, ResumeLayout and Activate show the form and bring it to the front.
            if(m_progressForm != null)
            {
            m_progressForm.Visible = true;
            m_progressForm.ResumeLayout(true);
            m_progressForm.Activate();
         }
      }

      private string PathFromExplorer(string selection)
      {
         string currentUrl = TimePath.DemanglePathFromExplorer(Explorer.LocationURL.Replace(@"file:///",""));

         // If it is the selected object, don't change the current url
         if(m_currentUrl != m_selection)
         {
            if(currentUrl[currentUrl.Length-1] != '/' && currentUrl[currentUrl.Length-1] != '\\')
            {
               currentUrl += @"\";
            }

            currentUrl += selection;
         }

         return currentUrl;
      }

      // Compare a file or folder from two points in time in
      public void CompareFileOrFolder(string selection,string time1, string time2, int firstPointInTimeIndex, int secondPointInTimeIndex)
      {
         // Builds the paths the same way as RestoreFileOrFolder but mounts nothing here. The two
         // indexes give two history paths of the same live file for the comparison.
         string sourcePath = TimePath.GetPathFromDisplay(selection);

         // Compose the path into the view from the explorer
         sourcePath = PathFromExplorer(sourcePath);

         // Strip the History component of the path to get the real full path
         string fullPath = TimePath.PathWithoutHistory(sourcePath);

         // This is the path to the first point in time
         sourcePath = TimePath.PathWithHistory(Drive,m_pointsInTime,fullPath,firstPointInTimeIndex);
         string destinationPath = TimePath.PathWithHistory(Drive,m_pointsInTime,fullPath,secondPointInTimeIndex);

         CompareAction.Compare(sourcePath,destinationPath,time1,time2);
      }

      // Show the zoom button once the bar has been zoomed in
      public void ZoomInNotification()
      {
         // Shows the zoom button at the same place the resize handler keeps it.
         m_zoomButton.Visible = true;
         DpiScale dpiScale = new DpiScale(Graphics.FromHwnd(Handle));
         m_zoomButton.Location = new Point(m_timeNavigationTrackBar.ClientRectangle.Width-dpiScale.ScaleX(70), dpiScale.ScaleY(3));
      }

      // Recompute the states, retrying once if the history got out of sync
      private void SetPointsInTimeStateWithCatch(bool retryOnOutOfSync)
      {
         try
         {
            SnapshotInformation[] snapshots;
            SetPointsInTimeState(true,out snapshots,true);
         }
         catch(HistoryOutOfSync)
         {
            if(retryOnOutOfSync)
            {
               SetPointsInTimeStateWithCatch(false);
            }
         }
      }

      // Reset the bar to its full view and hide the zoom button
      public void ZoomOutNotification(bool setStates)
      {
         Trace.TraceInformation("ZoomOutNotification");
         // The view is always reset. States are recomputed only when the zoom button was visible
         // and setStates is true, so an unzoomed bar is not reworked.
         m_timeNavigationTrackBar.ResetView();

         if(m_zoomButton.Visible)
         {
            m_zoomButton.Visible = false;
            if(setStates)
            {
               SetPointsInTimeStateWithCatch(true);
            }
         }
      }

      /// <summary>
      /// Public entry for reloading history while keeping the shown moment. Errors are logged and
      /// not rethrown.
      /// </summary>
      public void PopulateTimeTracker()
      {
         try
         {
            PopulateTimeTracker(true,true,null);
         }
         catch(OutOfMemoryException)
         {
         }
         catch(Exception excep)
         {
            ReportError(string.Format(s_resources.GetString("LogException"),excep.ToString()));
         }
      }

      /// <summary>
      /// Docks the track bar to fill the panel and the 40-pixel button panel to its right. The
      /// status icon and zoom button are placed inside the track bar. The configuration button
      /// starts disabled until ProcessActivationState enables it. Load is wired to
      /// TimeTravelerLoad, where the Explorer handlers are attached.
      /// </summary>
      private void InitializeComponent()
      {
         this.m_timePanel = new System.Windows.Forms.Panel();
         this.m_status = new TransparentLabel();
         this.m_helpLink = new TransparentLinkLabel();
         this.m_timeNavigationTrackBar = new TimeTravelerBar(this, ref m_traceForm);
         Control neighbor = m_timeNavigationTrackBar;
         this.m_nowButton = new TransparentLinkLabel();
         this.m_busyIndicator = new TransparentLinkLabel();
         this.m_buttonPanel = new ButtonPanel(ref neighbor);
         this.m_zoomButton =  new ZoomButton(m_timeNavigationTrackBar);

         this.m_configButton = new TransparentLabel();

         m_timeNavigationTrackBar.AddSlave(m_buttonPanel);

         Control nowButtonSlave =  m_nowButton;
         m_buttonPanel.AddSlave(ref nowButtonSlave);

         this.m_timePanel.SuspendLayout();
         ((System.ComponentModel.ISupportInitialize)(this.m_timeNavigationTrackBar)).BeginInit();
         this.SuspendLayout();

         // m_timePanel
         this.m_timePanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
         this.m_timePanel.BackColor = Color.FromArgb(211,218,237);
         this.m_timePanel.BorderStyle = System.Windows.Forms.BorderStyle.None;
         this.m_timePanel.Controls.Add(this.m_buttonPanel);
         this.m_timePanel.Controls.Add(this.m_timeNavigationTrackBar);
         this.m_timeNavigationTrackBar.Controls.Add(this.m_status);
         this.m_timeNavigationTrackBar.Controls.Add(this.m_zoomButton);
         this.m_timePanel.Dock = System.Windows.Forms.DockStyle.Fill;
         this.m_timePanel.Location = new System.Drawing.Point(0, 0);
         this.m_timePanel.Margin = new System.Windows.Forms.Padding(2);
         this.m_timePanel.Name = "m_timePanel";
         this.m_timePanel.Size = new System.Drawing.Size(300, 62);
         this.m_timePanel.TabIndex = 4;

         //Button Panel

         m_buttonPanel.Controls.Add(this.m_helpLink);
         m_buttonPanel.Controls.Add(this.m_nowButton);
         m_buttonPanel.Controls.Add(this.m_busyIndicator);
         m_buttonPanel.Controls.Add(this.m_configButton);
         m_buttonPanel.Size = new Size(40,62);
         m_buttonPanel.Dock = DockStyle.Right;
         m_buttonPanel.BackColor = Color.FromArgb(242,242,242);

         // m_nowButton
         this.m_nowButton.Size = new System.Drawing.Size(16,16);
         this.m_nowButton.Location = new System.Drawing.Point(6,20);
         this.m_nowButton.Image = (Image)s_resources.GetObject("go-last");

         // m_busyIndicator
         this.m_busyIndicator.Size = new System.Drawing.Size(18,18);
         this.m_busyIndicator.Location = new System.Drawing.Point(11,20);
         this.m_busyIndicator.Margin = new System.Windows.Forms.Padding(15,20,15,20);
         this.m_busyIndicator.Image = (Image)s_resources.GetObject("BusyIndicator");
         this.m_busyIndicator.Visible = false;

         //Zoom Button
         this.m_zoomButton.Size = new System.Drawing.Size(13,13);
         this.m_zoomButton.Visible = false;
         this.m_zoomButton.Padding = new System.Windows.Forms.Padding(0);
         this.m_zoomButton.Location = new System.Drawing.Point(this.m_timeNavigationTrackBar.Width-20,3);

         // m_status
         this.m_status.BorderStyle = System.Windows.Forms.BorderStyle.None;
         this.m_status.ImageAlign = System.Drawing.ContentAlignment.MiddleCenter;
         this.m_status.Location = new System.Drawing.Point(2, 2);
         this.m_status.Name = "m_status";
         this.m_status.Size = new System.Drawing.Size(16, 16);
         this.m_status.TabIndex = 4;

         // m_helpLink
         this.m_helpLink.Size = new System.Drawing.Size(18,18);
         this.m_helpLink.Location = new System.Drawing.Point(18,3);
         this.m_helpLink.Image = (Image)s_resources.GetObject("Help_16x16");
         this.m_helpLink.Name = "m_helpLink";

         this.m_helpToolTip = new ToolTip();

         this.m_helpToolTip.SetToolTip(this.m_helpLink,s_resources.GetString("HelpTooltip"));

         // m_configButton
         this.m_configButton.Size = new System.Drawing.Size(17,17);
         this.m_configButton.Location = new System.Drawing.Point(15,41);
         this.m_configButton.Image = (Image)s_resources.GetObject("Config1");
         this.m_configButton.Name = "m_configButton";

         this.m_configToolTip = new ToolTip();

         this.m_configToolTip.SetToolTip(this.m_configButton,s_resources.GetString("Configuration"));

         this.m_configButton.Enabled = false;

         // m_timeNavigationTrackBar
         this.m_timeNavigationTrackBar.Dock = System.Windows.Forms.DockStyle.Fill;
         this.m_timeNavigationTrackBar.Location = new System.Drawing.Point(0, 0);
         this.m_timeNavigationTrackBar.Margin = new System.Windows.Forms.Padding(0, 0, 0, 0);
         this.m_timeNavigationTrackBar.Name = "m_timeNavigationTrackBar";
         this.m_timeNavigationTrackBar.RightToLeft = System.Windows.Forms.RightToLeft.No;
         this.m_timeNavigationTrackBar.Size = new System.Drawing.Size(300,62);
         this.m_timeNavigationTrackBar.TabIndex = 3;
         this.m_timeNavigationTrackBar.TimeValue = 0;

         // Bar
         this.AccessibleDescription = s_resources.GetString("ProductName");
         this.AccessibleName = s_resources.GetString("ProductName");
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.AutoSize = true;
         this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
         this.BackColor = System.Drawing.SystemColors.InactiveBorder;
         this.Controls.Add(this.m_timePanel);
         this.MinimumSize = new System.Drawing.Size(300, 62);
         this.Name = s_resources.GetString("ProductName");
         this.Size = new System.Drawing.Size(300, 62);
         this.Load += new EventHandler(this.TimeTravelerLoad);
         this.m_timePanel.ResumeLayout(false);
         this.m_timePanel.PerformLayout();
         ((System.ComponentModel.ISupportInitialize)(this.m_timeNavigationTrackBar)).EndInit();
         this.ResumeLayout(false);
      }
   }
}
