/*
 * Restores the system to a chosen sequence number after the user confirms, running the restore on
 * a BackgroundWorker so the caller returns at once. When the worker finishes, the completion
 * delegate is called first, then the machine reboots on success or an error box shows the failure
 * message. One TimeGateway is shared by all instances.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using ZenbeRix;

namespace TimeTraveler
{
    internal class RestoreSystemAction
    {
        // Constructor/Destructor

        #region CONSTRUCTOR/DESTRUCTOR

        static RestoreSystemAction()
        {
            s_resources = new System.ComponentModel.ComponentResourceManager(typeof(TimeTraveler));
            // One gateway is created for the class and shared by every action.
            m_timeGateway = new TimeGateway();
        }

        public RestoreSystemAction(uint sequenceNumber, CompletionDelegate completionDelegate)
        {
            m_sequenceNumber = sequenceNumber;
            m_completionDelegate = completionDelegate;
        }
        #endregion

        // Event Handlers

        #region EVENT HANDLERS
        private void WorkerDoRestoreSystem(object sender, DoWorkEventArgs arguments)
        {
            string message = null;
            WorkerResult result = new WorkerResult();

            if(m_timeGateway == null)
            {
                m_timeGateway = new TimeGateway();
            }
            // RestoreSystem reports success as a bool and may return a failure text through
            // message.
            result.m_result = m_timeGateway.RestoreSystem(m_sequenceNumber, ref message);

            // A failure without a message falls back to the SystemRestoreFailed resource; on
            // success m_message is not set.
            if(!result.m_result)
            {
                if(message != null)
                {
                    result.m_message = message;
                }
                else
                {
                    result.m_message = s_resources.GetString("SystemRestoreFailed");
                }
            }
            // The WorkerResult is handed to the completed handler through Result.
            arguments.Result = result;
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it, so the message box and
        /// reboot run there.
        /// </summary>
        private void RunWorkerRestoreSystemCompleted(object sender, RunWorkerCompletedEventArgs arguments)
        {
            // The completion delegate runs before either the reboot or the error box.
            if(m_completionDelegate != null)
            {
                m_completionDelegate();
            }
            WorkerResult result = (WorkerResult)arguments.Result;

            if(result.m_result)
            {
                SystemManagement.Reboot();
            }
            else
            {
                MessageBox.Show(result.m_message, s_resources.GetString("ProductName"), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }
        }
        #endregion

        // Public member functions

        #region PUBLIC MEMBERS
        public string AsyncRun()
        {
            // No is the default button, so pressing Enter declines the restore.
            DialogResult answer = MessageBox.Show(s_resources.GetString("ConfirmSystemRestore"), s_resources.GetString("ProductName"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            string statusMessage = null;

            if(answer == DialogResult.Yes)
            {
                BackgroundWorker worker = new BackgroundWorker();

                worker.DoWork += new DoWorkEventHandler(WorkerDoRestoreSystem);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerRestoreSystemCompleted);
                worker.RunWorkerAsync();

                statusMessage = s_resources.GetString("PreparingToRestore");
            }
            // Null when the user declines; otherwise the preparing text is returned while the
            // restore is still running.
            return statusMessage;
        }
        #endregion

        // Public types

        #region PUBLIC TYPES
        public delegate void CompletionDelegate();
        #endregion

        // Private members

        #region PRIVATE MEMBERS
        private static System.ComponentModel.ComponentResourceManager s_resources;
        /// <summary>
        /// Restore point passed to RestoreSystem.
        /// </summary>
        uint m_sequenceNumber;
        CompletionDelegate m_completionDelegate;
        /// <summary>
        /// Static, so the same gateway serves every action, and the worker recreates it if it is
        /// null.
        /// </summary>
        static TimeGateway m_timeGateway;
        #endregion
    };
}
