/*
 * The possible device targets: Extern and Local.
 */
namespace RALSALIA.OPI.Message
{
    public enum Target
    {
        Extern,
        Local
    }
}
