using Elvotor.Util;

namespace payment_device_ixdara
{
    /// <summary>
    /// The constructor defaults apply unless the properties are assigned afterwards. LogFilePath
    /// and TicketPath have no setter and are fixed at construction.
    /// </summary>
    class IxdaraGlobalParam
    {
        /// <summary>
        /// Verbosité des logs
        /// </summary>
        public LogFile.eLogLevel LogLevel { get; set; }

        /// <summary>
        /// Durée de conservation des logs (en jours)
        /// </summary>
        public uint LogKeepDays { get; set; }

        /// <summary>
        /// Heure début de la maintenance de l'application en heure HH:MM
        /// </summary>
        public string MaintenanceTimeStart { get; set; }

        /// <summary>
        /// Heure de fin de la maintenance de l'application en heure HH:MM
        /// </summary>
        public string MaintenanceTimeStop { get; set; }

        /// <summary>
        /// Chemin du répertoire où se trouve l'executable MCL ou SWIM Ixdara
        /// </summary>
        public string IxdaraClientPath { get; set; }

        /// <summary>
        /// Chemin du fichier de trace SWIM
        /// </summary>
        public string IxdaraTraceFilePath { get; set; }

        /// <summary>
        /// Taille max du fichier de trace SWIM
        /// </summary>
        public int IxdaraTraceFileMaxSize { get; set; }

        /// <summary>
        /// Code ISO devise Ixdara
        /// </summary>
        public int IxdaraCurrencyCode { get; set; }

        /// <summary>
        /// Autorisation de paiement avec carte de test
        /// </summary>
        public bool IxdaraAllowTestCards { get; set; }

        /// <summary>
        /// Timeout en secondes d'attente de la carte lors d'un paiement
        /// </summary>
        public int IxdaraWaitCardTimeoutSec { get; set; }

        /// <summary>
        /// Timeout en ms pour l'autorisation
        /// </summary>
        public int AutorisationTimeoutMs { get; set; }

        /// <summary>
        /// Timeout en ms pour la question ticket chez le commerçant
        /// </summary>
        public int NoReceiptTimeoutMs { get; set; }

        /// <summary>
        /// Timeout en ms pour l'attente d'insertion d'une carte
        /// </summary>
        public int CardInsertionTimeoutMs { get; set; }

        /// <summary>
        /// Timeout en ms pour l'enregistrement d'une transaction dans l'équipement
        /// </summary>
        public int RecordTimeoutMs { get; set; }

        /// <summary>
        /// Timeout en ms pour le reset de l'équipement
        /// </summary>
        public int ResetTimeoutMs { get; set; }

        /// <summary>
        /// <para>Media de paiment autorisé</para>
        /// <para> : Autorisé pour tous les cartes 0x00000000</para>
        /// <para> : Code Banque 0x00000001 uniquement</para>
        /// <para> : Code Commercant 0x00000002 uniquement</para>
        /// <para> : Mastercard uniquement 0x00000004 uniquement</para>
        /// <para> : Code Banque et Commercant 0x00000003 uniquement</para>
        /// </summary>
        public int PaymentMediaAllowed { get; set; }

        /// <summary>
        /// Chemin du répertoire où se trouvent les logs
        /// </summary>
        public string LogFilePath { get; }

        /// <summary>
        /// Chemin du répertoire où se trouvent les tickets
        /// </summary>
        public string TicketPath { get; }

        /// <summary>
        /// Constructeur
        /// </summary>
        public IxdaraGlobalParam()
        {
            LogLevel = LogFile.eLogLevel.WARNING;
            LogKeepDays = 15;
            MaintenanceTimeStart = "22:00";
            MaintenanceTimeStop = "06:00";
            IxdaraClientPath = ".";
            IxdaraTraceFilePath = "./WLOG";
            IxdaraTraceFileMaxSize = 4200;
            // 978 is the ISO 4217 numeric code for the euro. It is sent as the D0 value.
            IxdaraCurrencyCode = 978;
            IxdaraAllowTestCards = false;
            IxdaraWaitCardTimeoutSec = 30;
            // 0 leaves the D2D tag out of authorisation requests, allowing every card type.
            PaymentMediaAllowed = 0;
            // The client casts these int timeouts to uint, so a negative value wraps to a very
            // large wait. 180000 ms is 3 minutes.
            AutorisationTimeoutMs = 180000;
            // 720000 ms, which is 12 minutes. It matches the fixed TM0 of 7200 sent by
            // AskForNoReceipt at the /100 scale.
            NoReceiptTimeoutMs = (12 * 60 * 1000);
            CardInsertionTimeoutMs = 30000;
            RecordTimeoutMs = (60000);
            // 300000 ms is sent as TM0 3000 by SoftReset. The host's own wait there stays at 25000
            // ms.
            ResetTimeoutMs = 300000;
            LogFilePath = draveza.toolkit.ProjectInformations.Instance.GetLogFolder();
            TicketPath = draveza.toolkit.ProjectInformations.Instance.GetPaymentReceiptFolder();
        }
    }
}
