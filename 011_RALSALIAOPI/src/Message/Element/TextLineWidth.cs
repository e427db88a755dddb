/*
 * Width of a text line: Single or Double.
 */
namespace RALSALIA.OPI.Message.Element
{
    public enum TextLineWidth
    {
        Single,
        Double
    }
}
