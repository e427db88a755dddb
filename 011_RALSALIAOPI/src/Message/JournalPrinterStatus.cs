/*
 * Status values the journal printer can report, from Available to Unavailable.
 */
namespace RALSALIA.OPI.Message
{
    public enum JournalPrinterStatus
    {
        Available,
        PaperLow,
        PaperEnpty,
        PrintLocal,
        Unavailable
    }
}
