/*
 * Reads the JSON configuration into a global section and a note reader section, and logs both
 * through CheckParams.
 */
using System.IO;
using System.Text.Json;

namespace payment_device_notereader_cctalk
{
    class Param
    {
        private const string ModuleName = "Param";

        public ParamGlobal global { get; set; }
        public ParamNoteReader noteReader { get; set; }

        public static Param LoadParam(string fileName)
        {
            Param param = new Param();
            string json = File.ReadAllText(fileName);
            param = JsonSerializer.Deserialize<Param>(json);
            return param;
        }

        /// <summary>
        /// Assumes both sections were present in the JSON.
        /// </summary>
        public void CheckParams()
        {
            global.CheckParams();
            noteReader.CheckParams();
        }
    }
}
