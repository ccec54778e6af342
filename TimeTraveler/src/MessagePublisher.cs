namespace TimeTraveler {

    /// <summary>
    /// This interface defines the publisher of messages.  
    /// </summary>
    public interface MessagePublisher {

        /// <summary>
        /// This method is called when the MessagePublisher needs to publish a string to the interested parties.
        /// </summary>
        void Publish( string Message, bool error );

        /// <summary>
        /// Raised while a long operation runs, then cleared when it ends.
        /// </summary>
        void Busy( bool busy );
    }
}
