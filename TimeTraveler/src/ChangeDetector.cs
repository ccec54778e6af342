/*
 * Runs a background thread that finds the points in time at which a selected file changed, then
 * hands the result to a TimeTravelerBar. Callers call Start once and then Invalidate on each new
 * selection; Invalidate copies the data under a lock and signals an AutoResetEvent that wakes Run.
 * Run takes its own copy, bisects the timeline by comparing the file's write and creation times in
 * each snapshot, then marks states and pushes them to the bar. Scans poll the event without
 * blocking and re-set it on new data, so Run restarts; Stop sets a flag and signals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;

namespace TimeTraveler
{
	// ChangeDetector detects the time-points at which selections might have changed
	public class ChangeDetector
	{
		/// <summary>
		/// The thread is created here but does not run until Start is called.
		/// </summary>
		public ChangeDetector( ref TimeTravelerBar timeTravelerBar, MessagePublisher messagePublisher, ITimeTraveler historyObserver, ref TraceForm traceForm )
		{
			m_timeTravelerBar = timeTravelerBar;
			m_messagePublisher = messagePublisher;
			m_historyObserver = historyObserver;
			m_timeGateway = new TimeGateway();
			m_thread = new Thread( new ThreadStart( Run ) );
			m_thread.Name = "ChangeDetector";
			m_newSelection = new AutoResetEvent( false );
		}

		// DisplayFileVersionTimes
		public bool DisplayFileVersionTimes
		{
			get
			{
				return m_displayFileVersionTimes;
			}
			set
			{
				m_displayFileVersionTimes = value;
			}
		}

		// Invalidate
		public void Invalidate( string path, string drive, ArrayList pointsInTime, TimeTravelerBar.PointInTimeState[] pointsInTimeState, SnapshotInformation[] snapshots, int[] view )
		{
			// This runs on the caller's thread. The lock pairs with GetNewData, so Run never sees
			// a half-written set of m_new* fields, even though the event is signalled before the
			// snapshots and view are stored.
			lock ( this )
			{

				Trace.TraceInformation( "ChangeDetector() Invalidate: " + path );

				// copy new info
				m_newPath = path;
				m_newDrive = drive;
				// The points and states are cloned so the caller can keep changing its own
				// collections; snapshots and view are kept by reference.
				m_newPointsInTime = ( ArrayList ) pointsInTime.Clone();
				
				m_newPointsInTimeState = ( TimeTravelerBar.PointInTimeState[] ) pointsInTimeState.Clone();

				m_newSelection.Set();
				m_newSnapshots = snapshots;

				// view
				m_newView = view;
			}
		}

		// GetNewData
		private void GetNewData()
		{
			// Run and the scan methods read only these copies, so Invalidate can overwrite the
			// m_new* fields while a scan is in progress.
			lock ( this )
			{
				m_path = m_newPath;
				m_drive = m_newDrive;
				m_pointsInTime = ( ArrayList ) m_newPointsInTime.Clone();
				m_pointsInTimeState = ( TimeTravelerBar.PointInTimeState[] ) m_newPointsInTimeState.Clone();
				m_snapshots = m_newSnapshots;

				// view
				m_view = m_newView;
			}
		}

		// Start
		public void Start()
		{
			m_thread.Start();
		}

		// Stop
		public void Stop()
		{
			// The flag is set before the event, so Run sees it in its loop condition as soon as it
			// wakes and exits.
			m_shutdown = true;
			m_newSelection.Set();
		}

		/// <summary>
		/// A pair of timeline indices being scanned. Empty is true when the two meet, which is how
		/// ScanTimelineForChanges ends.
		/// </summary>
		struct Interval
		{
			public Interval(int start, int end)
			{
				m_start = start;
				m_end = end;
			}

			public int Start
			{
				get
				{
					return m_start;
				}
				set
				{
					m_start = value;
				}
			}

			public int End
			{
				get
				{
					return m_end;
				}
				set
				{
					m_end = value;
				}
			}

			public bool Empty()
			{
				if ( m_start == m_end ) return true;

				return false;
			}

			private int m_start;
			private int m_end;
		}

		/// <summary>
		/// Cached times for one timeline index. DateTime.MinValue in a time field means that time
		/// has not been read yet, and m_nonexistent marks a snapshot in which the file was missing.
		/// </summary>
		struct Point
		{
			public DateTime m_creationTime;
			public DateTime m_lastModifiedTime;
			public string m_path;
			public bool m_nonexistent;
		}

		/// <summary>
		/// Collects each run of equal, known last-write times once, in timeline order and converted
		/// to local time; a counting pass sizes the array exactly before the filling pass. Example:
		/// MinValue, A, A, B, A gives A, B, A, because only consecutive repeats collapse.
		/// </summary>
		private DateTime[] getFileVersionTimes( ref Point[] points )
		{
			uint numVersions = 0;
			DateTime last = DateTime.MinValue;
			for ( uint pointIndex = 0; pointIndex < points.Length; ++pointIndex )
			{
				if (( points[ pointIndex ].m_lastModifiedTime != DateTime.MinValue ) &&
					( points[ pointIndex ].m_lastModifiedTime != last ))
				{
					last = points[ pointIndex ].m_lastModifiedTime;
					++numVersions;
				}
			}
			DateTime[] dates = new DateTime[ numVersions ];
			uint i = 0;
			last = DateTime.MinValue;
			for ( uint pointIndex = 0; pointIndex < points.Length; ++pointIndex )
			{
				if (( points[ pointIndex ].m_lastModifiedTime != DateTime.MinValue ) &&
					( points[ pointIndex ].m_lastModifiedTime != last ))
				{
					last = points[ pointIndex ].m_lastModifiedTime;
					dates[ i++ ] = points[ pointIndex ].m_lastModifiedTime.ToLocalTime();
				}
			}
			return dates;
		}

		bool IsViewValid()
		{
			// A view is a pair of timeline indices, start and end; anything else means the whole
			// timeline is scanned.
			if (( m_view != null ) && ( m_view.Length == 2 )) return true;

			return false;
		}

		// Run
		private void Run()
		{
			Trace.TraceInformation( "Entering ChangeDetector Run()" );

			// Blocks until Invalidate or Stop signals. After Stop the flag ends the loop without
			// processing anything.
			while ( m_newSelection.WaitOne() && !m_shutdown )
			{
				try
				{
					m_messagePublisher.Busy( true );

					GetNewData();
					Interval interval;
					// view
					if ( IsViewValid() )
					{
						interval = new Interval( m_view[ 0 ], m_view[ 1 ] );
					}
					else
					{
						// Default span runs from the first point to the last, and the last entry
						// of m_pointsInTime is the live file.
						interval = new Interval( 0, m_pointsInTime.Count - 1 );
					}

					Point[] points = null;
					string localPath = TimePath.DemanglePathFromExplorer( m_path );

					// tracing
					Trace.TraceInformation( "Change detector is processing " + localPath, "ChangeDetector.run()"  );

					// Only a finished scan updates the bar. An interrupted or failed scan returns
					// false and the loop waits again; if new data arrived, the scan has already
					// re-set the signal.
					if ( ScanTimelineForChanges( ref localPath, interval, ref points ) )
					{
						// The newest point is marked changed whenever a scan finishes.
						m_pointsInTimeState[ m_pointsInTime.Count-1 ] = TimeTravelerBar.PointInTimeState.SelectionHasChanged;

						// Walks back from the interval end, marking the newest index of each older
						// version. Points still at MinValue lay inside a span the bisection found
						// unchanged, so they keep the expected time. Example: times T1,T1,T2,T2,T2
						// at 0..4 mark only index 1.
						var modifiedExpected = points[ interval.End ].m_lastModifiedTime;

						for ( int index = interval.End - 1 ; index >= interval.Start; index-- )
						{
							if ( points[ index ].m_nonexistent )
							{
								m_pointsInTimeState[ index ] = TimeTravelerBar.PointInTimeState.SelectionDoesNotExist;
							}
							else if (( points[ index ].m_lastModifiedTime == DateTime.MinValue ) ||
										  ( points[ index ].m_lastModifiedTime == modifiedExpected ))
							{
								// Nothing to do here
							}
							else
							{
								SetSelectionChanged( index );
								modifiedExpected = points[ index ].m_lastModifiedTime;
							}
						}

						// error check view
						if ( IsViewValid() )
						{
							if ( ScanNewestNeighborsForChange( localPath, m_view[ 1 ] ) )
							{
								SetSelectionChanged( m_view[ 1 ] );
							}
						}


						DateTime[] converted;
						ConversionUtilities.ConvertPointsInTime( ref m_pointsInTime, out converted );
						m_timeTravelerBar.SetPointsInTime( converted, m_pointsInTimeState, m_snapshots );

						// Version?
						if ( m_displayFileVersionTimes )
						{
							m_timeTravelerBar.FileVersionTimes = getFileVersionTimes( ref points );
						}
						else
						{
							// No dates means turn off version mode
							m_timeTravelerBar.FileVersionTimes = null;
						}

						m_timeTravelerBar.TitleText = System.IO.Path.GetFileName( localPath );

						m_timeTravelerBar.Invalidate();
					}
					m_messagePublisher.Busy( false );
				}
				catch ( Exception exception )
				{
					m_messagePublisher.Busy( false );
					ReportError( string.Format( s_resources.GetString( "LogException" ), exception.ToString() ) );
				}
			}
			Trace.TraceInformation( "Exiting ChangeDetector Run()" );
		}

		// SetSelectionChanged
		private void SetSelectionChanged( int index )
		{
			// A restore point that also changed gets the DarkGreen state, so it keeps a state of
			// its own instead of becoming plain SelectionHasChanged.
			if ( m_pointsInTimeState[ index ] == TimeTravelerBar.PointInTimeState.RestorePoint )
			{
        m_pointsInTimeState[index] = TimeTravelerBar.PointInTimeState.DarkGreen;
      }
			else
			{
				m_pointsInTimeState[ index ] = TimeTravelerBar.PointInTimeState.SelectionHasChanged;
			}
		}

		// moveInterval
		private void moveInterval( ref Stack<Interval> stack, ref Interval interval )
		{
			// Takes the next pending span from the stack. With none left, the interval is
			// collapsed so that Empty ends the scan.
			if ( stack.Count != 0 )
			{
				interval = stack.Pop();
			}
			else
			{
				interval.Start = interval.End;
			}
		}

		// This is unchanged from GetLastWriteTime(), but it make it more maintainable
		// with subsequent changes to the cache.
		private string GetPiTPath( int index )
		{
			// The mount point is fetched once, with the index of the first call, and reused for
			// every later index.
			if ( m_mountPoint == null )
			{
				m_mountPoint = m_timeGateway.GetMountPoint( null, index, m_messagePublisher );
			}

			// The path is made of the mount point, the drive's first character plus "$", then an
			// "@GMT-" folder named by the point's UTC time. It ends with a separator so the local
			// path can be appended.
			string path = m_mountPoint;
			path += Path.DirectorySeparatorChar;
			path += m_drive.Substring( 0, 1 );
			path += "$";
			path += Path.DirectorySeparatorChar;
			DateTime dt = ( DateTime ) m_pointsInTime[ index ];
			// Convert to UTC - the Point-in-Times are also expressed in UTC. The small time difference 
			// is negligible as the Points-in-Times are in increments of 1 second.
			dt = dt.ToUniversalTime();
			// yyyy.MM.dd-HH.mm.ss
			path += "@GMT-";
			path += dt.ToString( "yyyy'.'MM'.'dd'-'HH'.'mm'.'ss" );
			path += Path.DirectorySeparatorChar;

			return path;
		}

		// PointInTimePath
		private bool PointInTimePath( int index, ref Point point )
		{
			// If the snapshot folder already exists it is used directly; otherwise TimeGateway
			// mounts the point and returns its path through point.m_path.
			string path = GetPiTPath( index );

			// Acceleration
			if ( Directory.Exists( path ) )
			{

				Trace.TraceInformation( path + " exists", Tracer.TraceType.Debug );

				point.m_path = path;
			}
			else
			{
				// Get the path to the time point
				if ( !m_timeGateway.MountPointInTime( index, m_drive, m_pointsInTime, m_historyObserver, ref point.m_path, m_messagePublisher, false/*throwup*/ ) )
				{
					ReportError( "Failed to get mount point" );
					return false;
				}
			}

			return true;
		}

		// GetLastWriteTime
		private bool GetLastWriteTime( int index, ref string localPath, ref Point point, bool getCreationTime )
		{
			// The read is skipped when the requested field already holds something other than
			// MinValue, so repeated calls for one Point cost no file access.
			Trace.TraceInformation( "GetLastWriteTime for index " + index );

			// cache: each time is read once, when it is first asked for
			if ( getCreationTime ? point.m_creationTime == DateTime.MinValue : point.m_lastModifiedTime == DateTime.MinValue )
			{
				// This is optimized for the current file
				if ( index == m_pointsInTime.Count - 1 )
				{
					// The newest index is the live file, so it is read from the drive itself
					// rather than from a snapshot.
					point.m_path = m_drive;
					point.m_path += ":/";
				}
				else if ( !PointInTimePath( index, ref point ) )
				{
					return false;
				}

				// Get last write time
				string path = point.m_path + localPath;
				try
				{
					if ( !getCreationTime )
					{
						// For a missing file, GetLastWriteTimeUtc returns the file-system minimum
						// rather than throwing. That case is stored as m_nonexistent with a write
						// time of MinValue, so the bisection steps past it. Creation is set to
						// MaxValue, so a later creation-time request is not read again.
						point.m_lastModifiedTime = File.GetLastWriteTimeUtc( path );
						// non-existent file handling
						if ( point.m_lastModifiedTime == c_fileSystemMinValue )
						{
							point.m_nonexistent = true;
							point.m_lastModifiedTime = DateTime.MinValue;
							point.m_creationTime = DateTime.MaxValue;
						}
					}
					else
					{
						point.m_creationTime = File.GetCreationTimeUtc( path );
					}
				}
				catch ( Exception exception )
				{
					// On failure the error is reported and false is returned;
					// ScanTimelineForChanges stops if the read at the interval start fails.
					ReportError( string.Format( s_resources.GetString( "LogGetLastWriteTime" ), exception.ToString() + "\npath is " + path ) );
					return false;
				}
			}
			return true;
		}

		// ScanNewestNeighborsForChange
		private bool ScanNewestNeighborsForChange( string localPath, int start )
		{
			// Compares the view end with each newer point, up to the live file, on both write and
			// creation time, and returns true at the first difference. New Points are used here,
			// so none of the scan's cached values are reused.
			Point startPoint = new Point();
			if ( !GetLastWriteTime( start, ref localPath, ref startPoint, false ) )
			{
				Trace.TraceWarning( "Failed to get creation time", "ChangeDetector.ScanNewestNeighborsForChange()", Tracer.TraceType.Error );
				return false;
			}

			if ( !GetLastWriteTime( start, ref localPath, ref startPoint, true ) )
			{
				Trace.TraceWarning( "Failed to get creation time in ChangeDetector.ScanNewestNeighborsForChange()" );
				return false;
			}

			// Walk backwards - we start at 'start + 1' which is the 'start' of the new changed selection time travel bar
			for ( int timelineIndex = start + 1; timelineIndex < m_pointsInTime.Count; ++timelineIndex )
			{
				// Check for new data
				if ( m_newSelection.WaitOne( TimeSpan.Zero, false ) )
				{
					// The consumed signal is set again so that Run wakes for the new data.
					m_newSelection.Set();
					Trace.TraceWarning( "Interrupt: new data has arrived in ChangeDetector.ScanNewestNeighborsForChange()" );
					return false; // be sure to return as subsequent code assumes loop completion
				}

				Point neighborPoint = new Point();
				if ( !GetLastWriteTime( timelineIndex, ref localPath, ref neighborPoint, false ) || !GetLastWriteTime( timelineIndex, ref localPath, ref neighborPoint, true ) )
				{
					Trace.TraceWarning( "Failed to get creation time in ChangeDetector.ScanNewestNeighborsForChange()" );
					return false;
				}

				if ( startPoint.m_lastModifiedTime != neighborPoint.m_lastModifiedTime || startPoint.m_creationTime != neighborPoint.m_creationTime )
				{
					return true;
				}
			}

			return false;
		}

		// ScanTimelineForChanges
		private bool ScanTimelineForChanges( ref string localPath, Interval interval, ref Point[] points )
		{
			bool result = true;
			// Sized End + 1 so entries are indexed directly by timeline index; entries below Start
			// are never read.
			points = new Point[ interval.End + 1 ];
			Stack<Interval> stack = new Stack<Interval>();
			// Bisection: a span whose two ends share both write and creation times is taken as
			// unchanged and not looked into. Otherwise it is halved and the upper half is pushed
			// for later. Example: 0..8 pushes 4..8 and continues with 0..4.
			while ( !interval.Empty() )
			{
				if ( m_newSelection.WaitOne( TimeSpan.Zero, false ) )
				{
					m_newSelection.Set();
					result = false;
					Trace.TraceWarning( "Interrupt: new data has arrived in ", "ChangeDetector.ScanTimelineForChanges()" );
					break;
				}

				// Check the ends of the interval
				if ( !GetLastWriteTime( interval.Start, ref localPath, ref points[ interval.Start ], false ) )
				{
					result = false;
					break; // break out so we can return below...
				}

				// A point where the file is missing reads as MinValue at the start, so the start
				// moves forward to the first point where the file exists.
				if ( points[ interval.Start ].m_lastModifiedTime == DateTime.MinValue )
				{
					++interval.Start;
				}
				else
				{
					GetLastWriteTime( interval.End, ref localPath, ref points[ interval.End ], false );
					// In the same way, the end moves back past points where the file is missing.
					if ( points[ interval.End ].m_lastModifiedTime == DateTime.MinValue )
					{
						--interval.End;
					}
					else
					{
						// Check for mid interval change
						bool intervalMoved = false;
						if ( points[ interval.Start ].m_lastModifiedTime == points[ interval.End ].m_lastModifiedTime )
						{
							GetLastWriteTime( interval.Start, ref localPath, ref points[ interval.Start ], true );
							GetLastWriteTime( interval.End, ref localPath, ref points[ interval.End ], true );
							if ( points[ interval.Start ].m_creationTime == points[ interval.End ].m_creationTime )
							{
								moveInterval( ref stack, ref interval );
								intervalMoved = true;
							}
						}

						if ( !intervalMoved )
						{
							// Adjacent ends give mid 0, meaning there is nothing between them to
							// examine, so the next pending span is taken.
							int mid = ( interval.End - interval.Start ) / 2;
							if ( mid == 0 )
							{
								moveInterval( ref stack, ref interval );
							}
							else
							{
								mid += interval.Start;
								Interval split = new Interval( mid, interval.End );
								stack.Push( split );
								interval.End = mid;
							}
						}
					}
				}
			}
			return result;
		}

		// ReportError
		private void ReportError( string message )
		{
			// Errors are written both to the trace and to the application event log under the
			// product name.
			Trace.TraceError( message );
			EventLog.WriteEntry( s_resources.GetString( "ProductName" ), message );
		}

		private TimeTravelerBar m_timeTravelerBar;
		private MessagePublisher m_messagePublisher;
		private ITimeTraveler m_historyObserver;
		private TimeGateway m_timeGateway;
		private Thread m_thread;

		/// <summary>
		/// Signalled by Invalidate and Stop, waited on by Run, and polled without blocking during
		/// scans.
		/// </summary>
		private AutoResetEvent m_newSelection;
		/// <summary>
		/// The timeline as DateTime entries, with the live file as the last entry.
		/// </summary>
		private ArrayList m_pointsInTime;
		private TimeTravelerBar.PointInTimeState[] m_pointsInTimeState;
		private string m_path;
		private string m_drive;
		private string m_mountPoint;
		private SnapshotInformation[] m_snapshots;
		private bool m_displayFileVersionTimes;
		private bool m_shutdown;

		/// <summary>
		/// Pending copies written by Invalidate on the caller's thread and read by GetNewData under
		/// the same lock.
		/// </summary>
		private ArrayList m_newPointsInTime;
		private TimeTravelerBar.PointInTimeState[] m_newPointsInTimeState;
		private string m_newPath;
		private string m_newDrive;
		private SnapshotInformation[] m_newSnapshots;
		// view
		private int[] m_view;
		private int[] m_newView;

		/// <summary>
		/// The value File.GetLastWriteTimeUtc reports for a missing file.
		/// </summary>
		readonly private DateTime c_fileSystemMinValue = new DateTime( 1601, 1, 1, 0, 0, 0 );

		/// <summary>
		/// Supplies the localized log messages and the name used as the event-log source.
		/// </summary>
		static private ComponentResourceManager s_resources = new ComponentResourceManager( typeof( TimeTraveler ) );
	}
}
