namespace TimeTraveler
{
    using System;
    using System.Diagnostics;
    using System.ServiceProcess;
    using System.Windows.Forms;
    using ZenbeRix;
    using Microsoft.Win32;
    using TimeInformation;

    /// <summary>
    /// Carries one integer time value that can be read and replaced.
    /// </summary>
    public interface ITime
    {
        int TimeValue { get; set; }
    }

    /// <summary>
    /// Callbacks through which other parts report status text to the user; error marks the text as
    /// a failure rather than plain progress.
    /// </summary>
    public interface MessagePublisher
    {
        void Publish(string message, bool error);
        /// <summary>
        /// Busy(true) and Busy(false) are expected to come in pairs around a long operation.
        /// </summary>
        void Busy(bool busy);
    }

    /// <summary>
    /// Operations the main window offers to its forms and controls, covering activation, restore,
    /// compare and time navigation.
    /// </summary>
    public interface ITimeTraveler
    {
        //User is asking to GUI to start activation process.
        void Activate(string email, string productKey);

        //User is asking to GUI to start deactivation process.
        void Deactivate(string email, string productKey);

        //User is asking to GUI for its current activation state.
        void GetActivationState(out ActivationState state, out DateTime expirationTime);

        //Activate form spawn for getting activation information from user.
        void SpawnActivationForm(MessagePublisher publisher);

        //Process key press
        void KeyPressed(KeyEventArgs arguments);

        //Alert
        void SetTooltipText(string text);

        //Volume changed notification
        void Notify(string volumeName);

        //Volumes changed notification
        void Notify();

        //Restore to a specific sequence number
        void RestoreSystem(uint sequenceNumber);

        //Restore to a specific time
        void RestoreFileOrFolder(string selection, string time, int pointInTimeIndex);

        // Compare content of a specified folder on 2 different dates
        void CompareFileOrFolder(string selection, string time1, string time2, int firstPointInTimeIndex, int secondPointInTimeIndex);

        //Populate time tracker (for new hard drive)
        void PopulateTimeTracker();

        //Zoom change
        void ZoomInNotification();

        //Zoom change 
        void ZoomOutNotification(bool setState);

        //True if we are setting the TimeNavigationTackBar
        bool SettingTimeNavigationTrackBar { set; }
    }

    /// <summary>
    /// Selects which stored activation value is being asked for: the product key or the email
    /// address.
    /// </summary>
    public enum InformationType { ProductKey, EmailAddress };
}
