/*
 * Defines an exception whose only data is the message passed to Exception.
 */
using System;

namespace TimeTraveler
{
    public class DuplicateException : Exception
    {
        public DuplicateException(
            string message)
            : base(message)
        {
        }
    }
}
