/*
 * Numeric codes for messages from the UWP side, using only 0 and 2.
 */
namespace CommandInterface
{
    public enum UWPCommands
    {
        SEND_TOAST = 0,

        UWP_EXITED = 2

    }
}
