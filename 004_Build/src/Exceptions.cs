using System;

namespace ValtaLia
{
    /// <summary>
    /// Generic exception
    /// </summary>
    public class MLNoUsersException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public MLNoUsersException()
            : base() { }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Exception message</param>
        public MLNoUsersException(string message)
            : base(message) { }
    }
}
