/*
 * Names the commands that a device request can carry.
 */
namespace RALSALIA.OPI.Message
{
    public enum DeviceRequestCommand
    {
        GetMenu,
        GetDecimals,
        GetChar,
        GetConfirmation
    }
}
