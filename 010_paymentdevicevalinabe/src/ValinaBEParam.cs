/*
 * Reads a JSON file into the global and terminal settings. A section missing from the file leaves
 * its property null, while fields missing within a section keep their constructor defaults.
 */
using System.IO;
using System.Text.Json;
using Elvotor.Util;

namespace payment_device_valinabe
{
	internal class ValinaBEParam
	{
		// Log module name
		private const string ModuleName = "ValinaBEParam";

		public ValinaBEGlobalParam global {get;set;}
		
		public ValinaBETerminalParam terminal { get; set; }

		public static ValinaBEParam LoadParam(string fileName)
		{
			ValinaBEParam param = new();
			string JSONParams = File.ReadAllText(fileName);
			param = JsonSerializer.Deserialize<ValinaBEParam>(JSONParams);
			return param;
		}
	}
}
