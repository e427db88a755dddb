/*
 * Service application identifiers; Flexo is the only member.
 */
namespace RALSALIA.OPI.Message
{
    public enum ServiceApplicationID
    {
        Flexo
    }
}
