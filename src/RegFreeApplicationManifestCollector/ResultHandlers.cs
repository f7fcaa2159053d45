/*
 * Callback types for plain and severity-tagged messages, plus the severity levels those messages
 * carry.
 */
namespace torneTec.Regfree.Utilities
{
    public delegate void NotificationHandler(string message);

    public delegate void ResultHandler(string message, ResultType type);

    public enum ResultType
    {
        None = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
    }
}
