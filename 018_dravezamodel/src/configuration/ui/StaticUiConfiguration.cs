namespace draveza.model.configuration.ui
{
    /// <summary>
    /// Model to map the StaticUiConfiguration.xml file in the Config folder
    /// </summary>
    public class StaticUiConfiguration : DravezaConfigurationModelBase
    {
        /// <summary>
        /// Nullable backing fields let an absent setting fall back to the defaults in the getters
        /// below.
        /// </summary>
        private bool? _displayOptin;
        private bool? _displayPromoCode;
        private bool? _displaySmsNotif;
        private bool? _displayHotline;
        private int? _notificationDelay;

        /// <summary>
        /// Indicates if the print ticket must be displayed
        /// </summary>
        public bool DisplayPrintTicket { get; set; }

        /// <summary>
        /// Indicates if the opt-in fields must be displayed in the receipt
        /// </summary>
        public bool? DisplayOptin
        {
            // Returns true when unset; assigning null restores that default, so this getter never
            // yields null.
            get => (_displayOptin == null) ? true : _displayOptin;
            set => _displayOptin = value;
        }

        /// <summary>
        /// Indicates if the promo code field must be displayed in the receipt
        /// </summary>
        public bool? DisplayPromoCode
        {
            // Same rule as DisplayOptin: null means true.
            get => (_displayPromoCode == null) ? true : _displayPromoCode;
            set => _displayPromoCode = value;
        }

        /// <summary>
        /// Indicates if the SMS notification field must be displayed in the receipt
        /// </summary>
        public bool? DisplaySmsNotif
        {
            get => (_displaySmsNotif == null) ? true : _displaySmsNotif;
            set => _displaySmsNotif = value;
        }

        /// <summary>
        /// Indicates if the management tel number must be displayed in the receipt
        /// </summary>
        public bool? DisplayHotline
        {
            get => (_displayHotline == null) ? true : _displayHotline;
            set => _displayHotline = value;
        }

        /// <summary>
        /// Contact validation delay after the date confirmation (multiple input)
        /// </summary>
        public int? NotificationDelay
        {
            // Defaults to 5 when unset; zero or negative values are returned exactly as set.
            get => (_notificationDelay == null) ? 5 : _notificationDelay;
            set => _notificationDelay = value;
        }
    }
}
