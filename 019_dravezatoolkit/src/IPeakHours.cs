using System.Threading.Tasks;

namespace draveza.toolkit
{
    /// <summary>
    /// Only two states. Anything other than Peak selects the off-peak programmes.
    /// </summary>
    public enum PeakHour
    {
        Peak,
        OffPeak
    }
    
    public interface IPeakHours
    {
        PeakHoursData Data { get; set; }
        PeakHour CheckPeakHourNow();
        Task<bool> Save();
    }
}
