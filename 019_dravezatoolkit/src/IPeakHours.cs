/*
 * Exposes peak-hours settings, classifies the current time as Peak or OffPeak, and saves the
 * settings asynchronously.
 */
using System.Threading.Tasks;
using draveza.model.configuration.global;

namespace draveza.toolkit
{
    public enum PeakHour
    {
        Peak,
        OffPeak
    }
    
    public interface IPeakHours
    {
        PeakHoursModel Data { get; set; }
        PeakHour CheckPeakHourNow();
        Task<bool> Save();
    }
}
