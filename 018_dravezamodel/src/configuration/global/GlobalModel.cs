using draveza.model.configuration;
using System;
using System.Collections.Generic;

namespace draveza.model.configuration.@global
{
    /// <summary>
    /// Global model
    /// </summary>
    public class GlobalModel : DravezaConfigurationModelBase
    {
        public string MachineName { get; set; }

        /// <summary>
        /// A plain string, not the MachineType enum, so no value check applies.
        /// </summary>
        public string MachineType { get; set; }

        public string MachineModel { get; set; }

        public string Version { get; set; }
        public string Operator { get; set; } 
        /// <summary>
        /// Null when the localization tag is absent.
        /// </summary>
        public LocalizationModel Localization { get; set; }
    }

    /// <summary>
    /// Localization Information
    /// </summary>
    public class LocalizationModel
    {
        /// <summary>
        /// Language to be used
        /// </summary>
        public string Language { get; set; }

        /// <summary>
        /// Phone sms prefix code
        /// </summary>
        public string PhonePrefix { get; set; }

        /// <summary>
        /// Currency use to defined price
        /// </summary>
        public CurrencyModel Currency { get; set; }
    }

    /// <summary>
    /// Money currency
    /// </summary>
    public class CurrencyModel
    {
        /// <summary>
        /// TRUE if symbol must be shown before amout, FALSE if after
        /// </summary>
        public bool BeforeAmount { get; set; }

        /// <summary>
        /// Default symbol to be used
        /// </summary>
        public string Symbol { get;  set; }

        /// <summary>
        /// Alternative symbol may also be supported
        /// </summary>
        public string SymbolAlternative { get; set; }
    }

    /// <summary>
    /// Peak hours configuration / NOT Taken off for now since it could be used
    ///   later down the road
    /// </summary>
    public class PeakHoursModel : DravezaConfigurationModelBase
    {
        /// <summary>
        /// Days left out stay null, unlike RebootModel where they read as zero.
        /// </summary>
        public PeakHoursInfo Monday { get; set; }
        public PeakHoursInfo Tuesday { get; set; }
        public PeakHoursInfo Wednesday { get; set; }
        public PeakHoursInfo Thursday { get; set; }
        public PeakHoursInfo Friday { get; set; }
        public PeakHoursInfo Saturday { get; set; }
        public PeakHoursInfo Sunday { get; set; }
    }

    /// <summary>
    /// Peak hours day list
    /// </summary>
    public class PeakHoursInfo
    {
        public List<PeakHoursInterval> PeakHours { get; set; }
    }

    /// <summary>
    /// Peake hours
    /// </summary>
    public class PeakHoursInterval
    {
        /// <summary>
        /// Nothing here requires Start to come before End.
        /// </summary>
        public TimeSpan Start { get; set; }
        public TimeSpan End { get; set; }
    }

    /// <summary>
    /// Daily reboot model used by SW
    /// </summary>
    public class RebootModel : DravezaConfigurationModelBase
    {
        /// <summary>
        /// An absent day reads as TimeSpan.Zero and cannot be told apart from a zero set on
        /// purpose.
        /// </summary>
        public TimeSpan Monday { get; set; }
        public TimeSpan Tuesday { get; set; }
        public TimeSpan Wednesday { get; set; }
        public TimeSpan Thursday { get; set; }
        public TimeSpan Friday { get; set; }
        public TimeSpan Saturday { get; set; }
        public TimeSpan Sunday { get; set; }
    }
}
