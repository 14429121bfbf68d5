namespace GalmeZo.Environment.Common
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A <strong>MasterException</strong> is the super-class for any exception
    /// that this solution wants to mark specifically as of being a .NET exception
    /// aggregating one or more separate exceptions which each may inherit from
    /// this exception, this is also why this class derives from
    /// <see cref="AggregateException"/>.
    /// </summary>
    public class MasterException : AggregateException
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="MasterException"/> class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerExceptions">The exceptions that are wrapped in this exception.</param>
        public MasterException(string message, IEnumerable<Exception> innerExceptions) : base(message, innerExceptions)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MasterException"/> class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or a null reference (Nothing in Visual Basic) if no inner exception is specified.</param>
        public MasterException(string message, Exception innerException) : base(message, innerException)
        {
        }

        #endregion
    }
}
