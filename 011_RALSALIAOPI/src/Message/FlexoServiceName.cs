/*
 * Names the Flexo services: Giftcard and PosPrinting.
 */
namespace RALSALIA.OPI.Message
{
    public enum FlexoServiceName
    {
        Giftcard,
        PosPrinting
    }
}
