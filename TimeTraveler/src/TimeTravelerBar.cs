/*
 * Draws and drives the time line at the top of the time traveler: a TrackBar subclass that paints
 * each point in time as a colored marker, file version times as small bars, a tick scale and a
 * thumb on the selected point, and turns mouse, keyboard and context menu input into index
 * changes, zooms, restores and comparisons. SetPointsInTime stores the times, their states and
 * snapshot details; OnPaint then sets the scale in ComputeTimeScalePoints, places the markers with
 * ComputePointsInTimeLocations and caches their positions in m_points, which later hit tests,
 * drags and zooms read. m_value is the selected index, and m_view is an optional [first, last]
 * index range made by dragging a selection; IsViewValid drops an invalid range and tells the owner
 * to zoom out, and index changes end in OnValueChanged and a repaint. Most members lock on the
 * instance, and each handler catches its own exceptions. Defining TRACE keeps the Trace calls in
 * this file compiled in.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.IO;

namespace TimeTraveler
{
   /// <summary>
   /// Time bar that is at the top of the time traveler.
   /// It is the central widget of the UI.
   /// It implements the time view (zoom in, zoom out, onbuttonup.
   /// It maintains the points in time and file version times. 
   /// </summary>
   public partial class TimeTravelerBar : TrackBar, ForwardIterator, ITime
   {
      /// <summary>
      /// Builds the bar with a single now point, a hidden activation link, an empty context menu
      /// and the mouse and menu handlers; nothing is drawn or hit-tested until the first paint
      /// fills m_points.
      /// </summary>
      public TimeTravelerBar(ITimeTraveler timeTraveler, ref TraceForm traceForm)
      {
         // The trace form is kept so the activation form opened from the link label can receive it
         // by reference.
         m_traceForm = traceForm;

         // Set styles for transparency
         SetStyle(ControlStyles.UserPaint, true); 
         // UserPaint with AllPaintingInWmPaint hands all drawing to OnPaint and OnPaintBackground
         // instead of the native track bar, and SupportsTransparentBackColor must be set before
         // BackColor can be Color.Transparent, which WinForms otherwise rejects.
         SetStyle(ControlStyles.AllPaintingInWmPaint, true);
         SetStyle(ControlStyles.SupportsTransparentBackColor, true); 
         BackColor = Color.Transparent;
         TabStop = true;

         // Initialize data members
         m_timeTraveler = timeTraveler;
         // (-1, -1) marks that no left-button press has been recorded yet.
         m_mouseLocation.X     = -1;
         m_mouseLocation.Y     = -1;
         m_realTimeMouseLocation = new Point(-1, -1);
         // The bar starts with one point, DateTime.MaxValue, which stands for now; the state array
         // gets the same length because the PointsInTimeState setter accepts only arrays as long
         // as m_pointsInTime.
         m_pointsInTime        = new DateTime[1];
         m_pointsInTime[0]     = DateTime.MaxValue;
         m_pointsInTimeState   = new PointInTimeState[1];
         m_pointsInTimeState[0] = PointInTimeState.LightBlue;

         // Activation label
         m_activationLabel = new LinkLabel();
         // Setting Parent makes the link label the bar's first child control (index 0); OnPaint
         // hides it in the activated states and centers and shows it otherwise.
         m_activationLabel.Parent = this;
         m_activationLabel.Font = l_titleFont;
         m_activationLabel.ForeColor = Color.Red;
         m_activationLabel.ActiveLinkColor = Color.Red;
         m_activationLabel.LinkColor = l_darkBlue;
         m_activationLabel.BackColor = Color.Transparent;	
         m_activationLabel.AutoSize = true;
         m_activationLabel.Anchor = AnchorStyles.Top;
         m_activationLabel.Click += new EventHandler(ActivationLabelClick);

         // The mutex is taken only around the swap of the state array in the PointsInTimeState
         // setter.
         m_pointsInTimeStateMutex = new Mutex();

         // Install context menu
         m_contextMenu = new ContextMenuStrip();
         // The strip starts empty: ContextMenuOpening adds items for the marker under the pointer,
         // ContextMenuClosing removes them all, and ContextMenuItemClicked dispatches on the
         // clicked item's text.
         ContextMenuStrip = m_contextMenu;

         // Register event handlers
         MouseDown     += new MouseEventHandler(TimeTravelerBarMouseDown);
         MouseUp       += new MouseEventHandler(TimeTravelerBarMouseUp);
         MouseMove     += new MouseEventHandler(TimeTravelerBarMouseMove);
         MouseLeave    += new EventHandler     (TimeTravelerBarMouseLeave);
         Click         += new EventHandler     (TimeTravelerBarClick);
         m_contextMenu.Opening  += new System.ComponentModel.CancelEventHandler (ContextMenuOpening);
         m_contextMenu.Closing  += new ToolStripDropDownClosingEventHandler     (ContextMenuClosing);
         m_contextMenu.ItemClicked += new ToolStripItemClickedEventHandler(ContextMenuItemClicked);
      }

      /// <summary>
      /// The lock guards only the swap of the array reference; the getter hands back the stored
      /// array itself, and OnPaint places these times with the same scale as the points in time.
      /// </summary>
      public DateTime[] FileVersionTimes
      { 
         get
         {
            DateTime[] times;
            lock(this)
               {
                  times = m_fileVersionTimes;
               }
            return times;
         }
         set
         {
            lock(this)
               {
                  m_fileVersionTimes = value;
               }
         }
      }

      /// <summary>
      /// Drawn left of the date in OnPaint and passed to the restore and compare calls; when it is
      /// null or empty ContextMenuOpening offers only the system restore item.
      /// </summary>
      public string TitleText
      {
         get
         {
            return m_titleText;
         }
         set
         {
            m_titleText = value;
         }
      }

      /// <summary>
      /// Index into m_pointsInTime of the selected point; the last index is now.
      /// </summary>
      public int TimeValue
      {
         get
         {
             return m_value;
         }
         // Storing first lets SetValueInView pull the index into the zoomed view; if the point is
         // still not visible, the setter searches upward from the requested index, then downward.
         // Example: states [DarkGreen, SelectionDoesNotExist, SelectionDoesNotExist, LightBlue]
         // and value 1 give 3; with the last entry hidden too, the downward search from 1 gives 0.
         set
         {
             m_value = value;
             SetValueInView();

             // IsVisible is false for an index out of range, outside the view, or whose state is
             // SelectionDoesNotExist; the two searches below test only the state, not the view.
             if (!IsVisible(m_value))
             {
                //
                // Set m_value to the next visible point in time
                for (int index = value+1; index < m_pointsInTime.Length; index++)
                {
                   if (m_pointsInTimeState[index] !=
                      PointInTimeState.SelectionDoesNotExist)
                   {
                      m_value = index;
                      Invalidate();
                      return;
                   }
                }

                // The downward search starts at the requested index itself, then moves toward 0.
                for (int index = value; index >= 0; index--)
                {
                   if (m_pointsInTimeState[index] !=
                      PointInTimeState.SelectionDoesNotExist)
                   {
                      m_value = index;
                      Invalidate();
                      return;
                   }
                }

                // Set the value at the *real* last point in time
                m_value = m_pointsInTime.Length - 1;
             }
         }
      }

      /// <summary>
      /// Read by OnPaint and DrawThumb: the title and date show for ActivatedForever, Activation
      /// and Archive, the colored thumb only for the first two; other states show the activation
      /// link.
      /// </summary>
      public ZenbeRix.ActivationState ActivationState
      {
         get => m_state;
         set => m_state = value;
      }

      public PointInTimeState[] PointsInTimeState
      {
         get 
         {
            return m_pointsInTimeState;
         }
         set 
         {
            // An array whose length differs from m_pointsInTime is ignored without error, so
            // PointsInTime must be set first, as SetPointsInTime does. The copy keeps later edits
            // of the caller's array out of the bar.
            lock (this)
            {
               // Make sure the lengths agree
               if (value.Length == m_pointsInTime.Length)
               {
                  m_pointsInTimeStateMutex.WaitOne();
                  m_pointsInTimeState = (PointInTimeState[])value.Clone();
                  m_pointsInTimeStateMutex.ReleaseMutex();
               }
            }
         }
      }

      /// <summary>
      /// Only SetPointsInTime assigns this, before the states, since the state setter checks its
      /// length against this array.
      /// </summary>
      private DateTime[] PointsInTime
      {
         get 
         {
            return m_pointsInTime; 
         }
         set
         { 
            lock (this)
            {
               // Null is refused with an exception; an empty array becomes the single now point.
               if (value == null)
               {
                  throw new Exception("PointsInTime cannot be null");
               }

               //
               // Add MaxValue as the last point in time, if necessary
               if (value.Length == 0 || value[value.Length-1] != DateTime.MaxValue)
               {
                  // Example: [t1, t2] becomes [t1, t2, MaxValue]; an input already ending in
                  // MaxValue is stored as given, without a copy. States passed with an input
                  // lacking MaxValue must therefore be one entry longer than that input.
                  m_pointsInTime = new DateTime[value.Length+1];

                  int index;
                  for (index = 0;
                     index < value.Length;
                     index++)
                  {
                     m_pointsInTime[index] = value[index];
                  }
                  m_pointsInTime[index] = DateTime.MaxValue;
               }
               else
               {
                   m_pointsInTime = value;
               }

               // Clamping keeps m_value a valid index when the new array is shorter, and the
               // hovered value shown in the title during a drag restarts from it.
               if (m_value > (m_pointsInTime.Length - 1))
               {
                   m_value = (m_pointsInTime.Length - 1);
               }
               m_lastHoveredValue = m_value;

            } // Lock
         }
      }

      /// <summary>
      /// Callers get a copy of the [first, last] index pair, or null when the whole range is shown,
      /// so they cannot change the zoom through it.
      /// </summary>
      public int[] View
      {
         get 
         { 
            int[] view;
            lock (this)
            {
               view = (m_view == null) ? null : (int[])m_view.Clone(); 
            }
            return view;
         }
      }
      /// <summary>
      /// Dropping the snapshots makes the next SetPointsInTime without snapshots skip realignment
      /// and makes ContextMenuItemClicked ask the owner to populate again; the zoom is cleared as
      /// well.
      /// </summary>
      public void DriveChange()
      {
         m_snapshots = null;
         ResetView();
      }
      /// <summary>
      /// A null view means the whole range, with the last point pinned to the right end of the
      /// line.
      /// </summary>
      public void ResetView()
      {
         m_view = null;
      }

      /// <summary>
      /// -1 clears the selection; any other index is painted orange and offered for comparison in
      /// the context menu.
      /// </summary>
      public void SetPiTSelection(int pitSelection)
      {
         m_pitSelection = pitSelection;
      }

      public void Increment()
      {
         // Moves to the next index and wraps from the last one, now, back to 0: with four points,
         // 3 becomes 0. The notification is posted with BeginInvoke so it runs on the control's
         // thread after the current message, which needs a created handle.
         TimeValue = TimeValue == (m_pointsInTime.Length - 1) ? 0 : ++TimeValue;
         BeginInvoke(new InvokeDelegate(ValueChanged));
      }

      public void AddSlave(Control slave)
      {
         // Slaves are invalidated at the end of every full OnPaint so they redraw together with
         // the bar.
         m_slaveControls.Add(slave);
      }

      public void SetPointsInTime(
         DateTime[] pointsInTime, 
         PointInTimeState[] states,
         SnapshotInformation[] snapshots)
      {
         // Keeps the current index, which TimeValue then pulls to a visible point.
         SetPointsInTime(pointsInTime, states, snapshots, m_value);
      }

      public void SetPointsInTime(
         DateTime[] pointsInTime, 
         PointInTimeState[] states,
         SnapshotInformation[] snapshots,
         int value)
      {
         // RecomputeView must run while m_pointsInTime still holds the old times: it reads the old
         // view's first and last times there and looks them up in the new array.
         lock (this)
         {
            if (m_view != null)
            {
               RecomputeView(pointsInTime);
            }

            PointsInTime = pointsInTime;
            // States follow the times so their length check compares against the new array.
            PointsInTimeState = states;

            // int.MinValue means leave the index as the setters left it.
            if (value != int.MinValue)
            {
               TimeValue = value;
            }

            // When no snapshots are passed but old ones exist, the old entries are realigned to
            // the new times instead of dropped; in every other case the argument is simply stored.
            if (snapshots == null &&
               m_snapshots != null)
            {
               int lastPiTIndex = pointsInTime.Length - 1;

               // Realignment is skipped when the count and both end times still match. The new
               // array is sized to the input, which is one shorter than m_pointsInTime when the
               // setter appended MaxValue; the tooltip checks the index against the snapshot
               // count.
               if (pointsInTime.Length != m_snapshots.Length ||
                  pointsInTime[0] != m_snapshots[0].m_time ||
                  pointsInTime[lastPiTIndex] != m_snapshots[lastPiTIndex].m_time)
               {
                  // Logic to correctly match the snapshots to a new array
                  // of points in time
                  SnapshotInformation[] newSnapshots =
                     new SnapshotInformation[pointsInTime.Length];

                  // svIndex never moves back, so both arrays must list times in the same order.
                  // Example: old snapshots at A, B, C and new times A, C, D give A, C and a
                  // placeholder; once a time is missing, svIndex reaches the end and every later
                  // entry becomes a placeholder.
                  for (int svIndex = 0, piIndex = 0;
                     piIndex < pointsInTime.Length;
                     piIndex++)
                  {
                     while (svIndex < m_snapshots.Length &&
                        pointsInTime[piIndex] != m_snapshots[svIndex].m_time)
                     {
                        svIndex++;
                     }

                     if (svIndex < m_snapshots.Length &&
                        pointsInTime[piIndex] == m_snapshots[svIndex].m_time)
                     {
                        newSnapshots[piIndex] = m_snapshots[svIndex];
                     }
                     else
                     {
                        // A placeholder's MinValue time makes the tooltip show the unknown type
                        // instead of a trigger and rule.
                        newSnapshots[piIndex] = new SnapshotInformation();
                        newSnapshots[piIndex].m_time = DateTime.MinValue;
                     }
                  }
                  m_snapshots = newSnapshots;
               }
            }
            else
            {
               m_snapshots = snapshots;
            }
         }
      }

      /// <summary>
      /// Starts a zoom selection when the left button goes down off the thumb. The thumb test uses
      /// the bounding box of the thumb at the selected marker, taken from m_points as cached by the
      /// last OnPaint.
      /// </summary>
      private void TimeTravelerBarMouseDown(object sender, MouseEventArgs args)
      {
         Trace.TraceInformation("Mouse down");
         try
         {
            Point[] points;
            GetThumbPolygon (m_points[m_value],
               m_points[m_value],
               out points);

            bool bOnThumb = IsPointInPolygon(args.Location, points);

            if (!bOnThumb)
            {
               // New selection
               if (args.Button == MouseButtons.Left)
               {
                  // m_selectionStart is the fixed end of the drag; the rectangle starts with zero
                  // width, and a release without movement leaves it at zero so no zoom happens.
                  // Example without scaling: a press at x 120 gives {120, 2, 0, 58}.
                  m_selectionStart = args.Location.X;
                  m_selection = new Rectangle(args.Location.X,
                     DpiScaleY(2),
                     0,
                     DpiScaleY(58));
                  Trace.TraceInformation(
                     "New selection is " + m_selection.ToString());
               }
            }
            else
            {
               Trace.TraceInformation(
                  "The mouse is on the time cursor");
               Trace.TraceInformation(
                  "Selection is " + m_selection.ToString());
            }
         }
         catch (OutOfMemoryException)
         {
         }
         catch (Exception e)
         {
            // Out-of-memory errors are swallowed silently; any other exception is written to the
            // trace and the event log and the handler returns, as in each handler and override
            // below.
            ReportError(String.Format(s_resources.GetString("LogException"), e.ToString()));
         }
      }

      private void TimeTravelerBarMouseUp(object sender, MouseEventArgs args)
      {
         Trace.TraceInformation("Mouse up");
         Trace.TraceInformation(
            "Selection is " + m_selection.ToString());            
         try
         {
            // A press on the thumb creates no selection, so its release ends here and the thumb
            // drag is finished by the OnMouseUp override afterwards.
            if (m_selection == s_nullRectangle)
            {
               Trace.TraceInformation(
                  "There are no selection");
               return;
            }

            // Set m_view to m_selection
            if (m_selection.Width != 0)
            {
               // RectangleToView turns the pixel span into an index pair and drops it when it
               // covers fewer than two markers; the owner hears of the zoom only when a valid view
               // remains.
               RectangleToView();
               Invalidate();
               
               // Activate zoom in
               if (IsViewValid())
               {
                  m_timeTraveler.ZoomInNotification();
               }
            }

            // Reset m_selection
            m_selection = s_nullRectangle;

            // Debugging
            if (m_view != null)
            {
               Trace.TraceInformation(
                  "Mouse up: view is [" +
                  m_view[0] + ", " +
                  m_view[1] + "]");            
            }
         }
         catch (OutOfMemoryException)
         {
         }
         catch (Exception e)
         {
            ReportError(String.Format(s_resources.GetString("LogException"), e.ToString()));
         }
      }
      
      /// <summary>
      /// Tracks which marker is under the pointer for highlighting and the tooltip, and stretches
      /// the zoom selection during a left drag; it does nothing until a paint has filled m_points.
      /// </summary>
      private void TimeTravelerBarMouseMove(object sender, MouseEventArgs arguments)
      {
         try
         {
            // Debugging
            if (m_view != null)
            {
               Trace.TraceInformation(
                  "Mouse move: view is [" +
                  m_view[0] + ", " +
                  m_view[1] + "]");            
            }

            if (m_points == null)
            {
               return;
            }

            //
            // Check wether the mouse is on one of the mark points.
            int oldTimeMarkerWithFocus = m_timeMarkerWithFocus;

            // The first marker whose hit strip contains the pointer wins; -1 means none.
            m_timeMarkerWithFocus = -1;
            for (int indexPiT = 0; indexPiT < m_points.Length; indexPiT++)
            {
               if (IsMouseOnTimeMarker(arguments.Location, m_points[indexPiT]))
               {
                  m_timeMarkerWithFocus = indexPiT;
                  break;
               }
            }

            //
            // If m_timeMarkerWithFocus has changed, change the tooltip
            //
            if (oldTimeMarkerWithFocus != m_timeMarkerWithFocus)
            {
               // The tooltip is rebuilt only when the focused marker changes, and only for a shown
               // point with a snapshot entry; moving off every marker leaves the tooltip text
               // unchanged here.
               Invalidate();

               Trace.TraceInformation(
                  "Time marker with focus is " +
                  m_timeMarkerWithFocus);

               //
               // Set new tooltip
               if (m_timeMarkerWithFocus != -1 &&
                   m_pointsInTimeState[m_timeMarkerWithFocus] != 
                   PointInTimeState.SelectionDoesNotExist &&
                   m_snapshots != null && 
                   m_timeMarkerWithFocus < m_snapshots.Length)
               {
                  string text;
                  
                  // Tooltip time
                  // ------------
                  string timeInfo = String.Format(
                     s_resources.GetString("TimeTip"),
                     FormatDateTime(m_pointsInTime[m_timeMarkerWithFocus]));
                  timeInfo += "\n";

                  // Tooltip type
                  // ------------
                  string type = string.Empty;
                  // A snapshot with a MinValue time is a realignment placeholder and is shown as
                  // unknown.
                  if (m_snapshots[m_timeMarkerWithFocus].m_time != 
                      DateTime.MinValue)
                  {
                     type += SnapshotInformation.TriggerToString(
                        m_snapshots[m_timeMarkerWithFocus].m_triggerType);

                     // The empty string cannot be
                     // returned as a DateTime value
                     // so it can only be in m_rule
                     if (m_snapshots[m_timeMarkerWithFocus].m_rule != null &&
                        m_snapshots[m_timeMarkerWithFocus].m_rule.Length != 0)
                     {
                        string rule = m_snapshots[m_timeMarkerWithFocus].m_rule;
                        // The rule is cut at its first '~': a rule "abc~x" shows as "abc".
                        if (rule.Contains("~"))
                        {
                           int extIndex = rule.IndexOf('~');
                           rule = rule.Substring(0, extIndex);
                        }
                        type += "\n";
                        type += String.Format(
                           s_resources.GetString("RuleTip"),
                           rule);
                     }
                  }
                  else
                  {
                     type += s_resources.GetString("Unknown");
                  }

                  // The type text, one or two lines, is wrapped in the type template, and the
                  // click hint follows after a blank line.
                  type = String.Format(s_resources.GetString("TypeTip"), type);

                  // Tooltip text
                  // ------------
                  text = timeInfo;
                  text += type;
                  text += "\n\n";
                  text += s_resources.GetString("ClickTip");
                  
                  Trace.TraceInformation(
                     "Setting time tooltip " + text);
                  m_timeTraveler.SetTooltipText(text);
               }
            }

            //
            // Update the m_selection rectangle
            if (m_selection != s_nullRectangle &&
               arguments.Button == MouseButtons.Left)
            {
               //
               // From left to right
               if (arguments.Location.X >= m_selectionStart)
               {
                  // Example: start 100 and pointer 150 give X 100, width 50; pointer 60 gives X
                  // 60, width 40, so the width stays non-negative in both directions.
                  m_selection.X = m_selectionStart;
                  m_selection.Width = arguments.X - m_selectionStart;
               }
               //
               // From right to left
               else
               {
                  m_selection.Width = m_selectionStart - arguments.X;
                  m_selection.X = arguments.X;
               }

               Trace.TraceInformation("Selection is " + m_selection.ToString());
               Invalidate();
            }
         }
         catch (OutOfMemoryException)
         {
         }
         catch (Exception e)
         {
            ReportError(String.Format(s_resources.GetString("LogException"), e.ToString()));
         }
      }

      private void TimeTravelerBarMouseLeave(object sender, EventArgs arguments)
      {
         Trace.TraceInformation("Mouse Leave");
         try
         {
            // Clearing the focus removes the highlight on the next paint; the tooltip text is not
            // touched.
            m_timeMarkerWithFocus = -1;
            Invalidate();
         }
         catch (OutOfMemoryException)
         {
         }
         catch (Exception e)
         {
            ReportError(String.Format(s_resources.GetString("LogException"), e.ToString()));
         }
      }

      private void TimeTravelerBarClick(object sender, EventArgs arguments)
      {
         Trace.TraceInformation("Click");
         try
         {
            // For a mouse click the event arguments are MouseEventArgs; the cast gives the button
            // and location.
            MouseEventArgs e = arguments as MouseEventArgs;
            Point[] thumbPolygon;
            GetThumbPolygon(
               m_points[m_value], 
               m_points[m_value],
               out thumbPolygon);

            //
            // Left button
            if (e.Button == MouseButtons.Left)
            {
               //
               // Ignore clicks on the thumb
               if (!IsPointInPolygon(e.Location, thumbPolygon))
               {
                  // A left click on a marker selects the first one hit; TimeValue may move the
                  // choice to a visible point before listeners are told.
                  for (int i = 0; i < m_points.Length; i++)
                  {
                     if (IsMouseOnTimeMarker(e.Location, m_points[i])) 
                     { 
                        TimeValue = i;
                        OnValueChanged(EventArgs.Empty);  // Notify
                        Invalidate();
                        break;
                     }
                  }
               }
            }
            //
            // Right button
            else if (e.Button == MouseButtons.Right)
            {
               // Items come from ContextMenuOpening, which finds the marker through the last
               // position recorded by OnMouseMove.
               m_contextMenu.Show(this, e.Location);
            }
         }
         catch (OutOfMemoryException)
         {
         }
         catch (Exception e)
         {
            ReportError(String.Format(s_resources.GetString("LogException"), e.ToString()));
         }
      }

      private void ActivationLabelClick(object sender, EventArgs arguments)
      {
         try
         {
            // The static instance count keeps a second activation form from opening while one
            // exists.
            if (ActivationForm.s_nbInstances == 0)
            {
               ActivationForm activationForm = new ActivationForm(
                  false,
                  null, null,
                  m_timeTraveler, ref m_traceForm);
               activationForm.Visible = true;
               activationForm.ResumeLayout(true);
               activationForm.Activate();
            }
         }
         catch (OutOfMemoryException)
         {
         }
         catch (Exception e)
         {
            ReportError(String.Format(s_resources.GetString("LogException"), e.ToString()));
         }
      }

      private void ContextMenuOpening(object sender, System.ComponentModel.CancelEventArgs arguments)
      {
        try
        {
            // The opening event has no position, so the last pointer position from OnMouseMove is
            // used. m_tickIndex keeps the first marker hit for ContextMenuItemClicked; when no
            // marker is hit it keeps its earlier value and no item is added.
            Trace.TraceInformation("ContextMenuOpening: mouse location is " + m_realTimeMouseLocation.ToString());

            for (int index = 0; index < m_points.Length; index ++ )
            {
               if (IsMouseOnTimeMarker(m_realTimeMouseLocation, m_points[index]))
               {
                  m_tickIndex = index;

                  // Return now if the menu item is for 'now'
                  if (m_tickIndex == m_points.Length - 1)
                  {
                     // The last marker is now, which gets no items.
                     return;
                  }

                  //
                  // Special song and dance for system volume roll back
                  if (m_pointsInTimeState[index] == PointInTimeState.DarkGreen ||
                      m_pointsInTimeState[index] == PointInTimeState.RestorePoint)
                  {
                     // RestorePoint shares its value with LightGreen, so both get the system
                     // restore item; it is added before the title check so it shows even without a
                     // title.
                     string menuItem = String.Format(
                        s_resources.GetString("RestoreSystem"),
                        FormatDateTime(m_pointsInTime[m_tickIndex]));
                     // Each item's Name is its text, so ContainsKey stops a second opening before
                     // the menu is cleared from adding the same item twice.
                     if (!m_contextMenu.Items.ContainsKey(menuItem))
                     {
                        Trace.TraceInformation("Adding restore system to menu");
                        ToolStripMenuItem item = new ToolStripMenuItem(menuItem);
                        item.Name = item.Text;
                        m_contextMenu.Items.Add(item);
                     }
                  }

                  // Without a title only the system restore item is offered.
                  if (String.IsNullOrEmpty(TitleText))
                  {
                     break;
                  }

                  // Restore menu item
                  if (!TimePath.IsSystemDrive(TitleText))
                  {
                     // A file or folder restore item is offered only when the title is not the
                     // system drive.
                     string menuItem = String.Format(
                        s_resources.GetString("Restore"),
                        TitleText,
                        FormatDateTime(m_pointsInTime[m_tickIndex]));

                     if (!m_contextMenu.Items.ContainsKey(menuItem))
                     {
                        ToolStripMenuItem item = new ToolStripMenuItem(menuItem);
                        item.Name = item.Text;
                        m_contextMenu.Items.Add(item);
                     }
                  }

                  // Compare menu item
                  string menu = String.Format(
                     s_resources.GetString("Compare"),
                     TitleText );
                     
                  if (!m_contextMenu.Items.ContainsKey(menu))
                  {
                     ToolStripMenuItem item = new ToolStripMenuItem(menu);
                     item.Name = item.Text;
                     m_contextMenu.Items.Add(item);
                  }

               // m_pitSelection menu item
               menu = s_resources.GetString("SelectPiT");

               // The select item is offered for every marker other than now, even one already
               // selected.
               if (!m_contextMenu.Items.ContainsKey(menu))
               {
                  ToolStripMenuItem item = new ToolStripMenuItem(menu);
                  item.Name = item.Text;
                  m_contextMenu.Items.Add(item);
               }

               // compare with other PiT menu item                        
               if (m_pitSelection != -1 && m_pitSelection != m_tickIndex)
               {
                  // A compare-with item appears once another marker is selected; it names the
                  // selected marker's time.
                  menu = String.Format(
                     s_resources.GetString("CompareWithPiT"),
                     TitleText,
                     FormatDateTime(m_pointsInTime[m_pitSelection])
                     );

                  if (!m_contextMenu.Items.ContainsKey(menu))
                  {
                     ToolStripMenuItem item = new ToolStripMenuItem(menu);
                     item.Name = item.Text;
                     m_contextMenu.Items.Add(item);
                  }
               }                        
                        
                  // The unselect item is offered only on the marker that is currently selected;
                  // every path leaves the loop after the first marker hit.
                  if (m_pitSelection != m_tickIndex)
                  {
                     break;
                  }    

                  // unselect pit                        
                        menu = s_resources.GetString("UnselectPiT");

                        if (!m_contextMenu.Items.ContainsKey(menu))
                        {
                        ToolStripMenuItem item = new ToolStripMenuItem(menu);
                        item.Name = item.Text;
                        m_contextMenu.Items.Add(item);
                        }
                     

                     break;
               }
            }
         }
         catch (OutOfMemoryException)
         {
         }
         catch (Exception e)
         {
            ReportError(String.Format(s_resources.GetString("LogException"), e.ToString()));
         }
      }

      private void ContextMenuClosing(object sender, ToolStripDropDownClosingEventArgs arguments)
      {
         try
         {
            Trace.TraceInformation("ContextMenuClosing");
            // Removing every item on close makes the next opening rebuild the menu for whichever
            // marker is then under the pointer.
            m_contextMenu.Items.Clear();
         }
         catch (OutOfMemoryException)
         {
         }
         catch (Exception e)
         {
            ReportError(String.Format(s_resources.GetString("LogException"), e.ToString()));
         }
      }

      private void ContextMenuItemClicked(object sender, ToolStripItemClickedEventArgs arguments)
      {
         m_contextMenu.Visible = false;

         try
         {
            // Without snapshots the owner is asked to populate the tracker; if there still are
            // none the action is abandoned with an error trace.
            if (m_snapshots == null)
            {
               m_timeTraveler.PopulateTimeTracker();
            }

            if (m_snapshots == null)
            {
               Trace.TraceError(s_resources.GetString("NoPitAvailable"));
               return;
            }

            // The action is chosen by which resource substring the item text contains; the checks
            // run in order and the first match wins, so the compare-with test, which also needs
            // the plain compare substring, comes before the plain compare.
            string text = arguments.ClickedItem.Text;
            if (text.Contains(s_resources.GetString("RestoreSystemSubstring")))
            {
               // m_snapshots can be shorter than the points in time, hence the bound check; the
               // owner gets the snapshot's sequence number.
               if (m_tickIndex >= 0 && m_tickIndex < m_snapshots.Length)
               {
                  m_timeTraveler.RestoreSystem(m_snapshots[m_tickIndex].m_sequenceNumber);
               }
            }
            else if (text.Contains(s_resources.GetString("RestoreSubstring")))
            {
               // The restore is identified by the title, the formatted time and the index of the
               // marker under the menu.
               m_timeTraveler
                  .RestoreFileOrFolder(
                     TitleText,
                     FormatDateTime(m_pointsInTime[m_tickIndex]),
                     m_tickIndex);
            }
            else if (text.Contains(s_resources.GetString("SelectPiT")))
            {
                  m_pitSelection = m_tickIndex;
                  Invalidate();
            } 
            else if (text.Contains(s_resources.GetString("CompareSubstring")) &&
               text.Contains(s_resources.GetString("CompareWithPiTSubstring")) &&
               m_pitSelection != -1)
            {
                  // The comparison is ordered by index: selection 5 and menu marker 2 give first 2
                  // and second 5; a second index at the last position is labeled as now instead of
                  // a date. The selection is cleared afterwards.
                  int first = Math.Min(m_pitSelection,m_tickIndex);
                  int second = Math.Max(m_pitSelection,m_tickIndex);

                  string secondTimePoint =
                     second == m_pointsInTime.Length - 1 ?
                     s_resources.GetString( "Now" ) :
                     FormatDateTime(m_pointsInTime[second]);

                  m_timeTraveler
                  .CompareFileOrFolder(
                     TitleText,
                     FormatDateTime(m_pointsInTime[first]), 
                     secondTimePoint,
                     first, 
                     second );

                  m_pitSelection = -1;
                  Invalidate();
            }
            else if (text.Contains(s_resources.GetString("CompareSubstring")))
            {
                  // A plain compare pairs the menu marker with now, the last index.
                  m_timeTraveler
                  .CompareFileOrFolder(
                     TitleText,
                     FormatDateTime(m_pointsInTime[m_tickIndex]), 
                     s_resources.GetString( "Now" ),
                     m_tickIndex, 
                     m_pointsInTime.Length - 1 );
            }
            else if (text.Contains(s_resources.GetString("UnselectPiT")))
            {
                  m_pitSelection = -1;
                  Invalidate();
            }           

             
         }
         catch (OutOfMemoryException)
         {
         }
         catch (Exception e)
         {
            ReportError(String.Format(s_resources.GetString("LogException"), e.ToString()));
         }
      }

      protected override void OnPaint(PaintEventArgs arguments)
      {
         try
         {
            // The lock keeps SetPointsInTime and the mouse overrides, which lock on the same
            // object, from swapping arrays mid-paint.
            lock (this)
            {
               Rectangle clipRectangle = arguments.ClipRectangle;

               // Skip the 'change thumb' Invalidate command
               if (clipRectangle.Width == 0 &&
                  clipRectangle.Height == 0)
               {
                  return;
               }

               // Make sure there are enough controls to paint
               if (Controls.Count < 3)
               {
                  // Children 1 and 2 are used below; child 0 is the activation label added in the
                  // constructor.
                  return;
               }

               // A clip starting exactly at child 1's or child 2's location is not drawn; those
               // children are invalidated at the end of each full paint.
               for (int i = 1; i < 3; i++)
               {
                  if (clipRectangle.X == Controls[i].Location.X)
                  {
                     if (clipRectangle.Y == Controls[i].Location.Y)
                     {
                        return;
                     }
                  }
               }

               // Prepare graphic & geometry
               Graphics graphics = arguments.Graphics;
               // The DPI scale is built from the first paint's Graphics; until then DpiScaleX and
               // DpiScaleY return their input unchanged, so geometry used by mouse handlers before
               // a paint is unscaled.
               if (m_dpiScale == null)
               {
                  m_dpiScale = new DpiScale(graphics);
               }

               // Paint the background
               Rectangle rect = ClientRectangle;
               DrawingUtilities.PaintBackground(
                  graphics,
                  rect,
                  Color.White,
                  Focused,
                  true);

               // The ClientRectangle is too big in the default case
               rect.Height -= 1;
               rect.Width -= 1;

               // Paint the border
               Pen wideBorder = new Pen(Color.Black, 0.0f);
               wideBorder.Alignment = PenAlignment.Outset;
               wideBorder.DashStyle = DashStyle.Solid;

               //--------------------------------
               // PiT time line
               m_timeLineRectangle = rect;
               // Example without scaling: a 500 by 80 client area gives a time line at X 16, Y 19,
               // 437 wide and 20 high.
               m_timeLineRectangle.Width -= DpiScaleX(62);
               m_timeLineRectangle.Height = DpiScaleY(20);
               m_timeLineRectangle.X += DpiScaleX(c_timelinePosX);
               m_timeLineRectangle.Y += DpiScaleY(19);

               //--------------------------------
               // Metallic light gray rectangle
               SolidBrush metallicLight = new SolidBrush( Color.FromArgb(200, 200, 200) );
               graphics.FillRectangle( metallicLight, m_timeLineRectangle );
               Pen midGray = new Pen( new SolidBrush( Color.FromArgb(126,126,126) ) );
               Rectangle rectangle = m_timeLineRectangle;
               rectangle.Height -= DpiScaleY(2);
               graphics.DrawRectangle( midGray, rectangle );

               //-----------------------------
               // Green line
               Pen greenLine = new Pen( Color.FromArgb(146,208,80), DpiScaleX(3) );
               graphics.DrawLine( greenLine, 
                  m_timeLineRectangle.X,
                  m_timeLineRectangle.Y  + m_timeLineRectangle.Height,
                  m_timeLineRectangle.X  + m_timeLineRectangle.Width + 1,
                  m_timeLineRectangle.Y  + m_timeLineRectangle.Height );

               //--------------------------------
               // Points and labels of the internal time marker
               Point[] timeScalePoints = null;
               string[] timeScaleLabels = null;

               // The scale must be computed first: it sets m_nbSecondsPerPixel or
               // m_nbPixelsPerSecond, which ComputePointsInTimeLocations uses to place markers.
               ComputeTimeScalePoints(
                  m_timeLineRectangle,
                  ref graphics,
                  out timeScalePoints,
                  out timeScaleLabels);

               //--------------------------------
               // Drawing the internal time marker
               if (timeScalePoints != null)
               {
                  Pen greenThinLine = new Pen( Color.FromArgb(146, 208, 80), 
                     DpiScaleY(2) );

                  for (uint index = 0; index < timeScalePoints.Length; index ++)
                  {
                     // Tick
                     graphics.DrawLine(greenThinLine,
                        timeScalePoints[index].X - DpiScaleX(1), 
                        timeScalePoints[index].Y,
                        timeScalePoints[index].X - DpiScaleX(1), 
                        timeScalePoints[index].Y + DpiScaleY(8));

                        // Each label is centered under its tick.
                        Size labelSize = TextRenderer.MeasureText(timeScaleLabels[index], 
                           m_timeScaleFont);

                        graphics.DrawString(
                           timeScaleLabels[index],
                           m_timeScaleFont,
                           new SolidBrush(Color.Black),
                           timeScalePoints[index].X - labelSize.Width/2, 
                           timeScalePoints[index].Y + DpiScaleY(8));
                  }
               }

               //------------------------------------
               // Compute points in time and their color

               // Points in time locations
               Point[] pointsInTimeLocations = null;
               // setNow pins the last point, now, to the right end when no zoom is active; the
               // result is cached in m_points, which hit tests and RectangleToView read until the
               // next paint.
               ComputePointsInTimeLocations(
                  m_timeLineRectangle,
                  m_pointsInTime,
                  out pointsInTimeLocations,
                  true);
               // Cache previous value
               m_points = pointsInTimeLocations;

               // Time cursor
               DrawThumb( ref graphics, true );

               //
               // PiT time lines
               PaintTimeMarkers(graphics, pointsInTimeLocations, 
                  PointInTimeState.SelectionDoesNotExist);

               // The call order sets stacking, later states painting over earlier ones.
               // PaintTimeMarkers draws nothing for SelectionDoesNotExist and LightLightGreen, so
               // those points stay unpainted.
               PaintTimeMarkers(graphics, pointsInTimeLocations, 
                  PointInTimeState.LightLightGreen);

               PaintTimeMarkers(graphics, pointsInTimeLocations, 
                  PointInTimeState.RestorePoint);

               PaintTimeMarkers(graphics, pointsInTimeLocations, 
                  PointInTimeState.LightBlue);

               PaintTimeMarkers(graphics, pointsInTimeLocations, 
                  PointInTimeState.DarkGreen);

               PaintTimeMarkers(graphics, pointsInTimeLocations, 
                  PointInTimeState.SelectionHasChanged);
               
               if (m_timeMarkerWithFocus != -1)
               {
                  // The focused now marker is highlighted in the now color; other markers use
                  // their state's dark and light brushes.
                  if (m_timeMarkerWithFocus == m_points.Length - 1)
                  {
                     PaintHighlightedTimeMarker(ref graphics, 
                        pointsInTimeLocations[m_timeMarkerWithFocus],
                        new SolidBrush(Color.Purple),
                        new SolidBrush(Color.Purple));
                  }
                  else
                  {
                     PaintHighlightedTimeMarker(ref graphics, 
                        pointsInTimeLocations[m_timeMarkerWithFocus],
                        GetPaintBrush(
                           m_pointsInTimeState[m_timeMarkerWithFocus],
                           false),
                        GetPaintBrush(
                           m_pointsInTimeState[m_timeMarkerWithFocus],
                           true));
                  }
               }
               // The selected point is highlighted only while it lies inside the view.
               if (m_pitSelection != -1 && IsInView(m_pitSelection))
               {
                        PaintHighlightedTimeMarker(ref graphics, 
                        pointsInTimeLocations[m_pitSelection],
                        GetPaintBrush(
                        m_pointsInTimeState[m_pitSelection],
                        false),
                        GetPaintBrush(
                        m_pointsInTimeState[m_pitSelection],
                        true));
               }     
                  

               // File version times
               if (FileVersionTimes != null)
               {
                  Point[] fileVersionTimesLocation = null;
                  // File version times use the same scale but without setNow, so none is pinned to
                  // the end; with a view, those outside it get the null point and are skipped.
                  ComputePointsInTimeLocations(
                     m_timeLineRectangle,
                     m_fileVersionTimes,
                     out fileVersionTimesLocation,
                     false);
                  PaintFileVersionMarkers( graphics, ref fileVersionTimesLocation );
               }
               //
               // Paint the thumb on top in order to hide the PiT time lines
               // and file version time lines
               DrawThumb( ref graphics, false );

               //--------------------------------
               // Title label
               Font font = l_titleFont;
               string text = string.Empty;
               int valueIndex;
               // During a thumb drag the title shows the point under the pointer, not the stored
               // index.
               if (m_thumbInMotion)
               {
                  valueIndex = m_lastHoveredValue;
               }
               else
               {
                  valueIndex = m_value;
               }

               //
               // Show the title only when activated
               Color color = l_darkBlue;
               if (m_state == ZenbeRix.ActivationState.ActivatedForever ||
                  m_state == ZenbeRix.ActivationState.Activation       ||
                  m_state == ZenbeRix.ActivationState.Archive)
               {
                  m_activationLabel.Hide();

                  Size size;
                  // The final MaxValue entry is shown as the current clock time.
                  if (m_pointsInTime[valueIndex] == DateTime.MaxValue)
                  {
                     DateTime current = DateTime.Now;
                     text = FormatDateTime(current);
                  }
                  else
                  {
                     text = FormatDateTime(m_pointsInTime[valueIndex]);
                  }
                  size = TextRenderer.MeasureText(text, font);
                  
                  // The date is drawn only when it fits, centered on the bar; the title then gets
                  // the space left of it minus 50 pixels.
                  if (this.ClientRectangle.Width > size.Width)
                  {
                     int textX =
                        (this.ClientRectangle.Width - size.Width) / 2;

                     graphics.DrawString(
                        text,
                        font,
                        new SolidBrush(color),
                        this.ClientRectangle.X + textX,
                        this.ClientRectangle.Y);

                     int availableWidth = textX - 50;
                     Size titleSize = TextRenderer.MeasureText(
                        TitleText, 
                        font);
                     string title = TitleText;
                     if (titleSize.Width > availableWidth)
                     {
                        // Characters are cut in proportion to the width overflow, less three for
                        // the ellipsis. Example: 150 pixels available and a 300-pixel title of 40
                        // characters give 20 minus 3, so 17 characters plus "...".
                        float percent = 
                           (float)availableWidth /
                           (float)titleSize.Width;
                        int characters = (int)(TitleText.Length * percent);
                        characters -= 3;
                        if (characters < 0)
                        {
                           characters = 0;
                        }

                        title = title.Substring(0, characters);
                        title += "...";
                     }
                     graphics.DrawString(
                        title,
                        font,
                        new SolidBrush(color),
                        this.ClientRectangle.X + DpiScaleX(23), // Space for the shield icon
                        this.ClientRectangle.Y);
                  }
               }
               else
               {
                  m_activationLabel.Font = font;
                  m_activationLabel.Text = 
                     "TimeTraveler is not activated - Click here to activate";
                  Size size = 
                     TextRenderer.MeasureText(
                     m_activationLabel.Text,
                     l_titleFont);
                  Point location = m_activationLabel.Location;
                  // The link is centered over the time line, measured with the title font.
                  location.X = m_timeLineRectangle.Location.X +
                     (m_timeLineRectangle.Width - size.Width) / 2;
                  // Mono's LinkLabel lays its links out and repaints on every bounds set, even to the
                  // same place, and its repaint paints this bar again: set only a new place.
                  if(m_activationLabel.Location != location)
                  {
                     m_activationLabel.Location = location;
                  }
                  m_activationLabel.Show();
               }

               //--------------------------------
               // Invalidate the controls over the time traveler bar
               for (int i = 1; i < 3; i++)
               {
                  // Children 1 and 2 sit over the bar and are redrawn after it.
                  Controls[i].Invalidate();
               }
               
               //--------------------------------
               // Invalidate the controls that listen to the time traveler bar
               for (int i = 0; i < m_slaveControls.Count; i++)
               {
                  m_slaveControls[i].Invalidate();
               }

               //--------------------------------
               // Top border
               DpiScale scale = new DpiScale(graphics);
               Pen borderPen = new Pen(
                  new SolidBrush(
                  Color.FromArgb(200, 200, 200)));
               // A light line along the top edge of the client area.
               graphics.DrawLine(
                  borderPen, 
                  rect.X,
                  rect.Y,
                  rect.Right,
                  rect.Top);

               //--------------------------------
               // Paint the m_selecion rectangle
               if (m_selection != s_nullRectangle)
               {
                  Rectangle selectionRectangle = m_selection;
                  // The selection is cut at the time line's right edge. Example: right edge 453
                  // and a selection from 400, 80 wide: the width drops by 480 - 453 + 1 to 52.
                  if (selectionRectangle.Right >= m_timeLineRectangle.Right)
                  {
                     selectionRectangle.Width -= 
                        selectionRectangle.Right - m_timeLineRectangle.Right + 1;
                  }
                  SolidBrush blueBrush =
                     new SolidBrush(SystemColors.MenuHighlight);
                  // A translucent fill from the highlight color at the bottom to white at the top,
                  // then an opaque border.
                  LinearGradientBrush brush = new LinearGradientBrush(
                     new Point(selectionRectangle.X, selectionRectangle.Y + selectionRectangle.Height - 1),
                     new Point(selectionRectangle.X, selectionRectangle.Y + 1),
                     Color.FromArgb(60, SystemColors.MenuHighlight),
                     Color.FromArgb(60, Color.White));
                  Pen blueBorder = 
                     new Pen(blueBrush);
                  graphics.FillRectangle(brush, selectionRectangle);
                  graphics.DrawRectangle(blueBorder, selectionRectangle);
               }
            } // Lock
         }
         catch (OutOfMemoryException)
         {
         }
         catch (Exception e)
         {
            ReportError(String.Format(s_resources.GetString("LogException"), e.ToString()));
         }
      }
      
      protected override void OnPaintBackground(PaintEventArgs pevent)
      {
         try
         {
            Graphics graphics = pevent.Graphics;
            Rectangle rect = this.ClientRectangle;

            // The same background OnPaint draws, so a background-only repaint matches a full
            // paint.
            DrawingUtilities.PaintBackground(graphics, rect, Color.White, Focused, true);
         }
         catch (OutOfMemoryException)
         {
         }
         catch (Exception e)
         {
            ReportError(String.Format(s_resources.GetString("LogException"), e.ToString()));
         }
      }

      /// <summary>
      /// After base raises MouseDown, a left press is recorded and starts a thumb drag when it lies
      /// inside the exact thumb polygon.
      /// </summary>
      protected override void OnMouseDown(MouseEventArgs arguments)
      {
         try
         {
            base.OnMouseDown(arguments);

            Point point = arguments.Location;
            if (arguments.Button == MouseButtons.Left)
            {
               m_mouseLocation.X = point.X;
               m_mouseLocation.Y = point.Y;

               if (IsLocationOnThumb())
               {
                  m_thumbInMotion = true;
               }
            }
         }
         catch (OutOfMemoryException)
         {
         }
         catch (Exception e)
         {
            ReportError(String.Format(s_resources.GetString("LogException"), e.ToString()));
         }
      }

      protected override void OnMouseMove(MouseEventArgs arguments)
      {
         try
         {
            lock (this)
            {
               // base raises MouseMove first, so the handler above runs inside this lock.
               base.OnMouseMove(arguments);

               // Used for the context menu
               m_realTimeMouseLocation = arguments.Location;

               // Moves without a button only update the position kept for the context menu.
               if (arguments.Button == MouseButtons.None)
               {
                  return;
               }

               Point point = arguments.Location;
               if (m_thumbInMotion)
               {
                  // The hovered index is taken from m_mouseLocation before it is updated, that is
                  // from the previous move's position.
                  SetLastHoveredValue();
                  // The drag position is kept on the time line: with the line at X 16 and 437
                  // wide, x runs from 16 to 451 without scaling.
                  if (point.X < m_timeLineRectangle.X)
                  {
                     m_mouseLocation.X = m_timeLineRectangle.X;
                  }
                  else if (point.X > 
                     m_timeLineRectangle.X +
                     m_timeLineRectangle.Width - DpiScaleX(2))
                  {
                     m_mouseLocation.X = 
                        m_timeLineRectangle.X + 
                        m_timeLineRectangle.Width - DpiScaleX(2);
                  }
                  else
                  {
                     m_mouseLocation.X = point.X;
                  }

                  m_mouseLocation.Y = point.Y;

                  Invalidate();
               }
            }
         }
         catch (OutOfMemoryException)
         {
         }
         catch (Exception e)
         {
            ReportError(String.Format(s_resources.GetString("LogException"), e.ToString()));
         }
      }

      protected override void OnMouseUp(MouseEventArgs arguments)
      {
         try
         {
            lock (this)
            {
               base.OnMouseUp(arguments);

               // Ending a drag snaps to the nearest shown point inside the view and tells
               // listeners.
               if (m_thumbInMotion)
               {
                  m_thumbInMotion = false;
                  TimeValue = NearestValue();
                  OnValueChanged(EventArgs.Empty);
                  Invalidate();
               }
            }
         }
         catch (OutOfMemoryException)
         {
         }
         catch (Exception e)
         {
            ReportError(String.Format(s_resources.GetString("LogException"), e.ToString()));
         }
      }

      protected override void OnKeyDown(KeyEventArgs arguments)
      {
         try
         {
            int index;

            lock (this)
            {
               index = m_value;

               // Ctrl+Alt+T starts the stress test and Ctrl+Alt+S stops it; the flag keeps either
               // from running twice.
               if (arguments.Alt && arguments.Control &&
                  arguments.KeyCode == Keys.T)
               {
                  if (!m_testRunning)
                  {
                     StartTest();
                  }
               }

               if (arguments.Alt && arguments.Control &&
                  arguments.KeyCode == Keys.S)
               {
                  if (m_testRunning)
                  {
                     StopTest();
                  }
               }

               switch (arguments.KeyValue)
               {
               //
               // Left arrow key
               case (int)Keys.Left:
                  // Left walks down to the first index of the view. Without Ctrl it stops only at
                  // DarkGreen or SelectionHasChanged points, which include DarkBlue since they
                  // share a value; with Ctrl at any shown point. Example: states [LightBlue,
                  // DarkGreen, LightBlue, LightBlue] at index 3 go to 1, or to 2 with Ctrl; if
                  // nothing matches the index stays.
                  while (index != FirstIndex)
                  {
                     index--;

                     if (arguments.Control ||
                        m_pointsInTimeState[index] == PointInTimeState.DarkGreen ||
                        m_pointsInTimeState[index] == PointInTimeState.SelectionHasChanged)
                     {
                        if (m_pointsInTimeState[index] != PointInTimeState.SelectionDoesNotExist)
                        {
                           TimeValue = index;
                           OnValueChanged(EventArgs.Empty);
                           Invalidate();

                           break;
                        }
                     }
                  }
                  break;

               //
               // Right arrow key
               case (int)Keys.Right:
                  // Right mirrors Left, up to the last index of the view.
                  while (index != LastIndex)
                  {
                     index++;

                     if (arguments.Control ||
                        m_pointsInTimeState[index] == PointInTimeState.DarkGreen ||
                        m_pointsInTimeState[index] == PointInTimeState.SelectionHasChanged)
                     {
                        if (m_pointsInTimeState[index] != PointInTimeState.SelectionDoesNotExist)
                        {
                           TimeValue = index;
                           OnValueChanged(EventArgs.Empty);
                           Invalidate();

                           break;
                        }
                     }
                  }
                  break;
               }
            }
            
            // Pass the key on to the time traveler
            m_timeTraveler.KeyPressed(arguments);
         }
         catch (OutOfMemoryException)
         {
         }
         catch (Exception e)
         {
            ReportError(String.Format(s_resources.GetString("LogException"), e.ToString()));
         }
      }
       
      /// <summary>
      /// Returns the input unchanged until the first paint has created m_dpiScale.
      /// </summary>
      private int DpiScaleX(int X)
      {
         if (m_dpiScale == null)
         {
            return X;
         }
         else
         {
            return m_dpiScale.ScaleX(X);
         }
      }

      private int DpiScaleY(int Y)
      {
         if (m_dpiScale == null)
         {
            return Y;
         }
         else
         {
            return m_dpiScale.ScaleY(Y);
         }
      }

      /// <summary>
      /// Long date and long time in the current culture; menu item texts and the owner's restore
      /// and compare calls all use this format.
      /// </summary>
      private string FormatDateTime(DateTime time)
      {
         string text = time.ToLongDateString();
         text += " " + time.ToLongTimeString();
         return text;
      }

      /// <summary>
      /// Target of the BeginInvoke posted by Increment.
      /// </summary>
      private void ValueChanged()
      {
         OnValueChanged(EventArgs.Empty);
         Invalidate();
      }

      /// <summary>
      /// Return true if m_mouseLocation is on the thumb.
      /// </summary>
      private bool IsLocationOnThumb()
      {
         Point[] polygon;
         lock (this)
         {
            // m_points comes from the last paint and may be shorter than the current points, so
            // m_value is clamped to it here, changing the stored index.
            if (m_value > (m_points.Length - 1))
            {
               m_value = (m_points.Length - 1);
            }

            // Unlike IsPointInPolygon, the GraphicsPath test follows the pentagon's edges.
            GetThumbPolygon (m_points[m_value],
               m_points[m_value],
               out polygon);
            GraphicsPath path = new GraphicsPath();

            path.AddLines(polygon);
            return path.IsVisible(m_mouseLocation);
         }
      }

      /// <summary>
      /// Takes X from the first point and Y from the second, so a dragged thumb follows the pointer
      /// horizontally but stays on the marker row. Without scaling, at (100, 39) it gives (96, 34),
      /// (96, 43), (100, 48), (104, 43), (104, 34): a pentagon with its tip at the bottom.
      /// </summary>
      private void GetThumbPolygon(
         Point fromPointX,
         Point fromPointY,
         out Point[] points)
      {
         points = new Point[5];

         points[0] = new Point(
            fromPointX.X - DpiScaleX(4),
            fromPointY.Y - DpiScaleY(5));
         points[1] = new Point(
            fromPointX.X - DpiScaleX(4), 
            fromPointY.Y + DpiScaleY(4));
         points[2] = new Point(
            fromPointX.X, 
            fromPointY.Y + DpiScaleY(9));
         points[3] = new Point(
            fromPointX.X + DpiScaleX(4), 
            fromPointY.Y + DpiScaleX(4));
         points[4] = new Point(
            fromPointX.X + DpiScaleX(4), 
            fromPointY.Y - DpiScaleX(5));
      }

      private void DrawThumb(ref Graphics graphics, bool paintInterior)
      {
         // SetValueInView runs on each thumb draw, so a paint can move m_value into the view and
         // raise ValueChanged.
         SetValueInView();

         Point[] points;
         if (!m_thumbInMotion)
         {
            GetThumbPolygon (m_points[m_value], 
               m_points[m_value],
               out points);
         }
         else
         {
            GetThumbPolygon (m_mouseLocation, 
               m_points[m_value],
               out points);
         }

         Brush frameBrush = null;
         Color colorInterior;
         // The filled thumb needs both focus and ActivatedForever or Activation; otherwise it is
         // gray.
         if (Focused)
         {
            if (m_state == ZenbeRix.ActivationState.ActivatedForever   ||
               m_state == ZenbeRix.ActivationState.Activation)
            {
               frameBrush = new SolidBrush(Color.FromArgb(0,0,0));
               colorInterior = Color.FromArgb(255,255,000);
            }
            else
            {
               frameBrush = new SolidBrush(Color.Gray);
               colorInterior = Color.LightGray;
            }
         }
         else
         {
            frameBrush = new SolidBrush(Color.Gray);
            colorInterior = Color.LightGray;
         }
         if (paintInterior)
         {
            // The gradient runs from the tip to the top left corner, from the interior color to
            // white.
            LinearGradientBrush brush = new LinearGradientBrush(
               points[2], 
               points[0], 
               colorInterior, 
               Color.White);
            graphics.FillPolygon(brush, points, FillMode.Winding);
         }
         Pen framePen = new Pen(frameBrush);
         graphics.DrawPolygon(framePen, points);
      }

      /// <summary>
      /// Return true if point is inside the bounding box of polygon.
      /// </summary>
      private bool IsPointInPolygon(Point point, Point[] polygon)
      {
         // Example: the thumb polygon above gives the box 96..104 by 34..48, edges included.
         Point topLeft = polygon[0];
         Point bottomRight = polygon[0];

         for (int i = 0; i < polygon.Length; i++)
         {
            if (polygon[i].X < topLeft.X)
            {
               topLeft.X = polygon[i].X;
            }

            if (polygon[i].Y < topLeft.Y)
            {
               topLeft.Y = polygon[i].Y;
            }

            if (polygon[i].X > bottomRight.X)
            {
               bottomRight.X = polygon[i].X;
            }

            if (polygon[i].Y > bottomRight.Y)
            {
               bottomRight.Y = polygon[i].Y;
            }
         }

         if (point.X >= topLeft.X &&
            point.X <= bottomRight.X &&
            point.Y >= topLeft.Y &&
            point.Y <= bottomRight.Y)
         {
            return true;
         }
         return false;
      }

      /// <summary>
      /// The hit strip is two pixels wide, unscaled, from the marker's Y down to the time line's
      /// height less two.
      /// </summary>
      private Point[] TimeMarkerContourPoints(Point point)
      {
         Point[] points = new Point[4];
         points[0] = new Point(point.X, point.Y);
         points[1] = new Point(point.X + 2, point.Y);
         points[2] = 
            new Point(
            point.X + 2, 
            point.Y + m_timeLineRectangle.Height - 2);
         points[3] = 
            new Point(
            point.X, 
            point.Y + m_timeLineRectangle.Height - 2);
         return points;
      }

      private bool IsMouseOnTimeMarker(Point mouseLocation, Point timeMarker)
      {
         GraphicsPath path = new GraphicsPath();

         Point[] plot = TimeMarkerContourPoints(timeMarker);

         path.AddLines(plot);
         return path.IsVisible(mouseLocation);
      }

      /// <summary>
      /// New brushes are made on each call. Because of the shared values, DarkBlue takes the
      /// SelectionHasChanged branch, LightGreen the RestorePoint branch and LightLightBlue the
      /// SelectionDoesNotExist branch; light asks ControlPaint.Light for a lighter shade, except in
      /// the last two branches.
      /// </summary>
      private Brush GetPaintBrush(PointInTimeState state, bool light)
      {
         SolidBrush lightBlue =
            new SolidBrush(Color.FromArgb(42,85,255));
         SolidBrush darkBlue = new SolidBrush(Color.Navy);
         SolidBrush darkGreen = 
            new SolidBrush(Color.FromArgb(35,105,60));
         SolidBrush lightGreen = 
            new SolidBrush(Color.FromArgb(48,170,0));
         SolidBrush lightLightBlue =
            new SolidBrush(Color.FromArgb(232,238,247));
         SolidBrush lightLightGreen = 
            new SolidBrush(Color.FromArgb(211,242,198));

         SolidBrush brush;

         if (state == PointInTimeState.SelectionHasChanged)
         {
            brush = darkBlue;
            if (light)
            {
               brush.Color = ControlPaint.Light(brush.Color);
            }
         }
         else if (state == PointInTimeState.DarkGreen)
         {
            brush = darkGreen;
            if (light)
            {
               brush.Color = ControlPaint.Light(brush.Color);
            }
         }
         else if (state == PointInTimeState.LightBlue)
         {
            brush = lightBlue;
            if (light)
            {
               brush.Color = ControlPaint.Light(brush.Color);
            }
         }
         else if (state == PointInTimeState.RestorePoint)
         {
            brush = lightGreen;
            if (light)
            {
               brush.Color = ControlPaint.Light(brush.Color);
            }
         }
         else if (state == PointInTimeState.SelectionDoesNotExist)
         {
            brush = lightLightBlue;
         }
         else
         {
            brush = lightLightGreen;
         }

         return brush;
      }

      private void PaintTimeMarkers(
         Graphics graphics,  
         Point[] pointsInTimeLocations, 
         PointInTimeState state)
      {
         SolidBrush nowBrush =
            new SolidBrush(Color.Purple);

         // Hidden and LightLightGreen states are never painted as plain markers.
         if (state == PointInTimeState.SelectionDoesNotExist ||
            state == PointInTimeState.LightLightGreen)
         {
            return;
         }

         for (uint index = 0; index < pointsInTimeLocations.Length; index ++)
         {
            // Entries at the null point lie outside the view.
            if (m_pointsInTimeState[index] == state &&
               pointsInTimeLocations[index] != c_nullPoint)
            {
               Brush brush = GetPaintBrush(
                  m_pointsInTimeState[index],
                  false);
               // The final MaxValue entry, now, gets its own color; the selected point's orange is
               // applied last so it wins over both.
               if (index ==  pointsInTimeLocations.Length - 1 &&
                     m_pointsInTime[index] == DateTime.MaxValue)
               {
                  brush = nowBrush;
               }
               if (index == m_pitSelection)
               { 
                  brush = new SolidBrush(Color.Orange);
               }
               PaintTimeMarker( 
                  ref graphics, 
                  pointsInTimeLocations[index], 
                  brush);
            }
         }
      }

      private void PaintTimeMarker(
         ref Graphics graphics, 
         Point point, 
         Brush paintBrush)
      {
         // A two-pixel bar from the marker's Y to two pixels above the time line's bottom.
         graphics.FillRectangle(
            paintBrush, 
            point.X, 
            point.Y, 
            DpiScaleX(2),
            m_timeLineRectangle.Y + m_timeLineRectangle.Height - 
            point.Y - 2);
      }

      private void PaintHighlightedTimeMarker(
         ref Graphics graphics, 
         Point point, 
         Brush paintBrush,
         Brush lightPaintBrush)
      {
         SolidBrush paintSolidBrush = paintBrush as SolidBrush;
         SolidBrush lightSolidBrush = lightPaintBrush as SolidBrush;
         // The highlight is six pixels wide and four pixels taller than a plain marker's bar.
         int height = m_timeLineRectangle.Y + m_timeLineRectangle.Height -
            point.Y + 2;

         // Y is already at the correct position
         int X = point.X - DpiScaleX(3);
         // The bar is kept inside the time line. Example with the line at X 16 and 437 wide: a
         // marker at 451 gives 448, then 447 so its right edge meets 453; a marker at 17 gives 14,
         // raised to 17.
         if (X <= m_timeLineRectangle.X)
         {
            X = m_timeLineRectangle.X + 1;
         }
         if (X + DpiScaleX(6) > (m_timeLineRectangle.X + m_timeLineRectangle.Width))
         {
            X -= X +  DpiScaleX(6) - (m_timeLineRectangle.X + m_timeLineRectangle.Width);
         }
         Rectangle gradientBounds = new Rectangle(X,
            point.Y - DpiScaleY(4),
            DpiScaleX(6),
            height);
         Rectangle fillBounds = new Rectangle(X,
            point.Y - DpiScaleY(3),
            DpiScaleX(6),
            height - 1);
         // A 270-degree gradient runs upward from the dark color at the bottom to the light color
         // at the top; both brushes must be SolidBrush, as GetPaintBrush and the now brush are.
         Brush colorShift = new LinearGradientBrush(
            gradientBounds,
            paintSolidBrush.Color,
            lightSolidBrush.Color,
            270.0f);

         graphics.FillRectangle(
            colorShift,
            fillBounds);
      }

      private void PaintFileVersionMarkers(Graphics graphics, ref Point[] points)
      {
         for (uint i = 0; i < points.Length; i++)
         {
            // Unset (0, 0) entries and null points outside the view are skipped; each version is a
            // short violet bar crossing the marker row.
            if (points[i].X != 0 || points[i].Y != 0)
            {
               if (points[i] != c_nullPoint)
               {
                     graphics.FillRectangle(Brushes.BlueViolet, points[i].X, points[i].Y - 3, DpiScaleX(2), DpiScaleY(7));
               }
            }
         }
      }

      //
      // Param setNow is used to set points[points.Length-1] to elapseWidth
      // whenever there is no view.  This element represents now
      private void ComputePointsInTimeLocations(
         Rectangle rectangle,
         DateTime[] pointsInTime,
         out Point[] points,
         bool setNow)
      {
         points = new Point[pointsInTime.Length];

         // Example without scaling: a time line at Y 19, 20 high gives a marker row at 23;
         // c_timelinePosX doubles as this vertical offset.
         int Y = rectangle.Y + rectangle.Height - DpiScaleY(c_timelinePosX);

         // With no valid view, the last entry, now, is left out of the loop and pinned to the
         // right end below.
         int setNowArg = (setNow && !IsViewValid()) ? 1 : 0;

         for (int index = 0; 
            index < (pointsInTime.Length - setNowArg); 
            index++)
         {
            if (IsViewValid())
            {
               // Times outside the view's first and last points in time get c_nullPoint (file
               // version times too). Hit tests, painting and RectangleToView skip those entries.
               if (pointsInTime[index] < FirstPointInTime || pointsInTime[index] > LastPointInTime)
               {
                  points[index] = c_nullPoint;
                  continue;
               }
            }

            if (pointsInTime[index] < FirstPointInTime)
            {
               points[index].X = 0;
               points[index].Y = 0;
            }
            // Example: first point 10:00, a point at 10:30 and 5 seconds per pixel give 1800 / 5 =
            // 360, so with the line at X 16 the marker sits at 377. With no view the span runs up
            // to DateTime.Now, so positions drift left as time passes.
            TimeSpan span = pointsInTime[index] - FirstPointInTime;
            
            if (m_nbSecondsPerPixel == 0)
            {
               points[index].X = rectangle.X + 
                  DpiScaleX(1) +
                  (int)(span.TotalSeconds * m_nbPixelsPerSecond);
            }
            else
            {
               points[index].X = rectangle.X + 
                  DpiScaleX(1) +
                  (int)(span.TotalSeconds / m_nbSecondsPerPixel);
            }
            points[index].Y = Y;
         }

         if (setNow && !IsViewValid())
         {
            //
            // Make sure that the last point goes to the end
            points [pointsInTime.Length - 1].X = 
               rectangle.X + (rectangle.Width - DpiScaleX(2));
            points [pointsInTime.Length - 1].Y = Y;
         }
      }

      /// <summary>
      /// Rounds up to the next whole minute, then hour, then midnight for day and week units, then
      /// the next Sunday for weeks; a time already on a boundary stays. Example for weeks:
      /// Wednesday 10:07:30 becomes 10:08, 11:00, Thursday 00:00, then Sunday 00:00.
      /// </summary>
      private DateTime RoundUpTime(
         MarkerUnit markerUnit, 
         DateTime dateTime)
      {
         DateTime time = dateTime;
         int seconds = time.Second;
         if (seconds != 0)
         {
            time = time.AddSeconds(60 - (seconds % 60));
         }
         if (markerUnit == MarkerUnit.Seconds)
         {
            return time;
         }

         int minutes = time.Minute;
         if (minutes != 0)
         {
            time = time.AddMinutes(60 - (minutes % 60));
         }
         if (markerUnit == MarkerUnit.Weeks ||
            markerUnit == MarkerUnit.Days)
         {
            int hours = time.Hour;
            if (hours != 0)
            {
               time = time.AddHours(24 - (hours % 24));
            }
         }
         if (markerUnit == MarkerUnit.Weeks)
         {
            switch (time.DayOfWeek)
            {
            case DayOfWeek.Sunday:
               break;
            case DayOfWeek.Monday:
               time = time.AddDays(6);
               break;
            case DayOfWeek.Tuesday:
               time = time.AddDays(5);
               break;
            case DayOfWeek.Wednesday:
               time = time.AddDays(4);
               break;
            case DayOfWeek.Thursday:
               time = time.AddDays(3);
               break;
            case DayOfWeek.Friday:
               time = time.AddDays(2);
               break;
            case DayOfWeek.Saturday:
               time = time.AddDays(1);
               break;
            }
         }
         return time;
      }

      /// <summary>
      /// Sets the scale of the time line (seconds per pixel, or whole pixels per second when a
      /// second spans more than a pixel) from the first point to the last, and gives the ticks of
      /// the time scale: the smallest marker step whose labels do not overlap, each tick at the
      /// first whole step after the first point. Points and labels are null when the time line
      /// spans no time.
      /// </summary>
      private void ComputeTimeScalePoints(
         Rectangle rectangle,
         ref Graphics graphics,
         out Point[] points,
         out string[] labels)
      {
         points = null;
         labels = null;
         // Both rates are reset, so after an early return markers are placed with a zero rate, at
         // the line's left edge plus one.
         m_nbSecondsPerPixel = 0;
         m_nbPixelsPerSecond = 0;

         DateTime first = FirstPointInTime;
         DateTime last = LastPointInTime;
         int width = rectangle.Width - DpiScaleX(2);
         if (m_pointsInTime == null || m_pointsInTime.Length == 0 || last <= first || width <= 0)
         {
            return;
         }

         // Exactly one rate is set. Example: two hours over 435 pixels gives about 16.6 seconds
         // per pixel; 100 seconds over 435 pixels gives 4 whole pixels per second, the fraction
         // dropped.
         double totalSeconds = (last - first).TotalSeconds;
         if (totalSeconds >= width)
         {
            m_nbSecondsPerPixel = totalSeconds / width;
         }
         else
         {
            m_nbPixelsPerSecond = (long)(width / totalSeconds);
         }
         double pixelsPerSecond = (m_nbSecondsPerPixel == 0) ? m_nbPixelsPerSecond : 1 / m_nbSecondsPerPixel;

         // Marker steps, smallest first: minutes, hours, days, then weeks.
         MarkerUnit[] units = { MarkerUnit.Seconds, MarkerUnit.Seconds, MarkerUnit.Seconds, MarkerUnit.Seconds,
            MarkerUnit.Time, MarkerUnit.Time, MarkerUnit.Time, MarkerUnit.Time,
            MarkerUnit.Days, MarkerUnit.Days, MarkerUnit.Weeks, MarkerUnit.Weeks, MarkerUnit.Weeks };
         TimeSpan[] steps = { TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30),
            TimeSpan.FromHours(1), TimeSpan.FromHours(3), TimeSpan.FromHours(6), TimeSpan.FromHours(12),
            TimeSpan.FromDays(1), TimeSpan.FromDays(2), TimeSpan.FromDays(7), TimeSpan.FromDays(14), TimeSpan.FromDays(28) };
         // The smallest step wins whose spacing reaches the width of a label for the first time
         // plus 10 pixels; the last step is taken when none does. Example at about 16.6 seconds
         // per pixel with 30-pixel labels: 1 and 5 minutes give about 4 and 18 pixels, 15 minutes
         // about 54, so 15 minutes is chosen.
         int choice = 0;
         while (choice < steps.Length - 1 &&
            steps[choice].TotalSeconds * pixelsPerSecond <
               graphics.MeasureString(TimeScaleLabel(units[choice], first), m_timeScaleFont).Width + DpiScaleX(10))
         {
            choice++;
         }
         MarkerUnit markerUnit = units[choice];
         TimeSpan step = steps[choice];

         // The first tick falls on a whole step: 10:07 with a 15 minute step gives 10:15.
         DateTime tick = RoundUpTime(markerUnit, first);
         // Hour steps align the same way: a 3-hour step from 10:07 rounds to 11:00 and moves on to
         // 12:00. Day and week steps keep RoundUpTime's midnight or Sunday.
         while ((markerUnit == MarkerUnit.Seconds && tick.Minute % step.Minutes != 0) ||
            (markerUnit == MarkerUnit.Time && tick.Hour % step.Hours != 0))
         {
            tick = tick.Add(markerUnit == MarkerUnit.Seconds ? TimeSpan.FromMinutes(1) : TimeSpan.FromHours(1));
         }

         List<Point> tickPoints = new List<Point>();
         List<string> tickLabels = new List<string>();
         // Ticks are placed every step before the last point; the loop stops at the first label
         // that would cross the line's right edge, so no later tick is drawn either.
         for (; tick < last; tick = tick.Add(step))
         {
            string label = TimeScaleLabel(markerUnit, tick);
            int x = rectangle.X + DpiScaleX(1) + (int)((tick - first).TotalSeconds * pixelsPerSecond);
            // A label that would run past the end of the time line is left out.
            if (x + graphics.MeasureString(label, m_timeScaleFont).Width / 2 > rectangle.Right)
            {
               break;
            }
            tickPoints.Add(new Point(x, rectangle.Y + rectangle.Height));
            tickLabels.Add(label);
         }
         points = tickPoints.ToArray();
         labels = tickLabels.ToArray();
      }

      /// <summary>
      /// A tick's label: its time for minute and hour steps, its day for day steps, its date for
      /// week steps.
      /// </summary>
      private static string TimeScaleLabel(MarkerUnit markerUnit, DateTime time)
      {
         // Day labels give a short weekday and day number, week labels a short month and day, both
         // in the current culture.
         switch (markerUnit)
         {
            case MarkerUnit.Days:
               return time.ToString("ddd d");
            case MarkerUnit.Weeks:
               return time.ToString("MMM d");
            default:
               return time.ToShortTimeString();
         }
      }

      /// <summary>
      /// Scans the view for shown points whose 3-pixel span from the marker's X holds the drag
      /// position; the highest such index wins, and if none does the previous value stays.
      /// </summary>
      private void SetLastHoveredValue()
      {
         for (int index = FirstIndex;
            index <= LastIndex;
            index++)
         {
            if (m_pointsInTimeState[index] != PointInTimeState.SelectionDoesNotExist)
            {
               if (m_mouseLocation.X >= m_points[index].X &&
                   m_mouseLocation.X < m_points[index].X + DpiScaleX(3))
               {
                  m_lastHoveredValue = index;
               }
            }
         }
      }

      /// <summary>
      /// Picks the shown point in the view closest in X to the drag position; ties keep the lower
      /// index, and 0 is returned if every point is hidden. Example: markers at 100, 150 and 300
      /// with the pointer at 220 give distances 120, 70 and 80, so index 1.
      /// </summary>
      private int NearestValue()
      {
         int nearestIndex = 0;
         int nearestDistance = -1;

         for (int index = FirstIndex;
            index <= LastIndex;
            index++)
         {
            if (m_pointsInTimeState[index] != PointInTimeState.SelectionDoesNotExist)
            {
               int distance = Math.Abs(m_points[index].X - m_mouseLocation.X);
               if (nearestDistance == -1 || distance < nearestDistance)
               {
                  nearestDistance = distance;
                  nearestIndex = index;
               }
            }
         }

         return nearestIndex;
      }

      private void StartTest()
      {
         // The test gets this bar and runs until StopTest.
         m_stressTest = new StressTest(this);
         m_stressTest.Start();
         m_testRunning = true;
      }

      private void StopTest()
      {
         m_stressTest.Stop();
         m_testRunning = false;
      }

      /// <summary>
      /// Turns the selection's pixel span into [first, last] indices over the markers on screen.
      /// First is the marker at or right of the left edge; last is the marker before the first one
      /// at or right of the right edge, or the final marker when the edge passes it, stepping back
      /// once more if that marker is now.
      /// </summary>
      private void RectangleToView()
      {
         Trace.TraceInformation("RectangleToView: " + m_selection.ToString());

         m_view = new int[2];

         // lastPoint is the previous marker on screen, so each test covers the gap up to the
         // current marker. Example: markers at 20, 100, 200 and 300 (now) and a selection from 90
         // to 250 give [1, 2]. An edge exactly on a marker matches two gaps and the later one
         // wins.
         Point lastPoint = new Point(0, 0);

         // Iterate
         for (int i = 0; i < m_points.Length; i++)
         {
            if (m_points[i] != c_nullPoint)
            {
               if (m_selection.X >= lastPoint.X &&
                  m_selection.X <= m_points[i].X)
               {
                  m_view[0] = i;
               }

               if (m_selection.Right >= lastPoint.X &&
                  m_selection.Right <= m_points[i].X)
               {
                  m_view[1] = i-1;
               }

               if (IsLastPoint(i))
               {
                  if (m_selection.Right >= m_points[i].X)
                  {
                        // Now! So select the one just before
                        if (i < m_pointsInTime.Length &&
                           m_pointsInTime[i] == DateTime.MaxValue)
                        {
                           m_view[1] = i-1;
                        }
                        // just in case
                        else
                        {
                           m_view[1] = i;
                        }
                  }
               }

               lastPoint = m_points[i];
            }
         }

         Trace.TraceInformation(
            "View is " + m_view[0].ToString() + " " + m_view[1].ToString());

         // Invalid
         if (!IsViewValid())
         {
            // A selection over fewer than two markers leaves first not below last, and an
            // untouched slot stays 0; such a pair is dropped, and IsViewValid has already told the
            // owner to zoom out.
            m_view = null;
         }

         // Debugging
         if (m_view != null)
         {
            Trace.TraceInformation(
               "Rectangle to view: " +
               m_view[0] + " " +
               m_view[1]);
         }
         else
         {
            Trace.TraceInformation(
               "View is null");
         }
      }

      /// <summary>
      /// Finds the last marker not at the null point, the right end of what is on screen; -1 if
      /// there is none.
      /// </summary>
      private bool IsLastPoint(int index)
      {
         int lastIndex = m_points.Length - 1;
         for ( ; 
            lastIndex >= 0;
            lastIndex--)
         {
            if (m_points[lastIndex] != c_nullPoint)
            {
               break;
            }
         }

         return index == lastIndex;
      }

      //
      // This method can only be called when m_view != null
      // It recomputes the view the times have changed
      // and new points 
      private void RecomputeView(DateTime[] pointsInTime)
      {
         // Keeps the same times in view after the points change by looking up the old first and
         // last times by exact value in the new array. Example: times found at 5 and 9 give [5,
         // 9]; a missing first time widens the view to index 0, a missing last time leaves 0 and
         // the view is dropped.
         if (!IsViewValid())
         {
            return;
         }

         DateTime first = m_pointsInTime[m_view[0]];
         DateTime last = m_pointsInTime[m_view[1]];

         m_view = new int[2];

         // Iterate
         int index = 0;
         foreach (DateTime time in pointsInTime)
         {
            if (first == time)
            {
               m_view[0] = index;
            }

            if (last == time)
            {
               m_view[1] = index;
            }

            index ++;
         }

         // Invalid
         if (!IsViewValid())
         {
            m_view = null;
         }
      }

      private void SetValueInView()
      {
         if (m_view != null)
         {
            bool update = false;
            int index = m_value;

            // Example: view [4, 8] with index 2, point 4 hidden and 5 shown moves the index to 5;
            // if no point in the view is shown the owner is told to zoom out and the index is left
            // as it is.
            if (index < m_view[0])
            {
               index = m_view[0];
               while (
                  index <= m_view[1] &&
                  m_pointsInTimeState[index] ==
                  PointInTimeState.SelectionDoesNotExist)
               {
                  index ++;
               }
               if (index > m_view[1])
               {
                  m_timeTraveler.ZoomOutNotification(false);
                  return;
               }
               m_value = index;
               update = true;
            }

            // Only one of the two branches can move the index, since a raised index is already
            // within the view.
            if (index > m_view[1])
            {
               index = m_view[1];
               while (
                  index >= m_view[0] &&
                  m_pointsInTimeState[index] ==
                  PointInTimeState.SelectionDoesNotExist)
               {
                  index --;
               }
               if (index < m_view[0])
               {
                  m_timeTraveler.ZoomOutNotification(false);
                  return;
               }
               m_value = index;
               update = true;
            }

            if (update)
            {
               // Needed by the sibling widgets: the table
               m_timeTraveler.SettingTimeNavigationTrackBar = true;
               OnValueChanged(EventArgs.Empty);
               Invalidate();
            }
         }
         else
         {
            // Without a view the index is only clamped to the last point.
            if (m_value > (m_pointsInTime.Length - 1))
            {
               m_value = (m_pointsInTime.Length - 1);
            }
         }
      }

      private bool IsInView(int index)
      {
         if (m_view == null)
         {
            // Without a view every index counts as in view.
            return true;
         }

         return index >= m_view[0] && index <= m_view[1];
      }

      private bool IsVisible(int index)
      {
         if (index < 0 || index > m_pointsInTime.Length - 1)
         {
            return false;
         }

         if (!IsInView(index))
         {
            return false;
         }

         return m_pointsInTimeState[index] != 
            PointInTimeState.SelectionDoesNotExist;
      }

      /// <summary>
      /// A view is valid when both ends index m_pointsInTime and first is below last, so [3, 3] is
      /// not. Checking has side effects: an invalid view makes the owner zoom out and is cleared,
      /// so reading FirstPointInTime, LastPointInTime, FirstIndex or LastIndex can drop the view.
      /// </summary>
      private bool IsViewValid()
      {
         // Invalid
         if (m_view != null)
         {
            if (
               m_view[0] < m_pointsInTime.Length &&
               m_view[1] < m_pointsInTime.Length &&
               m_view[0] >= 0 &&
               m_view[1] > 0 &&
               m_view[0] < m_view[1])
            {
               return true;
            }

            m_timeTraveler.ZoomOutNotification(true);
         }
         ResetView();
         return false;
      }

      private DateTime FirstPointInTime
      {
         get 
         { 
            if (IsViewValid())
            {
               return m_pointsInTime[m_view[0]];
            }
            return m_pointsInTime[0];
         }
      }

      private DateTime LastPointInTime
      {
         get
         {
            if (IsViewValid())
            {
               return m_pointsInTime[m_view[1]];
            }
            // Without a view the scale ends at the current clock time rather than MaxValue, so a
            // real span is measured.
            return DateTime.Now;
         }
      }

      private int FirstIndex
      {
         get 
         { 
            if (IsViewValid())
            {
               return m_view[0];
            }
            return 0;
         }
      }

      private int LastIndex
      {
         get
         {
            if (IsViewValid())
            {
               return m_view[1];
            }
            // Without a view the last index comes from the markers of the last paint, not from
            // m_pointsInTime.
            return m_points.Length - 1;
         }
      }

      /// <summary>
      /// Used as the time line's X offset and as the marker row's offset above the line's bottom.
      /// </summary>
      private const int c_timelinePosX = 16;

      private ZenbeRix.ActivationState m_state;
      private ITimeTraveler m_timeTraveler;

      /// <summary>
      /// Ends with DateTime.MaxValue for now; m_pointsInTimeState has the same length.
      /// </summary>
      private DateTime[] m_pointsInTime;
      private DateTime[] m_fileVersionTimes;
      /// <summary>
      /// In ComputeTimeScalePoints, Seconds takes the minute steps and Time the hour steps.
      /// </summary>
      private enum MarkerUnit
      {
         Weeks,
         Days,
         Time,
         Seconds
      }
      /// <summary>
      /// Some names share a value: DarkBlue and SelectionHasChanged are 1, LightGreen and
      /// RestorePoint 2, LightLightBlue and SelectionDoesNotExist 4, so each pair compares equal.
      /// SelectionDoesNotExist marks points that are neither shown nor selectable.
      /// </summary>
      public enum PointInTimeState
      {
         LightBlue = 0,
         DarkBlue = 1,
         LightGreen = 2,
         DarkGreen = 3,
         SelectionHasChanged = 1,
         RestorePoint = 2,
         LightLightBlue = 4,
         SelectionDoesNotExist = 4,
         LightLightGreen = 6
      }
      private PointInTimeState[] m_pointsInTimeState;
      private SnapshotInformation[] m_snapshots;
      private List<Control> m_slaveControls =
         new List<Control>();
      /// <summary>
      /// Null, or [first, last] indices into m_pointsInTime with first below last.
      /// </summary>
      private int[] m_view = null;
      /// <summary>
      /// Marker positions from the last paint, parallel to m_pointsInTime; c_nullPoint marks
      /// entries outside the view.
      /// </summary>
      private Point[] m_points = null;
      private int m_value = 0;
      private bool m_thumbInMotion = false;
      /// <summary>
      /// The last left press, then the clamped drag position while the thumb moves.
      /// </summary>
      private Point m_mouseLocation;
      /// <summary>
      /// Updated on every move, with or without a button, for the context menu's hit test.
      /// </summary>
      private Point m_realTimeMouseLocation;
      private Rectangle m_timeLineRectangle;
      private readonly Point c_nullPoint = new Point(-1,-1);
      private int m_lastHoveredValue = 0;
      private enum MouseDirection { LeftToRight, RightToLeft }
      /// <summary>
      /// At most one of these two rates is non-zero after ComputeTimeScalePoints.
      /// </summary>
      private double m_nbSecondsPerPixel;
      private long m_nbPixelsPerSecond;
      private int m_timeMarkerWithFocus = -1;
      /// <summary>
      /// The marker under the pointer when the context menu opened; the menu actions use it.
      /// </summary>
      private int m_tickIndex = -1;
      private int m_pitSelection = -1;
      private Size m_lastSize = new Size(0, 0);
      private readonly Font m_timeScaleFont = 
         new Font("Segoe UI", 7, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
      private DpiScale m_dpiScale = null;
      private LinkLabel m_activationLabel;
      private readonly Font l_titleFont =
         new Font("Segoe UI",9,FontStyle.Regular,GraphicsUnit.Point, ((System.Byte)(0)));
      private Color l_darkBlue = Color.FromArgb(0,0,181);
      
      private Mutex m_pointsInTimeStateMutex;
      private string m_titleText;

      private ContextMenuStrip m_contextMenu;

      private TraceForm m_traceForm;
      private bool m_testRunning = false;
      private StressTest m_stressTest;
      /// <summary>
      /// s_nullRectangle means no selection is in progress.
      /// </summary>
      private Rectangle m_selection = s_nullRectangle;
      // Where the zoom selection was started: its fixed end as the mouse moves.
      private int m_selectionStart;
      /// <summary>
      /// Shared lookup for menu texts, tooltips and messages; menu actions match item text against
      /// its substrings.
      /// </summary>
      protected static ComponentResourceManager s_resources = new ComponentResourceManager(typeof(TimeTraveler));

      /// <summary>
      /// Error Tolerant programming
      /// </summary>
      private void ReportError(string error)
      {
         // Write the details to the log file.
         Trace.TraceError(error);
         // Write the details to the event log.
         EventLog.WriteEntry(s_resources.GetString("ProductName"), error, EventLogEntryType.Error);
      }

      /// <summary>
      /// Compared by value, so any rectangle equal to it counts as no selection.
      /// </summary>
      private static Rectangle s_nullRectangle = new Rectangle(-1, -1, 0, 0);

      /// <summary>
      /// Delegate type for the BeginInvoke in Increment.
      /// </summary>
      public delegate void InvokeDelegate();
   }
}
