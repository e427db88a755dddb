/*
 * Holds the terminal settings read by the polling thread: the serial port and speed opened at
 * startup, and the delivery timeout, which is passed on as a ushort.
 */
namespace payment_device_valinabe {
	internal class ValinaBETerminalParam
	{
		public string CommPortDevice { get; set; }
		public int CommPortSpeed { get; set; }
		public int ProductDeliveryTimeoutSecs { get; set; }
		public bool CanSessionBeClosed { get; set; }
		public ValinaBETerminalParam()
		{
			// Port parameters
			CommPortDevice = "/dev/ttyS0";
			CommPortSpeed = 9600;
			CanSessionBeClosed = false;
			ProductDeliveryTimeoutSecs = 120;
		}
	}
}
