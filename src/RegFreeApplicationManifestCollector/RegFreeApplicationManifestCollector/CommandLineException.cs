using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Tornetec.RegFreeApplicationManifestCollector
{
    /// <summary>
    /// Thrown for any bad, missing or conflicting command-line input. Main catches only this type,
    /// sets exit code 1, and prints the message followed by the usage text. Any other exception
    /// reaches the unhandled-exception handler and is logged instead. The attribute and the
    /// protected constructor keep the type serializable.
    /// </summary>
    [Serializable]
    public class CommandLineException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandLineException"/> class.
        /// </summary>
        public CommandLineException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandLineException"/> class.
        /// </summary>
        /// <param name="message">The error message.</param>
        public CommandLineException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandLineException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="inner">The inner.</param>
        public CommandLineException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandLineException"/> class
        /// with serialized data.
        /// </summary>
        /// <param name="info">The <see cref="System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object
        /// data about the exception being thrown.</param>
        /// <param name="context">The <see cref="System.Runtime.Serialization.StreamingContext"/> that contains contextual information
        /// about the source or destination.</param>
        /// <exception cref="System.ArgumentNullException">The <paramref name="info"/> parameter is null.
        /// </exception>
        /// <exception cref="System.Runtime.Serialization.SerializationException">The class name is null or
        /// <see cref="System.Exception.HResult"/> is zero (0).
        /// </exception>
        protected CommandLineException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
