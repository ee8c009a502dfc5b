using System;

namespace Util.SybeVo
{
    /// <summary>
    /// Application exception class.
    /// </summary>
    public class ApplicationInfoException : Exception
    {
        /// <summary>
        /// Creates an instance of application exception.
        /// </summary>
        /// <param name="message">Message.</param>
        public ApplicationInfoException(string message) : base(message)
        {
        }
    }
}
