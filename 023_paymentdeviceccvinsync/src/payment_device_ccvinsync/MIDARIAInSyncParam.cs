/*
 * Loads the whole configuration from a JSON file into global, terminal and ticket sections, which
 * CBThread reads to build its terminal client. With System.Text.Json defaults, keys must match
 * these lowercase property names exactly.
 */
using System.IO;
using System.Text.Json;
using Elvotor.Util;

namespace payment_device_ccvinsync
{
    internal class MIDARIAInSyncParam
    {
        #region Static methods

        private const string ModuleName = "MIDARIAInSyncParam";

        public static MIDARIAInSyncParam LoadParam(string fileName)
        {
            MIDARIAInSyncParam result = new MIDARIAInSyncParam();

            string text = File.ReadAllText(fileName);
            // A missing file throws; sections absent from the file stay null, and a file holding
            // only a JSON null yields null despite the null-forgiving operator.
            return JsonSerializer.Deserialize<MIDARIAInSyncParam>(text)!;
        }

        #endregion

        #region Attributes and properties

        public MIDARIAInSyncGlobalParam global { get; set; }

        public MIDARIAInSyncTerminalParam terminal { get; set; }

        public MIDARIAInSyncTicketParam ticket { get; set; }

        #endregion
    }
}
