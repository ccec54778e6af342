/*
 * Restores a file, folder or link from a source path to a drive-lettered destination on a
 * background thread, after the user confirms in a dialog. AsyncRun asks for confirmation and
 * starts a BackgroundWorker. WorkerDoRestoreFileOrFolder suspends versioning on the destination
 * drive and creates missing parent folders through CreateParent. It then picks a native link copy,
 * a native transacted directory copy or File.Copy based on the source's attributes, and resumes
 * versioning in a finally block. One WorkerResult carries the success flag and message from those
 * steps to RunWorkerRestoreFileOrFolderCompleted, which calls the completion delegate and shows
 * the message.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;


using ZenbeRix;

namespace TimeTraveler
{
        class RestoreFileOrFolderAction
        {
                /// <summary>
                /// Prompts and result messages are looked up through the TimeTraveler type's
                /// resources; each format string takes the arguments passed at its call site.
                /// </summary>
                private static ComponentResourceManager s_resources = new ComponentResourceManager (typeof (TimeTraveler));
                 // c++ dll exports.  
                 [DllImport ("BOTL.dll", CharSet = CharSet.Auto)]
                 public static extern unsafe void deleteBOTLArray (ref void* pointer);
                
                /// <summary>
                /// Returns true on success; on failure it may return a native character array in
                /// errorMessage that the caller must release with deleteBOTLArray once it has been
                /// read.
                /// </summary>
                [DllImport ("BOTL.dll", CharSet = CharSet.Auto)]
                public static unsafe extern bool CopyDirectoryTransacted (string source, string destination, out char* errorMessage);
                
                /// <summary>
                /// Same contract as CopyDirectoryTransacted: a true return means the link was
                /// copied; otherwise errorMessage is null or a native array to free.
                /// </summary>
                [DllImport ("BOTL.dll", CharSet = CharSet.Auto)]
                public static unsafe extern bool CopyLink (string source, string destination, out char* errorMessage);

                /// <summary>
                /// Called when the background restore ends, before any result message box is shown,
                /// whether the restore succeeded, failed or was skipped.
                /// </summary>
                public delegate void CompletionDelegate ();

                /// <summary>
                /// Only stores the arguments; nothing is checked or copied until AsyncRun.
                /// selection and time appear only in user-facing messages.
                /// </summary>
                public RestoreFileOrFolderAction (string source, string destination, string selection, string time, CompletionDelegate completionDelegate) 
                {
                        m_source = source;
                        m_destination = destination;
                        m_selection = selection;
                        m_time = time;
                        m_completionDelegate = completionDelegate;
                        m_timeGateway = new TimeGateway();
                }

                /// <summary>
                /// Copies m_source to m_destination through the native transacted directory copy
                /// and records the outcome in result. If it fails without a native message,
                /// m_message keeps what it held before, which is null after a successful
                /// CreateParent.
                /// </summary>
                unsafe void CopyDirectoryTransacted (WorkerResult result)
                {
                        Trace.TraceInformation ("Invoking CopyDirectoryTransacted " + m_source + " " + m_destination);
                        char* errorMessage = null;

                        // A failure overrides the true left by CreateParent, with or without a message.
                        result.m_result = false;
                        if (CopyDirectoryTransacted (m_source, m_destination, out errorMessage)) {
                                result.m_result = true;
                                result.m_message = string.Format (s_resources.GetString("FileRestoreSucceeded"), TimePath.FileType (m_source));
                        } else if (errorMessage != null) {
                                // The text is copied into a managed string before the native
                                // buffer is freed, and the pointer is passed by reference as void*
                                // to match the free function's signature.
                                result.m_message = InteropUtilities.buildStringFromChars (errorMessage, false);
                                void* voidErrorMessage = errorMessage;
                                deleteBOTLArray (ref voidErrorMessage);                 
                        }
                }

                /// <summary>
                /// Copies a reparse point itself rather than what it points to, with the same
                /// result handling as the directory copy above.
                /// </summary>
                unsafe void CopyLink (WorkerResult result)
                {
                        Trace.TraceInformation ("Invoking CopyLink  " + m_source + " " + m_destination);
                        char* errorMessage = null;

                        // A failure overrides the true left by CreateParent, with or without a message.
                        result.m_result = false;
                        if (CopyLink (m_source, m_destination, out errorMessage)) {
                                result.m_result = true;
                                result.m_message = string.Format (s_resources.GetString("FileRestoreSucceeded"), TimePath.FileType (m_source));
                        } else if (errorMessage != null) {
                                result.m_message = InteropUtilities.buildStringFromChars (errorMessage, false);
                                void* voidErrorMessage = errorMessage;
                                deleteBOTLArray (ref voidErrorMessage);                 
                        }                       
                }                

                /// result parameter is just used as an out param for the error message (and to cut down on the number
                /// of return values end ups with in the method)
                bool CreateParent (WorkerResult result)
                {
                        // A null result has nowhere to report to, so the call fails without
                        // touching the file system.
                        if (result == null) {
                                return false;
                        }

                        if (string.IsNullOrEmpty (m_destination)) {
                                return false;
                        }

                        // Builds each ancestor of the destination in turn and creates any that are
                        // missing; the last path part is the restore target and is left for the
                        // copy. For "C:\a\b\f.txt" the parts are C:, a, b and f.txt: the drive
                        // part at index 0 is never created, then C:\a and C:\a\b are created if
                        // absent.
                        try {
                                char[] delimiterChars = { '/', '\\' };
                                string[] pathParts = m_destination.Split (delimiterChars);
                                string directoryName = string.Empty;

                                for (int i = 0; i < pathParts.Length - 1; ++i) {
                                        directoryName += pathParts [i];
                                        if (i > 0 && !Directory.Exists (directoryName)) {
                                                Directory.CreateDirectory (directoryName);
                                        }
                                        // Parts are rejoined with the platform separator, so
                                        // forward slashes in the destination become backslashes in
                                        // the directories created.
                                        directoryName += Path.DirectorySeparatorChar;
                                }

                                result.m_result = true;
                        } catch (Exception e) {
                                // Any I/O or permission error becomes a failed result with the
                                // full exception text, and the worker stops before copying.
                                result.m_result = false;
                                result.m_message = "Create directory failed: " + e.ToString ();
                                Trace.TraceInformation (e.ToString ());             
                        }

                        // Returns the flag it just set, so callers can test the call and read
                        // result for the message.
                        return result.m_result;
                }

                /// <summary>
                /// Runs on the worker thread. A destination that does not start with a drive letter
                /// and a colon exits before a result exists, so arguments.Result stays null and the
                /// completion handler shows nothing.
                /// </summary>
                void WorkerDoRestoreFileOrFolder (object sender, DoWorkEventArgs arguments)
                {
                        if (string.IsNullOrEmpty (m_destination) || (m_destination.Length < 2) || !Char.IsLetter (m_destination [0]) || (m_destination [1] != ':')) {
                                return;
                        }

                        WorkerResult result = new WorkerResult();
                        // For "D:\restore\x" the drive is "D:", the key used to suspend and later
                        // resume versioning.
                        string drive = m_destination.Substring (0, 2);
                        try {
                                // The gateway is recreated if missing, here and in finally, so the
                                // suspend and resume calls have an object to work on.
                                if (m_timeGateway == null) {
                                        m_timeGateway = new TimeGateway();
                                }
                                m_timeGateway.SuspendVersioning (drive, null);
       
                                // Returning here still runs the finally block, which resumes
                                // versioning and hands back the failed result with its message.
                                if (!CreateParent (result)) {
                                        return;
                                }

                                // The reparse point test comes first, so a linked folder is copied
                                // as a link and not walked as a directory. GetAttributes throws if
                                // the source is missing, and the catch turns that into a failure
                                // message.
                                FileAttributes attributes = File.GetAttributes (m_source);
                                if ((attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint) {
                                        CopyLink (result);
                                } else if ((attributes & FileAttributes.Directory) == FileAttributes.Directory) {
                                        CopyDirectoryTransacted (result);
                                } else {
                                        // A plain file overwrites an existing file at the
                                        // destination.
                                        File.Copy (m_source, m_destination, true);
                                        result.m_result = true;
                                        result.m_message = string.Format (s_resources.GetString("FileRestoreSucceeded"), TimePath.FileType (m_source));
                                }
                        } catch (Exception e) {
                                // The message names the user's selection and the exception text,
                                // replacing any message set before the throw.
                                result.m_result = false;
                                result.m_message = String.Format (s_resources.GetString("FileRestoreFailed"), m_selection, e.Message);
                        } finally {
                                if (m_timeGateway == null) {
                                        m_timeGateway = new TimeGateway();
                                }
                                // Resume runs after success, failure or early return, so this
                                // worker does not leave versioning suspended on the drive; the
                                // result is published here for the completion handler.
                                m_timeGateway.ResumeVersioning (drive, null);
                                arguments.Result = result;
                        }
                }

                /// <summary>
                /// Runs when the worker ends; the completion delegate is called first, even if no
                /// result was produced.
                /// </summary>
                void RunWorkerRestoreFileOrFolderCompleted (object sender, RunWorkerCompletedEventArgs arguments)
                {      
                        if (m_completionDelegate != null) {       
                                m_completionDelegate();
                        }

                        WorkerResult result = (WorkerResult)arguments.Result;
                        if (result == null) {
                                return;
                        }
                        // Success and failure share the message box and differ only in its icon.
                        if (result.m_result) {
                                MessageBox.Show (result.m_message, s_resources.GetString("ProductName"), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                        } else {
                                MessageBox.Show (result.m_message, s_resources.GetString("ProductName"), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                        }
                }

                /// <summary>
                /// Returns null without prompting if source, destination or selection is empty, and
                /// also returns null if the user declines; No is the default button. On Yes it
                /// starts the worker and returns a progress message at once, before the restore
                /// completes.
                /// </summary>
                public string AsyncRun()
                {
                        if (string.IsNullOrEmpty (m_source) || string.IsNullOrEmpty (m_destination) || string.IsNullOrEmpty (m_selection)) {
                                return null;
                        }

                        DialogResult result = MessageBox.Show (string.Format (s_resources.GetString("ConfirmFileRestore"), m_selection, m_time),
                                                            s_resources.GetString("ProductName"),
                                                            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

                        string message = null;
                        if (result == DialogResult.Yes) {
                                BackgroundWorker worker = new BackgroundWorker();
                                worker.DoWork += WorkerDoRestoreFileOrFolder;
                                worker.RunWorkerCompleted += RunWorkerRestoreFileOrFolderCompleted;
                                worker.RunWorkerAsync();

                                message = string.Format (s_resources.GetString ("RestoringFile"), TimePath.FileType (m_source),
                                                            m_selection, m_time);                                                                                                                                   
                        }
                        return message;
                }

                /// <summary>
                /// Path that is read by the copy; its attributes decide between a link, directory
                /// or file copy.
                /// </summary>
                string m_source;
                /// <summary>
                /// Target path; it must start with a drive letter and a colon for the worker to
                /// run, and missing parent folders are created for it.
                /// </summary>
                string m_destination;
                /// <summary>
                /// Display name used in the confirmation, progress and failure messages.
                /// </summary>
                string m_selection;
                string m_time;

                CompletionDelegate m_completionDelegate;
                
                /// <summary>
                /// Created in the constructor and recreated by the worker if null; it serves the
                /// suspend and resume pair around the copy.
                /// </summary>
                TimeGateway m_timeGateway;
        }
}
