/*
 * Maps between live paths or URLs and shadow-copy history paths, which carry an "@GMT" segment,
 * using a TimeGateway created once in the static constructor to mount points in time and to list
 * local network shares. ComputeHistoryPath decodes an Explorer URL, swaps a local share name for
 * its local path, appends the rest to a mount point and trims the result back to a directory that
 * exists. ComputeNowPath goes the other way by dropping history segments, share drive designators
 * and the cached mount point. URI parse failures are logged to the trace and the event log through
 * ReportError and then rethrown. AutoLoad keeps a per-user registry flag, and each AsyncOperation
 * subclass stores its parameters and in Execute passes itself to the IVolume method for that
 * operation.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;

namespace TimeTraveler
{
    internal class TimePath
    {

		#region "class variables"

		/// <summary>
		/// Supplies the localized message formats and labels used for error reports, display names
		/// and file-type text.
		/// </summary>
		private static System.ComponentModel.ComponentResourceManager s_resources = new System.ComponentModel.ComponentResourceManager(typeof(TimeTraveler));

		/// <summary>
		/// Shared by every static method; the static constructor sets it, and PathWithHistory
		/// creates it again if it is ever null.
		/// </summary>
		static private TimeGateway m_timeGateway = null;	// to help us determine much of the below...

		/// <summary>
		/// Every history test and split in this class looks for this marker, and the match is
		/// case-sensitive.
		/// </summary>
		private 	static string				c_historyMarker = "@GMT";
		/// <summary>
		/// Filled by the first non-UNC call to ComputeNowPath and reused afterwards; if the gateway
		/// returns null, the next call asks again.
		/// </summary>
		static private		string				m_mountPoint = null;

		#endregion

		static TimePath()
		{
			m_timeGateway = new TimeGateway();
		}

		#region "methods"

		static public string HistoryMarker
        {
            get { return c_historyMarker; }
        }

        /// <summary>
        /// value indexes pointsInTime, and the last index means "now", so destination is returned
        /// as it is. Otherwise the snapshot is mounted and the part of destination after its drive
        /// is appended, so "d:\docs\a.txt" becomes mountPoint + "docs\a.txt". Returns null if
        /// mounting fails.
        /// </summary>
        public static string PathWithHistory(string drive, System.Collections.ArrayList pointsInTime, string destination, int value)
        {
            if (value == pointsInTime.Count - 1)
                return destination; //current does not have history...

            if (m_timeGateway == null)
                m_timeGateway = new TimeGateway();

            string mountPoint = string.Empty;

            bool success = m_timeGateway.MountPointInTime(value, drive, pointsInTime, null, ref mountPoint, null, false);

            if (!success)
                return null;

            // Substring(3) drops the letter, the colon and the separator; the Length > 2 test lets
            // "d:\" add an empty string instead of throwing.
            if (!string.IsNullOrEmpty(destination) && destination.Length > 2 && Char.IsLetter(destination[0]) && destination[1] == ':')
                mountPoint += destination.Substring(3);

            return mountPoint;
        }

        /// <summary>
        /// Decodes percent escapes of up to two characters. Only decimal digits are read, and they
        /// are parsed as hex: "a%20b" reads "2" and then "0", parses 0x20 and gives "a b". A '%'
        /// with no digit after it is kept.
        /// </summary>
        public static string DemanglePathFromExplorer(string mangledPath)
        {
            string unmangledPath = "";
            int lastIndex = 0;
            int idx = 0;
            while (idx < mangledPath.Length && (idx = mangledPath.IndexOf('%', idx)) != -1)
            {
                // Copies the text between the previous escape and this '%'.
                unmangledPath += mangledPath.Substring(lastIndex, idx - lastIndex);
                string hex = "";

                while (Char.IsDigit(mangledPath[++idx]))
                {
                    hex += mangledPath[idx];

                    // Stops after the two digits of a code, or at the last character so the
                    // pre-increment above cannot read past the end; idx then points past the
                    // digits (at Length, ending the outer loop).
                    if (idx == mangledPath.Length - 1 || hex.Length == 2)
                    {
                        ++idx;
                        break;
                    }
                }
                if (hex.Length > 0)
                {
                    int i = Int32.Parse(hex, System.Globalization.NumberStyles.AllowHexSpecifier);
                    unmangledPath += (char)i;
                }
                else
                {
                    // No digit was read, so idx-1 is the '%' itself and it is copied as is; the
                    // character at idx goes out with the next literal run.
                    unmangledPath += mangledPath[idx - 1];
                }

                // The next run of literal text starts right after the consumed escape.
                lastIndex = idx;
            }

            // Adds any text after the last escape, or the whole string when it contains no '%'.
            if (lastIndex < mangledPath.Length)
                unmangledPath += mangledPath.Substring(lastIndex);

            return unmangledPath;
        }

		/// <summary>
		/// Cuts trailing components one at a time until the path exists as a directory, but it
		/// never cuts the first piece. For "c:/a/b/x.txt" where only "c:/a" exists, "/x.txt" and
		/// then "/b" are removed. Each step removes the piece plus one separator, so a trailing
		/// separator, which gives an empty last piece, costs only that separator.
		/// </summary>
		public static string RemoveUnexistentComponents(string historyPath)
		{
			char[] delimiter = { '/', '\\' };
			string[] pieces = historyPath.Split(delimiter);
			for (int idx = pieces.Length - 1; !System.IO.Directory.Exists(historyPath) && idx > 0; --idx)
			{
				historyPath = historyPath.Remove(historyPath.Length - pieces[idx].Length - 1);
			}
			return historyPath;
		}

		/// <summary>
		/// Both sides of a case-insensitive search pass through this, and the result has the same
		/// length as the input, so an index found in the normalized text also fits the original.
		/// </summary>
		public static string NormalizePath(string path)
		{
			return path.Replace('\\', '/').ToLowerInvariant();
		}

		/// <summary>
		/// Builds the path of url inside a mounted snapshot. If url is already a history URL, the
		/// part after its timestamp is appended. Otherwise a local share name is swapped for its
		/// local path and the drive designator is dropped. In both cases the result is trimmed to
		/// an existing directory.
		/// </summary>
		static public string ComputeHistoryPath(string url, string mountPoint)
        {
            string historyPath = mountPoint;

            url = DemanglePathFromExplorer(url);

            url = url.Replace("file:///", "");

            // Ensures one separator between the mount point and the appended relative path.
            if (historyPath[historyPath.Length - 1] != '\\' && historyPath[historyPath.Length - 1] != '/')
                historyPath += '/';

            if (url.Contains(c_historyMarker))
            {
				// /c:/timeTraveler/@GMT-2004.11.08-17.28.56/
				// historyPath -> c:/timeTraveler
				int markerIndex = url.IndexOf(c_historyMarker, 0, url.Length);		// find the start of the time stamp
				// Skips the 24 characters of marker and timestamp plus the separator after them; a
				// URL that ends at the timestamp appends nothing.
				if (url.Length > markerIndex + 24 + 1)								// if this is longer than the timestamp
					historyPath += url.Substring(markerIndex + 24 + 1);						// manage the append
			}
			else
			{
				string localPath = url;
				string shareName = "";

				bool treatAsLocal = false;

				Uri uri = null;
				bool success = false;
				try
				{
					// Fails for strings with no scheme or drive, such as "docs/a.txt"; those are
					// read as share-relative paths below.
					success = Uri.TryCreate(url, UriKind.Absolute, out uri);
				}
				catch (Exception e)
				{
					ReportError(String.Format(s_resources.GetString("LogUriFailure"), url, e.ToString()));
					throw;
				}
				if (!success)
				{
					// For "docs/a.txt" the share name becomes "docs". With no slash at all, or
					// with the first slash as the last character, the whole string is kept as the
					// share name.
					shareName = localPath;

					int first = localPath.IndexOf(@"/");
					if (first == -1)
						first = localPath.IndexOf(@"\");

					// A position of 0 means "no host part", so the whole string stays as shareName
					// only if it starts with a separator or has none.
					if (first == -1 || first == localPath.Length - 1)						// if there's no slashes or the last char is slash (so next is zero length), then there is no real local path
						first = 0;

					if (first != 0)
						shareName = localPath.Substring(0, first);

					treatAsLocal = true;
				}
				else
				{
					// For "\\host\share\dir", Segments is "/", "share/", "dir", so the second
					// segment gives the share name. AbsolutePath still starts with the share,
					// ready for the swap below.
					if (uri.IsUnc)
					{
						localPath = uri.AbsolutePath;

						string[] localSegments = uri.Segments;
						if (localSegments.Length > 1)
						{
							shareName = DemanglePathFromExplorer(localSegments[1]);
							shareName = shareName.TrimEnd('\\');
							shareName = shareName.TrimEnd('/');
						}

						treatAsLocal = true;
					}
				}

				if (treatAsLocal && shareName.Length > 0)
				{
					SortedList shares = null;

					if (m_timeGateway.GetNetShares(ref shares, null) && shares.ContainsKey(shareName))
					{
						// Regex.Escape makes share-name characters match literally, the count of 1
						// swaps only the first occurrence, and a MatchEvaluator's return value is
						// inserted literally, so a '$' in the local path is not treated as a
						// substitution.
						localPath = new Regex(Regex.Escape(shareName)).Replace(localPath, match => (string)shares[shareName], 1);

						// A local path such as "d:\data\" followed by "/dir" leaves "\/"; this
						// collapses it, and TrimStart drops the separator that led AbsolutePath.
						localPath = localPath.Replace(@"\/", @"/");
						localPath = localPath.TrimStart('/');
					}
				}

				// Only a "x:\" or "x:/" prefix is removed, because the mount point already stands
				// for the drive root.
				if (localPath.Length > 4 && Char.IsLetter(localPath[0]) && localPath[1] == ':')
				{
					if (localPath[2] == '\\' || localPath[2] == '/')
						localPath = localPath.Substring(3);							// if there is a disk designator, trash it since it's useless with history
				}

				historyPath += localPath;
			}

			// Requested folders that do not exist in the snapshot are dropped, so the result
			// points at the deepest folder that does.
			historyPath = RemoveUnexistentComponents(historyPath);

            return historyPath;
        }

		/// <summary>
		/// Looks up the share named by the URI's second segment and returns only its drive letter:
		/// a local path "d:\data" gives root "d:\" and then "d". Returns null if shares cannot be
		/// listed, the URI has no share segment, or the share is not local.
		/// </summary>
		static public string GetDriveFromUncUri(ref Uri uri)
		{
			string drive = null;

			SortedList shares = null;

			if (m_timeGateway.GetNetShares(ref shares, null))
			{
				string[] localSegments = uri.Segments;
				if (localSegments.Length > 1)
				{
					string shareName = DemanglePathFromExplorer(localSegments[1]);

					if (shareName.EndsWith("/"))
						shareName = shareName.TrimEnd('/');

					if (shares.ContainsKey(shareName))
					{
						drive = Path.GetPathRoot((string)shares[shareName]);
						drive = drive.Replace("\\", "");							// I don't know why GetPathRoot 
						drive = drive.Replace("/", "");								// isn't returning just the root
						drive = drive.Replace(":", "");								// without characters - is this a bug?
					}
				}
			}

			return drive;
		}

		/// <summary>
		/// Returns a drive letter without colon or separator, or null. History URLs are read by
		/// character position. Non-UNC URIs go through their local path root. A UNC URI counts only
		/// if it names this machine, and then goes through its share's local path.
		/// </summary>
		static public string GetDriveFromUrl(string url)
		{
			// /c:/timeTraveler/@GMT-2004.11.08-17.28.56/
			string drive = null;

			if (url == null || url.Length == 0)
				return drive;

			if (url.Contains(c_historyMarker))
			{
				// The last marker is used. When the character two before it is '$', as in
				// "\\host\c$\@GMT-...", the letter before the '$' is taken, giving "c".
				int lastIndex = url.LastIndexOf(c_historyMarker);					// find the start of the timestamp
				if (lastIndex > 3)													// if it's longer than what we can index below...
				{
					drive = "";
					if (url[lastIndex - 2] == '$')									// this takes care of the url format in that it's not necessarily c:\
						drive += url[lastIndex - 3];								// instead it may be c$\
					else															// or c:\
						drive += url[lastIndex - 2];								// or whatever drive is valid...
				}
			}
			else
			{
				Uri uri = null;
				try
				{
					uri = new Uri(url);
				}
				catch (Exception e)
				{
					ReportError(String.Format(s_resources.GetString("LogUriFailure"), url, e.ToString()));
					throw;
				}
				if (!uri.IsUnc)
				{
					String drivePath;
					try
					{
					    // LocalPath throws InvalidOperationException for a URI that is not
					    // absolute; that case returns null.
					    drivePath = uri.LocalPath;
					}
					catch(InvalidOperationException)
					{
					    return drive;
					}

					drive = Path.GetPathRoot(drivePath);

					//UNC paths whose root is just a separator
					if (drive == "\\")
					{
						drive = GetDriveFromUncUri(ref uri);
					}
					else
					{
						drive = drive.Replace("\\", "");							// I don't know why GetPathRoot 
						drive = drive.Replace("/", "");								// isn't returning just the root
						drive = drive.Replace(":", "");								// without characters - is this a bug?
					}
				}
				else
				{
					//path is unc -> check if it is actually local
					if (IsLocalHost(uri))
					{
						drive = GetDriveFromUncUri(ref uri);
					}
				}
			}

			return drive;
		}

		/// <summary>
		/// Turns a file URL or a UNC path on this machine into a local path by swapping its leading
		/// share name for the share's local directory. Non-file, non-UNC URIs and UNC paths on
		/// other machines are returned unchanged. Under UNC, "\\thishost\docs\a.txt" with "docs"
		/// shared from "d:\docs" gives "d:\docs\a.txt", and the whole result is lower case because
		/// the path was lowered first.
		/// </summary>
		static public string ResolveNetworkShares(string path)
		{
			string trimmedPath;

			Uri uri = null;
			try
			{
				uri = new Uri(path);
			}
			catch (Exception e)
			{
				ReportError(String.Format(s_resources.GetString("LogUriFailure"), path, e.ToString()));
				throw;
			}
			if (!uri.IsUnc && !path.StartsWith("file:///"))
				return path;

			if (path.StartsWith("file:///"))
				trimmedPath = path.Replace("file:///", "");
			else
			{
				if (!IsLocalHost(uri))
					return path;

				// Lowering the path lets the lowered host match in both the URL form and the
				// backslash form of the prefix.
				trimmedPath = path.ToLowerInvariant();
				string host = uri.Host.ToLowerInvariant();
				trimmedPath = trimmedPath.Replace("file://" + host + "/", "");
				trimmedPath = trimmedPath.Replace(@"\\" + uri.Host + @"\", "");
			}

			string shareName = trimmedPath;

			// The share name is everything before the first '/' or, failing that, the first '\';
			// with neither, the whole remainder is the share name.
			int indexOfSharePath = trimmedPath.IndexOf('/');
			if (indexOfSharePath == -1)
				indexOfSharePath = trimmedPath.IndexOf('\\');

			if (indexOfSharePath != -1)
				shareName = trimmedPath.Substring(0, indexOfSharePath);

			SortedList shares = null;

			if (m_timeGateway.GetNetShares(ref shares, null))
			{
				foreach (System.Collections.DictionaryEntry pair in shares)
				{
					string share = (string)pair.Key;

					share = share.ToUpperInvariant();
					// Share names are compared without regard to case; on a match, the share name
					// prefix is replaced by the share's local path, and the separator after it is
					// kept.
					if (shareName.ToUpperInvariant() == share)
					{
						//we found a match for the first share in the path
						trimmedPath = trimmedPath.Remove(0, shareName.Length);

						string localPath = (string)pair.Value;

						trimmedPath = localPath + trimmedPath;
					}
				}
			}

			return trimmedPath;
		}

		/// <summary>
		/// True when a DNS host equals this machine's name or "localhost", ignoring case, or when a
		/// reverse lookup of an IPv4 host returns this machine's name. A failed lookup is logged
		/// and gives false, and IPv6, basic and unknown host types always give false.
		/// </summary>
		static public bool IsLocalHost(Uri uri)
		{
			// make sure it's not just a different disk on this machine
			string host = uri.Host;

			string hostName = System.Net.Dns.GetHostName();

			switch (uri.HostNameType)
			{
				case UriHostNameType.Dns:

					if (hostName.ToLowerInvariant() == host.ToLowerInvariant())
					{
						//source points to a share on local machine
						return true;
					}
					else
					{
						if (host.ToLowerInvariant() == "localhost")
						{
							//source points to a share on local machine
							return true;
						}
					}

					break;

				case UriHostNameType.IPv4:

					//This branch catches the case where the linked host is referenced by IP address
					//It does a reverse lookup on the linked IP, to see if the host name is the local host name

					System.Net.IPAddress linkedIP = System.Net.IPAddress.Parse(host);
					System.Net.IPHostEntry ipHostEntry;
					try
					{
						ipHostEntry = System.Net.Dns.GetHostByAddress(linkedIP);
					}
					catch (Exception e)
					{
						ReportError(String.Format(s_resources.GetString("LogGetHostByAddressFail"), linkedIP.ToString(), e.ToString()));
						return false;
					}
					if (ipHostEntry.HostName.ToLowerInvariant() == hostName.ToLowerInvariant())
					{
						//source points to a share on local machine
						return true;
					}

					break;
				case UriHostNameType.IPv6:
					//unsupported
					return false;
				case UriHostNameType.Basic:
					//unsupported
					return false;
				case UriHostNameType.Unknown:
					//unsupported
					return false;
			}//end switch uri.HostNameType
			return false;
		}

		static public bool IsHistoryPath(string path)
        {
            return (path.Contains(c_historyMarker));
        }

		static public string StripHistory(string path)
        {
            string result = path;

			if (path.Contains(c_historyMarker))
			{
				int index = path.IndexOf(c_historyMarker);
				int backslashIndex = path.IndexOf('\\', index);
				int separatorIndex = path.IndexOf('/', index);

				if (backslashIndex == -1 && separatorIndex == -1)
					return "";

				if (backslashIndex != -1)
				{
					if (separatorIndex == -1)
						separatorIndex = backslashIndex;
					else
						separatorIndex = backslashIndex < separatorIndex ? backslashIndex : separatorIndex;
				}
				else
				{
					if (separatorIndex == -1)
						return "";
				}
				result = path.Substring(separatorIndex + 1);
			}

            return result;
        }

		static public string PathWithoutHistory(string path)
        {
            string result = path;

            int index = path.IndexOf(c_historyMarker);
            if (index != -1)
            {
                result = StripHistory(path);
                result = path.Substring(index - 3, 3) + result;
                result = result.Replace('$', ':');
            }

			result = result.Replace('/', '\\');

            return result;
        }

        /// <summary>
        /// Matches on the first character only, with case counting, so "c:" and "c:\" both work but
        /// must match the case of DriveInfo.Name. An empty string throws, and an unlisted letter
        /// gives false.
        /// </summary>
        public static bool IsLocalDrive(string drive)
        {
            if (drive.Length == 0)
                throw new Exception(s_resources.GetString("NoEmptyDrive"));

            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo driveInfo in drives)
            {
                if (driveInfo.Name[0] == drive[0])
                {
                    return (driveInfo.DriveType == DriveType.Fixed);
                }
            }
            return false;//not found -> unknown request
        }

        /// <summary>
        /// Decorates only a bare "x:" string, giving "Label (x:)" or "Local Disk (x:)" when there
        /// is no label. A drive that is missing or not ready leaves the input unchanged, and
        /// exceptions are logged and leave whatever result was built so far.
        /// </summary>
        public static string GetPathToDisplay(string path)
        {
            if (path.Length != 2 || path[1] != ':')
            {
                return path;
            }

            string result = path;//by default
            try
            {
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in drives)
                {
                    if (drive.IsReady && drive.Name[0] == path[0])
                    {
                        if (drive.VolumeLabel.Length == 0)
                        {
                            result = "Local Disk";
                        }
                        else
                        {
                            result = drive.VolumeLabel;
                        }

                        result += " (";
                        result += path;
                        result += ')';
                    }
                }
            }
            catch (Exception exce)
            {
                ReportError(exce.ToString());
            }

            return result;
        }

        /// <summary>
        /// Reverses GetPathToDisplay: "Data (d:)" gives "d:". Anything without exactly two
        /// characters between the parentheses, the second being ':', is returned unchanged.
        /// </summary>
        public static string GetPathFromDisplay(string displayedPath)
        {
            int indexOpen = displayedPath.IndexOf('(');
            if (indexOpen == -1)
                return displayedPath;

            int indexClose = displayedPath.IndexOf(')', indexOpen);
            if (indexClose == -1)
                return displayedPath;

            if (indexClose - indexOpen != 3) //! ( x : )
                return displayedPath;

            if (displayedPath[indexClose - 1] != ':')
                return displayedPath;

            return displayedPath.Substring(indexOpen + 1, 2);
        }

        /// <summary>
        /// Accepts "c:" and three-character forms such as "c:\"; the third character is not
        /// checked.
        /// </summary>
        public static bool IsDrive(string path)
        {
            if (path.Length == 2 || path.Length == 3)
            {
                if (Char.IsLetter(path[0]) && path[1] == ':')
                    return true;
            }

            return false;
        }
		/// <summary>
		/// Logs to the trace listeners and to the Windows event log under the localized product
		/// name as source.
		/// </summary>
		static private void ReportError(string error)
		{
		    System.Diagnostics.Trace.TraceError(error);
		    System.Diagnostics.EventLog.WriteEntry(s_resources.GetString("ProductName"), error, System.Diagnostics.EventLogEntryType.Error);
		}

		/// <summary>
		/// Returns the localized folder or file label from the file-system attributes;
		/// File.GetAttributes throws for a path that does not exist.
		/// </summary>
		static public string FileType(string source)
		{
			if ((File.GetAttributes(source) & FileAttributes.Directory) == FileAttributes.Directory)
				return s_resources.GetString("LCFolder");
			else
				return s_resources.GetString("LCFile");
		}

		/// <summary>
		/// Takes a display string or a bare drive; "Local Disk (C:)" gives "C:", which is then
		/// compared with the SystemDrive variable by exact, case-sensitive equality.
		/// </summary>
		static public bool IsSystemDrive(string selection)
		{
			string trueSelection = GetPathFromDisplay(selection);
			string systemDrive = System.Environment.GetEnvironmentVariable("SystemDrive");

			if (trueSelection == systemDrive)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Removes a single trailing backslash but keeps a one-character path such as "\"; a
		/// trailing '/' is left alone.
		/// </summary>
		static public string RemoveEndingSeparator(string path)
		{
			if (path != null && path.Length > 1 && path[path.Length - 1] == '\\')
				return path.Substring(0, path.Length - 1);
			else
				return path;
		}

		/// <summary>
		/// Rebuilds the present-day path of a history location. UNC input keeps only its non-root,
		/// non-marker segments, and a "c$" segment becomes "c:/". Local input first loses the
		/// cached mount point, then goes through the same segment filtering. The result uses '/'
		/// separators and is empty for an empty local path.
		/// </summary>
		static public string ComputeNowPath(string pathToActualize )
        {
            Uri uri = null;

            try
            {
                uri = new Uri(pathToActualize);
            }
            catch (Exception e)
            {
                ReportError(String.Format(s_resources.GetString("LogUriFailure"), pathToActualize, e.ToString()));
                throw;
            }

			string result = "";

			if (uri.IsUnc)
            {
                string[] segments = uri.Segments;
				// "\\host\c$\@GMT-...\docs\a.txt" has Segments "/", "c$/", "@GMT-.../", "docs/",
				// "a.txt", which gives "c:/docs/a.txt"; the host is not part of Segments and so
				// drops out.
				for (int i = 0; i < segments.GetLength(0); ++i)
				{
					if (segments[i] != "/" && !segments[i].Contains(HistoryMarker))
					{
						//UNC paths don't provide a way to store a drive designator
						//the designator is of the form: z$ where z is the drive letter.
						if (Char.IsLetter(segments[i][0]) && segments[i].Length <= 3 && segments[i].Length > 1 && segments[i][1] == '$')
						{
							result += segments[i][0];
							result += ":/";	//convert that to a disk and avoid the processing below
						}
						else
						{
							result += segments[i];
						}
					}
				}
            }
			else
			{
				if (m_mountPoint == null)
				{
					m_mountPoint = m_timeGateway.GetMountPoint(null, 0, null);
				}

				string path;

				if (m_mountPoint != null)
				{
					string normalizedMountPoint = NormalizePath(m_mountPoint);
					string normalizedPath = NormalizePath(pathToActualize);

					// Found without regard to case or separator style; since normalizing keeps
					// lengths, the same index and length cut the mount point out of the original
					// string.
					int found = normalizedPath.IndexOf(normalizedMountPoint);
					path = pathToActualize;
					
					if (found != -1)
					{
						path = path.Remove(found, normalizedMountPoint.Length);

						if (path.Length > 0)
						{
							if (path[0] == '\\')
								path = path.Remove(0, 1);
						}
						else
						{
							// The path was only the mount point, so the first three characters of
							// the mount point are returned.
							return m_mountPoint.Substring(0, 3);
						}
					}
				}
				else
				{
					path = pathToActualize;
				}


				//local path...
				path = path.Replace(@"file:////", "");

				if (path.Length > 2)
				{
					// A path such as "c/docs" becomes "c:/docs" so that Uri reads it as a drive
					// path instead of a host.
					if (Char.IsLetter(path[0]) && path[1] == '/')
						path = path.Insert(1, ":");								// sprinkle in a colon so it looks like a file path and doesn't get tokenized below
					
					if (Char.IsLetter(path[0]) && path[1] == '$')
						path = path.Replace('$', ':');							// revert a drive designator back to a colon
				}

				// parse just to prevent |'s...
				if (path.Length > 0)
				{
					try
					{
						// Parsing into a Uri and joining its segments again keeps the result in
						// URI segment form and drops every segment that holds the marker;
						// "c:/docs/a.txt" gives "/", "c:/", "docs/", "a.txt".
						uri = new Uri(path);
					}
					catch (Exception e)
					{
						ReportError(String.Format(s_resources.GetString("LogUriFailure"), path, e.ToString()));
						throw;
					}

					string[] segments = uri.Segments;
					for (int i = 0; i < segments.GetLength(0); ++i)
					{
						if (segments[i] != "/" && !segments[i].Contains(HistoryMarker))
							result += segments[i];
					}
				}
			}

			return result;
		}

		#endregion

	}

	/// <summary>
	/// Keeps the auto-load setting as an integer "AutoLoad" value under a per-user registry key,
	/// which CreateSubKey creates when it is missing; 1 means enabled and 0 disabled. Registry
	/// errors are logged through the tracer and never thrown.
	/// </summary>
	internal class AutoLoad
    {
		#region private elements  

		// need this to log an error in the right resource space...
		static private System.ComponentModel.ComponentResourceManager s_resources = new System.ComponentModel.ComponentResourceManager(typeof(TimeTraveler));
		/// <summary>
		/// Logs registry exceptions under the localized product name.
		/// </summary>
		static private Tracer s_tracer = new Tracer(s_resources.GetString("ProductName"));

		#endregion

		#region public methods

		static public bool AutoLoadEnabled()
		{
			bool autoLoadEnabled = true; // defaulted to true if the registry is not set..
			try
			{
				using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Contoso Labs\\TimeTraveler"))
				if (key != null)
				{
					object val = key.GetValue("AutoLoad");
					if (val != null)
					{
						// The cast needs a DWORD; any other stored type throws, which is logged,
						// and true is returned. Any integer other than 1 reads as disabled.
						int autoLoad = (int)val;
						autoLoadEnabled = autoLoad == 1;
					}
				}
			}
			catch (Exception e)
			{
				s_tracer.Log(String.Format(s_resources.GetString("LogException"), e.Message), e.StackTrace, Tracer.TraceType.Error);
			}

			return autoLoadEnabled;
		}

		static public void Enable()
		{
			Set(true);
		}

		static public void Disable()
		{
			Set(false);
		}

		static public void Toggle()
		{
			// Reads and then writes in two separate registry opens, so a change made between them
			// is overwritten.
			Set(!AutoLoadEnabled());
		}

		#endregion

		#region private methods

		static private void Set( bool newValue )
		{
			try
			{
				using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Contoso Labs\\TimeTraveler"))
				if (key != null)
				{
					object val = key.GetValue("AutoLoad");
					int setValue = newValue ? 1 : 0;
					key.SetValue("AutoLoad", setValue);
				}
			}
			catch (Exception e)
			{
				s_tracer.Log(String.Format(s_resources.GetString("LogException"), e.Message), e.StackTrace, Tracer.TraceType.Error);
			}
		}

        #endregion
    }

	class TimeUtilities
	{
		/// <summary>
		/// Searches from the end, so with duplicates the highest matching index wins: for [t0, t1,
		/// t1] and t1 it returns 2. Returns pointsInTime.Length when nothing matches, one past the
		/// last valid index.
		/// </summary>
		static public int ComputeTimeValue( ref DateTime[] pointsInTime, DateTime timeValue )
		{
			int value = pointsInTime.Length;
			for (int i = pointsInTime.Length - 1; i >= 0; --i)
			{
				if (pointsInTime[i] == timeValue)
				{
					value = i;
					break;
				}
			}
			return value;
		}

	}

	/// <summary>
	/// Holds a volume name, diff-area name and new size. Execute passes the whole object, with
	/// whatever those properties hold at that moment, to the volume's SetMaxDiffAreaGateway.
	/// </summary>
	public class SetMaxDiffAreaAsyncOperation : AsyncOperation
	{
		private string				m_volumeName;
		private string				m_diffAreaName;
		private long				m_newSize;

		IVolume						m_iVolume;

		public SetMaxDiffAreaAsyncOperation(IVolume iVolume)
		{
			m_iVolume = iVolume;
		}

		public string VolumeName
		{
			get { return m_volumeName; }
			set { m_volumeName = value; }
		}

		public string DiffAreaName
		{
			get { return m_diffAreaName; }
			set { m_diffAreaName = value; }
		}

		public long NewSize
		{
			get { return m_newSize; }
			set { m_newSize = value; }
		}

		public override void Execute()
		{
			m_iVolume.SetMaxDiffAreaGateway(this);
		}
	}

	/// <summary>
	/// Has no parameters of its own; Execute passes itself to the volume's CreateShadowCopyGateway.
	/// </summary>
	public class CreateShadowCopyAsyncOperation : AsyncOperation
	{
		IVolume						m_iVolume;

		public CreateShadowCopyAsyncOperation(IVolume iVolume)
		{
			m_iVolume = iVolume;
		}

		public override void Execute()
		{
			m_iVolume.CreateShadowCopyGateway(this);
		}
	}

	/// <summary>
	/// The description is fixed at construction and read-only afterwards; Execute passes this
	/// object to CreateRestorePointGateway.
	/// </summary>
	public class CreateRestorePointAsyncOperation: AsyncOperation
	{
		IVolume						m_ivolume;
		private string				m_description;

		public CreateRestorePointAsyncOperation( string description, IVolume iVolume )
		{
			m_description = description;
			m_ivolume = iVolume;
		}

		public string Description
		{
			get { return m_description; }
		}

		public override void Execute()
		{
			m_ivolume.CreateRestorePointGateway(this);
		}
	}

	/// <summary>
	/// ShadowCopyId should be set before Execute, because the object itself is passed to
	/// DeleteShadowCopyGateway.
	/// </summary>
	public class DeleteShadowCopyAsyncOperation : AsyncOperation
	{
		private string				m_shadowCopyId;

		IVolume						m_iVolume;

		public DeleteShadowCopyAsyncOperation(IVolume iVolume)
		{
			m_iVolume = iVolume;
		}

		public string ShadowCopyId
		{
			get { return m_shadowCopyId; }
			set { m_shadowCopyId = value; }
		}

		public override void Execute()
		{
			m_iVolume.DeleteShadowCopyGateway(this);
		}
	}

	/// <summary>
	/// Carries a schedule name, a second name held in NameToRemove, and the schedule itself;
	/// Execute passes the whole object to AddScheduleGateway.
	/// </summary>
	public class AddScheduleAsyncOperation : AsyncOperation
	{
		private string					m_name;
		private string					m_nameToRemove;
		private TimeInformation.VolumeSchedule		m_schedule;

		IVolume							m_iVolume;

		public AddScheduleAsyncOperation(IVolume iVolume)
		{
			m_iVolume = iVolume;
		}

		public string Name
		{
			get { return m_name; }
			set { m_name = value; }
		}

		public string NameToRemove
		{
			get { return m_nameToRemove; }
			set { m_nameToRemove = value; }
		}

		public TimeInformation.VolumeSchedule Schedule
		{
			get { return m_schedule; }
			set { m_schedule = value; }
		}

		public override void Execute()
		{
			m_iVolume.AddScheduleGateway(this);
		}
	}

	/// <summary>
	/// Execute passes this object, with its Name, to DeleteScheduleGateway.
	/// </summary>
	public class DeleteScheduleAsyncOperation : AsyncOperation
	{
		private string					m_name;

		IVolume							m_iVolume;

		public DeleteScheduleAsyncOperation(IVolume iVolume)
		{
			m_iVolume = iVolume;
		}

		public string Name
		{
			get { return m_name; }
			set { m_name = value; }
		}

		public override void Execute()
		{
			m_iVolume.DeleteScheduleGateway(this);
		}
	}

	/// <summary>
	/// Execute passes this object, with its rule set, to SetVersioningGateway.
	/// </summary>
	public class SetVersioningAsyncOperation : AsyncOperation
	{
		private Versioning.RuleSet					m_ruleSet;

		IVolume										m_iVolume;

		public SetVersioningAsyncOperation(IVolume iVolume)
		{
			m_iVolume = iVolume;
		}

		public Versioning.RuleSet RuleSet
		{
			get { return m_ruleSet; }
			set { m_ruleSet = value; }
		}

		public override void Execute()
		{
			m_iVolume.SetVersioningGateway(this);
		}
	}

	/// <summary>
	/// Carries drive, snapshot id and time strings and a statistics dictionary. Execute passes this
	/// object to the volume's GetSnapshotStatistics.
	/// </summary>
	public class GetSnapshotStatisticsAsyncOperation : AsyncOperation
	{
		string				m_drive;
		string				m_snapshotId;
		string				m_time;
		/// <summary>
		/// Public, and the same storage the Statistics property reads and writes, so both always
		/// expose the same dictionary.
		/// </summary>
		public System.Collections.Generic.Dictionary<DateTime, ulong> m_statistics;

		IVolume				m_iVolume;

		public GetSnapshotStatisticsAsyncOperation(IVolume iVolume)
		{
			m_iVolume = iVolume;
		}

		public string Drive
		{
			get { return m_drive; }
			set { m_drive = value; }
		}

		public string SnapshotId
		{
			get { return m_snapshotId; }
			set { m_snapshotId = value; }
		}

		public string Time
		{
			get { return m_time; }
			set { m_time = value; }
		}

		public System.Collections.Generic.Dictionary<DateTime, ulong> Statistics
		{
			get { return m_statistics; }
			set { m_statistics = value; }
		}


		public override void Execute()
		{
			m_iVolume.GetSnapshotStatistics(this);
		}
	}

}
