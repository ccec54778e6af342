namespace TimeTraveler {

    /// <summary>
    /// This interface should be inherited by all HistoryObservers.
    /// </summary>
    public interface HistoryObserver {

        /// <summary>
        /// Called when a new MountPoint is available.
        /// </summary>
        /// <param name="volumeName"> The volume with the MountPoint associated to it.</param>
        void Notify( string volumeName );

        /// <summary>
        /// Called when observers should refresh everything, not just one volume.
        /// </summary>
        void Notify();
    }
}
