using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;
using System.Security;

namespace TimeTraveler {
    /// <summary>
    /// Pairs a success flag with a message.
    /// </summary>
    public class WorkerResult {
        public bool m_result;
        public string m_message;
    }

    public class AsyncOperation {
        private AsyncOperationCallback m_callback;
        /// <summary>
        /// Stays false until the operation sets it.
        /// </summary>
        private bool m_result = false;
        private String m_errorMessage;

        /// <summary>
        /// The base does nothing; subclasses put their work here.
        /// </summary>
        public virtual void Execute(){}

        public AsyncOperationCallback Callback {
            get { return m_callback; }
            set { m_callback = value; }
        }

        public bool Result {
            get { return m_result; }
            set { m_result = value; }
        }

        public String ErrorMessage {
            get { return m_errorMessage; }
            set { m_errorMessage = value; }
        }
    }

}
