/*
 * Status values a printer can report; the members match JournalPrinterStatus.
 */
namespace RALSALIA.OPI.Message
{
    public enum PrinterStatus
    {
        Available,
        PaperLow,
        PaperEnpty,
        PrintLocal,
        Unavailable
    }
}
