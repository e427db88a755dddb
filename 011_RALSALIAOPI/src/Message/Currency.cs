/*
 * Lists the currency codes that messages can name.
 */
namespace RALSALIA.OPI.Message
{
    public enum Currency
    {
        CHF,
        CHW,
        EUR
    }
}
