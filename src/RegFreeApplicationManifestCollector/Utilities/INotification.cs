using System;

namespace Tornetec.Regfree.Utilities
{
    /// <summary>
    /// Defines a method that handles generic notification messages.
    /// </summary>
    /// <param name="message">The message from the notification.</param>
    public delegate void NotificationHandler(String message);

    /// <summary>
    /// Defines a method that handles to notification result messages.
    /// </summary>
    /// <param name="message">The message from the event.</param>
    /// <param name="type">The message type.</param>
    public delegate void ResultHandler(String message, ResultType type);

    /// <summary>
    /// Defines the possible types of result messages.
    /// </summary>
    public enum ResultType
    {
        /// <summary>
        /// No message type defined.
        /// </summary>
        None,
        /// <summary>
        /// An info message.
        /// </summary>
        Info,
        /// <summary>
        /// A warning message.
        /// </summary>
        Warning,
        /// <summary>
        /// An error message.
        /// </summary>
        Error
    }
}
