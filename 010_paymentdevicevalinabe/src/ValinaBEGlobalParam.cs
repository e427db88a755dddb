/*
 * Holds global settings: the log level and amount bounds can be set from JSON, but the get-only
 * log and receipt folders always come from ProjectInformations at construction.
 */
using draveza.toolkit;
using Elvotor.Util;

namespace payment_device_valinabe {
	internal class ValinaBEGlobalParam
	{
		public LogFile.eLogLevel LogLevel { get; set; }
		public uint MinAmount { get; set; }
		public uint MaxAmount { get; set; }
		public string LogFilePath { get; }
		public string TicketPath {get; }
		public ValinaBEGlobalParam()
		{
			LogLevel = LogFile.eLogLevel.WARNING;
			LogFilePath = ProjectInformations.Instance.GetLogFolder();
			TicketPath = ProjectInformations.Instance.GetPaymentReceiptFolder();
		}
	}
}
