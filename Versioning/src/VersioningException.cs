using System;

namespace Versioning
{
    /// <summary>
    /// Exception raised by the algorithms and their parameter validation.
    /// </summary>
    public class VersioningException : Exception
    {
        /// <summary>
        /// Message-only constructor; callers wrap inner failures by copying their text.
        /// </summary>
        public VersioningException(string message)
            : base(message)
        {
        }
    }
}
