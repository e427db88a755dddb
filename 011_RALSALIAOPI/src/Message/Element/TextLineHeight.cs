/*
 * Height of a text line: Single or Double.
 */
namespace RALSALIA.OPI.Message.Element
{
    public enum TextLineHeight
    {
        Single,
        Double
    }
}
