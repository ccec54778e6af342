/*
 * Records, for each drive and snapshot, how the snapshot's size changes over time, and keeps that
 * history in Statistics.xml under the install path. Run, on a background thread, loads the file,
 * installs a FileSystemWatcher on each volume's System Volume Information folder and runs a first
 * Gather. Each watcher event calls Gather, which asks TimeConnector for the drive's snapshots,
 * appends their sizes, prunes vanished snapshots and rewrites the file. GetSnapshotStatistics
 * serves the recorded series to the gateway. All shared state is guarded by lock(this), and Stop
 * turns the watchers off, wakes Run and waits for its final write.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Threading;
using ZenbeRix;
using System.Xml;
using System.Xml.Schema;

namespace TimeInformation
{
    public class Statistics
    {
        /// <summary>
        /// Keyed drive letter, then snapshot id, then timestamp, holding the size. Read replaces
        /// it, Gather changes it and GetSnapshotStatistics reads it, all under lock(this).
        /// </summary>
        Data m_data;
        Thread m_thread;
        /// <summary>
        /// Run waits on this event. Stop sets m_shutdown before signalling, so the loop in Run sees
        /// the flag when it wakes.
        /// </summary>
        AutoResetEvent m_shutdownEvent;
        bool m_shutdown;
        /// <summary>
        /// Set while a Gather pass is running; a second Gather that reaches the lock meanwhile
        /// returns at once instead of running another pass.
        /// </summary>
        bool m_gathering;

        /// <summary>
        /// Both dictionaries are keyed by a one-character drive string such as "C". m_volumes maps
        /// that key to the volume name that TimeConnector expects. Both stay null until Run finds
        /// at least one volume.
        /// </summary>
        Dictionary<string, FileSystemWatcher> m_fileWatchers;
        Dictionary<string, string> m_volumes;

        public Statistics()
        {
            m_data = new Data();
            m_thread = new Thread(new ThreadStart(Run));
            m_thread.Name = "Statistics";
            // As a background thread it does not keep the process alive. Stop joins it so that the
            // final Write still completes.
            m_thread.IsBackground = true;
            m_shutdownEvent = new AutoResetEvent(false);
        }

        public void Start()
        {
            m_thread.Start();
        }

        /// <summary>
        /// Watchers are disabled under the lock so that no new Gather starts. The flag is then set
        /// and Run is woken. Join returns once Run has written the file, or at once if Run already
        /// returned early. Start must have been called first, because Join on a thread that never
        /// started throws ThreadStateException.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                if (m_fileWatchers != null)
                {
                    foreach (KeyValuePair<string, FileSystemWatcher> kvp in m_fileWatchers)
                    {
                        kvp.Value.EnableRaisingEvents = false;
                    }
                }
                m_shutdown = true;
            }
            if (m_shutdownEvent != null)
            {
                m_shutdownEvent.Set();
            }
            if (m_thread != null)
            {
                m_thread.Join();
            }
        }

        /// <summary>
        /// drive is the one-letter key, not the volume name. On success the caller receives the
        /// same SortedList instance that later Gather passes keep adding to.
        /// </summary>
        public bool GetSnapshotStatistics(string drive, string snapshotId, out SortedList<DateTime, ulong> statistics)
        {
            lock (this)
            {
                statistics = null;
                if (m_data.m_diffAreas.ContainsKey(drive) && m_data.m_diffAreas[drive].ContainsKey(snapshotId))
                {
                    statistics = m_data.m_diffAreas[drive][snapshotId];
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// XmlSerializer drives this class through IXmlSerializable. It writes the &lt;Data&gt;
        /// root itself and calls WriteXml only for the children, while ReadXml must step over
        /// &lt;Data&gt; on its own.
        /// </summary>
        public class Data : IXmlSerializable
        {
            public Dictionary<string, Dictionary<string, SortedList<DateTime, ulong>>> m_diffAreas;

            public Data()
            {
                m_diffAreas = new Dictionary<string, Dictionary<string, SortedList<DateTime, ulong>>>();
            }

            public XmlSchema GetSchema()
            {
                return null;
            }

            /// <summary>
            /// Expects &lt;Data&gt;&lt;Volume name&gt;&lt;Snapshot id&gt;&lt;Stat time size/&gt;...
            /// and merges into the existing dictionaries. A repeated time key overwrites the
            /// earlier size.
            /// </summary>
            public void ReadXml(XmlReader reader)
            {
                reader.ReadStartElement("Data");

                while (reader.IsStartElement("Volume"))
                {
                    // MoveToAttribute puts the reader on the attribute so ReadContentAsString
                    // returns its value. MoveToElement then returns to the element before
                    // IsEmptyElement is checked.
                    reader.MoveToAttribute("name");
                    string volumeName = reader.ReadContentAsString();
                    if (!m_diffAreas.ContainsKey(volumeName))
                    {
                        m_diffAreas[volumeName] = new Dictionary<string, SortedList<DateTime, ulong>>();
                    }
                    // An empty <Volume/> has no end element to step past.
                    reader.MoveToElement();
                    bool empty = reader.IsEmptyElement;
                    reader.Read();
                    if (empty)
                        continue;

                    while (reader.IsStartElement("Snapshot"))
                    {
                        reader.MoveToAttribute("id");
                        string snapshotId = reader.ReadContentAsString();
                        if (!m_diffAreas[volumeName].ContainsKey(snapshotId))
                        {
                            m_diffAreas[volumeName][snapshotId] = new SortedList<DateTime, ulong>();
                        }
                        // Steps from <Snapshot> to its first child. Each <Stat> is an empty
                        // element, so the Read at the end of the inner loop moves to the next
                        // sibling, and the Read after the loop passes </Snapshot>.
                        reader.Read();
                        
                        while (reader.IsStartElement("Stat"))
                        {
                            reader.MoveToAttribute("time");
                            string dateAsString = reader.ReadContentAsString();
                            // DateTime.Parse uses the current culture, matching the
                            // culture-dependent ToString in WriteXml. Because ToString keeps only
                            // whole seconds, two stats within one second load back as a single
                            // entry.
                            DateTime date = DateTime.Parse(dateAsString);
                            reader.MoveToAttribute("size");
                            string sizeAsString = reader.ReadContentAsString();
                            m_diffAreas[volumeName][snapshotId][date] = ulong.Parse(sizeAsString);
                            reader.Read();
                        }
                        reader.Read();
                    }
                    // Passes </Volume> so the loop can test the next sibling.
                    reader.Read();
                }
             }

            /// <summary>
            /// Writes one Volume per drive, one Snapshot per id and one Stat per entry. A
            /// SortedList enumerates its entries in time order, so Stats come out ascending. The
            /// console lines are diagnostics only.
            /// </summary>
            public void WriteXml(XmlWriter writer)
            {
                Console.WriteLine("There are " + m_diffAreas.Count.ToString() + " volumes");
                foreach (KeyValuePair<string, Dictionary<string, SortedList<DateTime, ulong>>>volumePair in m_diffAreas)
                {
                    Console.WriteLine("There are " + volumePair.Value.Count.ToString() + " snapshots in " + volumePair.Key);
                    writer.WriteStartElement("Volume");
                    writer.WriteAttributeString("name", volumePair.Key);
                    foreach (KeyValuePair <string, SortedList<DateTime, ulong>>snapshotPair in volumePair.Value)
                    {
                        Console.WriteLine("There are " + snapshotPair.Value.Count.ToString() + "stats in " + snapshotPair.Key);
                        writer.WriteStartElement("Snapshot");
                        writer.WriteAttributeString("id", snapshotPair.Key);
                        foreach (KeyValuePair <DateTime, ulong>sizePair in snapshotPair.Value)
                        {
                            writer.WriteStartElement("Stat");
                            writer.WriteAttributeString("time", sizePair.Key.ToString());
                            writer.WriteAttributeString("size", sizePair.Value.ToString());
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Loads the file, installs one watcher per volume, then blocks until Stop and writes the
        /// file on the way out. If volume information fails or is empty, it returns with
        /// m_fileWatchers still null; Stop and EnableFileWatcher allow for that.
        /// </summary>
        private void Run()
        {
            Recorder.LogMessage(Recorder.Severity.Debug_Info, "Entering Statistics::Run()");
            
            // SetFileWatcher runs a first Gather synchronously, and Monitor locks are re-entrant.
            // So this block holds the lock through a 10-second sleep per volume, and queries wait
            // until setup ends.
            lock (this)
            {
                Read();
                List<VolumeInformation> volumes;
                string errorMessage;

                if (!TimeConnector.GetVolumeInformation(out volumes, out errorMessage))
                {
                    Recorder.LogMessage(Recorder.Severity.Error, "Statistics failed to get volume information: " + errorMessage);
                    return;
                }
                if (volumes == null || volumes.Count == 0)
                {
                    return;
                } 
                    
                m_fileWatchers = new Dictionary<string, FileSystemWatcher>();
                m_volumes = new Dictionary<string, string>();

                foreach (VolumeInformation volume in volumes)
                {
                    SetFileWatcher(volume);
                }
            }

            // The flag is re-checked after every wake, so a stray signal cannot end the wait
            // before Stop has set it.
            while (!m_shutdown)
            {
                m_shutdownEvent.WaitOne();
            }
            // The final write happens after Stop has disabled the watchers, so no Gather can
            // change m_data meanwhile.
            lock (this)
            {
                Write();
            }
            Recorder.LogMessage(Recorder.Severity.Debug_Info, "Exiting Statistics::Run()");
        }

        private void SetFileWatcher(VolumeInformation volume)
        {
            // Appending the drive-letter character to "" gives the one-character key, for example
            // 'C' becomes "C".
            string drive = "";
            drive += volume.m_driveLetter;
            try
            {
                string volumeInformationPath = drive + ":" + "\\System Volume Information";
                // Only names matching the pattern {*}{*} directly in that folder raise events. If
                // the folder cannot be watched, the constructor throws, nothing is stored, and the
                // drive is logged and skipped.
                m_fileWatchers[drive] = new FileSystemWatcher(volumeInformationPath, "{*}{*}");
                m_fileWatchers[drive].IncludeSubdirectories = false;
                m_fileWatchers[drive].NotifyFilter = NotifyFilters.FileName |
                                                          NotifyFilters.DirectoryName |
                                                          NotifyFilters.LastWrite;
                m_fileWatchers[drive].Changed += new FileSystemEventHandler(Gather);
                m_fileWatchers[drive].Created += new FileSystemEventHandler(Gather);
                m_fileWatchers[drive].Deleted += new FileSystemEventHandler(Gather);
                m_fileWatchers[drive].EnableRaisingEvents = true;
                // Both entries must exist before the first Gather below, because Gather indexes
                // m_fileWatchers[drive] and m_volumes[drive].
                m_volumes[drive] = volume.m_name;

                // kick off a first gather operation
                Gather(this, new FileSystemEventArgs(WatcherChangeTypes.Changed, drive, ""));
            }
            catch (OutOfMemoryException) { }
            catch (Exception e)
            {
                Recorder.LogMessage(Recorder.Severity.Warning, "Statistics are not recordered for drive " + drive + ".  An exception was caught during configuration: " + e.Message);
            }
        }

        private void Gather(object sender, FileSystemEventArgs arguments)
        {
            string drive = "";
            // Watched paths start with the drive letter, as in C:\System Volume Information\...,
            // so the first character recovers the key used in both dictionaries.
            drive += arguments.FullPath[0];
            Recorder.LogMessage(Recorder.Severity.Debug_Info, "Statistics: gathering information.  File change: " + arguments.FullPath + " " + arguments.ChangeType.ToString());
            lock (this)
            {
                // Prevent recursive call
                m_fileWatchers[drive].EnableRaisingEvents = false;
            }
            
            // A small delay for the file system to be back in a coherent state.
            Thread.Sleep(10000);
           
            lock (this)
            {
                // in case of simultaneous or very close events.
                if (m_gathering)
                {
                    return;
                }

                m_gathering = true;
                try
                {
                    string errorMessage;
                    List<WcfSnapshotInformation> snapshots;

                    // The connector is queried by the volume name recorded in SetFileWatcher, not
                    // by the drive letter.
                    if (!TimeConnector.GetVolumeSnapshots(m_volumes[drive], out snapshots, out errorMessage))
                    {
                        Recorder.LogMessage(Recorder.Severity.Error, "Statistics failed to get snapshot information: " + errorMessage);
                        return;
                    }
                    // A null list clears the drive's snapshots but keeps the drive key.
                    if (snapshots == null)
                    {
                        Recorder.LogMessage(Recorder.Severity.Debug_Info, "Statistics.Gather: there are no snapshots");
                        if (m_data.m_diffAreas.ContainsKey(drive))
                        {
                            m_data.m_diffAreas[drive].Clear();
                        }
                    }
                    else
                    {
                        if (!m_data.m_diffAreas.ContainsKey(drive))
                        {
                            m_data.m_diffAreas[drive] = new Dictionary<string, SortedList<DateTime, ulong>>();
                        }
                        // One timestamp is used for every snapshot in this pass, so all series
                        // gain entries at the same instant.
                        DateTime now = DateTime.Now;

                        foreach (WcfSnapshotInformation snapshot in snapshots)
                        {
                            // Sizes reported as ulong.MaxValue are not recorded.
                            if (snapshot.m_size != ulong.MaxValue)
                            {
                                if (!m_data.m_diffAreas[drive].ContainsKey(snapshot.m_snapshotId))
                                {
                                    m_data.m_diffAreas[drive][snapshot.m_snapshotId] = new SortedList<DateTime, ulong>();
                                }
                                // Tracks the last two entries; DateTime.MinValue marks "no entry".
                                // Example: {t1:100, t2:100} and a new 100 remove t2 and add
                                // now:100, so a flat run keeps only its first and latest points.
                                // Example: {t1:100} and a new 150 add now-1s:100 and now:150,
                                // which records the change as a step.
                                KeyValuePair<DateTime, ulong> beforeLast = new KeyValuePair<DateTime, ulong>(DateTime.MinValue, 0);
                                KeyValuePair<DateTime, ulong> last = new KeyValuePair<DateTime, ulong>(DateTime.MinValue, 0);
                                foreach (KeyValuePair<DateTime, ulong> kvp in m_data.m_diffAreas[drive][snapshot.m_snapshotId])
                                {
                                    beforeLast = last;
                                    last = kvp;
                                }
                                if (beforeLast.Key != DateTime.MinValue && last.Key != DateTime.MinValue && beforeLast.Value == snapshot.m_size && last.Value == snapshot.m_size)
                                {
                                    m_data.m_diffAreas[drive][snapshot.m_snapshotId].Remove(last.Key);
                                }
                                if (last.Key != DateTime.MinValue && snapshot.m_size != last.Value)
                                {
                                    DateTime beforeNow = now.Subtract(new TimeSpan(0, 0, 1));
                                    m_data.m_diffAreas[drive][snapshot.m_snapshotId][beforeNow] = last.Value;
                                }
                                m_data.m_diffAreas[drive][snapshot.m_snapshotId][now] = snapshot.m_size;
                            }

                        }
                        // Prunes ids that the connector no longer returns.
                        RemoveDeletedSnapshots(drive, snapshots);
                    }

                    // The file is rewritten after every successful pass, still under the lock.
                    Write();
                }
                catch (OutOfMemoryException) { }
                catch (Exception e)
                {
                    Recorder.LogMessage(Recorder.Severity.Error, "Statistics gather information caught an exception: " + e);
                }
                finally
                {
                    // Runs even after the early return on a connector failure, so the watcher
                    // comes back on (unless Stop turned it off meanwhile) and m_gathering is cleared.
                    EnableFileWatcher(drive);
                    m_gathering = false;
                }
            }
        }

        private void EnableFileWatcher(string drive)
        {
            try
            {
                // This runs inside Gather's lock, so Stop cannot slip in between the m_shutdown
                // check and the re-enable.
                if (m_fileWatchers != null && m_fileWatchers.ContainsKey(drive) && !m_shutdown)
                {
                    m_fileWatchers[drive].EnableRaisingEvents = true;
                }
            }
            catch (OutOfMemoryException) { }
            catch (Exception e)
            {
                Recorder.LogMessage(Recorder.Severity.Error, "Statistics.EnableFileWatcher() caught an exception: " + e.ToString());
            }
        }

        private void RemoveDeletedSnapshots(string drive, List<WcfSnapshotInformation> snapshots)
        {
            // Ids are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws InvalidOperationException.
            List<string> deletedSnapshots = new List<string>();
            
            foreach (KeyValuePair < string, SortedList<DateTime, ulong>> pair in m_data.m_diffAreas[drive])
            {
                SnapshotIdPredicate predicate = new SnapshotIdPredicate(pair.Key);
                WcfSnapshotInformation snapshot = snapshots.Find(predicate.Compare);
                // The code treats a null m_snapshotId on the Find result as "no snapshot with this
                // id".
                if (snapshot.m_snapshotId == null)
                {
                    deletedSnapshots.Add(pair.Key);
                }
            }
            foreach (string snapshotId in deletedSnapshots)
            {
                m_data.m_diffAreas[drive].Remove(snapshotId);
            }
        }

        /// <summary>
        /// Carries the id into List.Find's Predicate delegate; the comparison is ordinal string
        /// equality.
        /// </summary>
        private class SnapshotIdPredicate
        {
            private string m_snapshotId;

            public SnapshotIdPredicate(string snapshotId)
            {
                m_snapshotId = snapshotId;
            }

            public bool Compare(WcfSnapshotInformation snapshot)
            {
                return snapshot.m_snapshotId == m_snapshotId;

            }
        }

        private void Read()
        {
            FileStream stream = null;
            string fileName = ZenbeRix.Program.GetInstallPath() + "\\Statistics.xml";

            try
            {
                // FileMode.Open throws FileNotFoundException when the file does not exist, which
                // the catch below turns into empty data. Other failures are logged and leave
                // m_data as it was.
                stream = new FileStream(fileName, FileMode.Open);
                XmlSerializer serializer = new XmlSerializer(typeof(Data));

                m_data = (Data)serializer.Deserialize(stream);
            }
            catch (OutOfMemoryException) { }
            catch (FileNotFoundException)
            {
                // this is not an error, this is the first run
                m_data = new Data();
            }
            catch (Exception e)
            {
                Recorder.LogMessage(Recorder.Severity.Error, "Failed to deserialize Statistics " + fileName + ": " + e);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }

        private void Write()
        {
            FileStream stream = null;
            string fileName = ZenbeRix.Program.GetInstallPath() + "\\Statistics.xml";
            
            try
            {
                // FileMode.Create truncates an existing file before serialization starts.
                stream = new FileStream(fileName, FileMode.Create);
            }
            catch (OutOfMemoryException) { }
            catch (Exception e)
            {
                Recorder.LogMessage(Recorder.Severity.Error, "Failed to create file " + fileName + ": " + e);
                return;
            }

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Data));

                serializer.Serialize(stream, m_data);                                
            }
            catch (OutOfMemoryException) { }
            catch (Exception e)
            {
                Recorder.LogMessage(Recorder.Severity.Error, "Failed to serialize Statistics " + fileName + ": " + e);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }
      }
}
