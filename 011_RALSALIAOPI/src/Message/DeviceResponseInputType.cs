/*
 * Selects which GetDeviceResponse branch fills the input fields; Multiple has no branch.
 */
namespace RALSALIA.OPI.Message
{
    public enum DeviceResponseInputType
    {
        None,
        Failure,
        Number,
        String,
        Boolean,
        Multiple
    }
}
