/*
 * Log levels for board communication; Initialize defaults to Message.
 */
namespace Draveza.Board
{
    public enum VelbeTroLogLevel
    {
        None,
        Debug,
        Message,
        Error,
    }
}
