/*
 * Defines a service status record and a set of state codes laid out like the Windows
 * SERVICE_STATUS structure and its current-state values.
 */
using System.ServiceProcess;

namespace TimeInformation
{
    public struct SERVICE_STATUS
    {
        public int serviceType;
        public int currentState;
        public int controlsAccepted;
        public int win32ExitCode;
        public int serviceSpecificExitCode;
        public int checkPoint;
        public int waitHint;
    };
    /// <summary>
    /// Numbered 1 for stopped through 7 for paused.
    /// </summary>
    public enum State
    {
        SERVICE_STOPPED = 1,
        SERVICE_START_PENDING = 2,
        SERVICE_STOP_PENDING = 3,
        SERVICE_RUNNING = 4,
        SERVICE_CONTINUE_PENDING = 5,
        SERVICE_PAUSE_PENDING = 6,
        SERVICE_PAUSED = 7,
    };
}
