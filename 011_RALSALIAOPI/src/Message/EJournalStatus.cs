/*
 * States the EJournal can report: Available, MemoryLow or Unavailable.
 */
namespace RALSALIA.OPI.Message
{
    public enum EJournalStatus
    {
        Available,
        MemoryLow,
        Unavailable
    }
}
