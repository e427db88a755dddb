/*
 * The two directions of a device request: Output and Input.
 */
namespace RALSALIA.OPI.Message
{
    public enum DeviceRequestType
    {
        Output,
        Input
    }
}
