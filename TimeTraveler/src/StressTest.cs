/*
 * Calls Increment on a ForwardIterator about once per second on a named background thread until it
 * is stopped. Start launches the thread and Stop sets the shutdown flag, then waits for the loop
 * to finish its current increment and sleep. Because the thread is a background thread, it does
 * not keep the process alive.
 */
namespace TimeTraveler
{
    using System.Threading;
    using System.Security.Permissions;

    internal class StressTest
    {
        ForwardIterator m_iterator;
        Thread m_thread;
        bool m_shutdown = false;

        public StressTest(ForwardIterator iterator)
        {
            m_iterator = iterator;
            m_thread = new Thread(new ThreadStart(Run));
            m_thread.Name = "StressTest";
            m_thread.IsBackground = true;
        }

        /// <summary>
        /// Thread.Start can run only once, so calling Start again throws ThreadStateException.
        /// </summary>
        public void Start()
        {
            m_thread.Start();
        }

        public void Stop()
        {
            m_shutdown = true;
            m_thread.Join();
        }

        void Run()
        {
            while (!m_shutdown)
            {
                m_iterator.Increment();
                Thread.Sleep(1000);
            }
        }
    };
}
