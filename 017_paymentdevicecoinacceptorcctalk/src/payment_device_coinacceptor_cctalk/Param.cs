using System.Text.Json;
using System.IO;
using Elvotor.Util;

namespace payment_device_coinacceptor_cctalk
{
    /// <summary>
    /// Global parameters for the job.
    /// </summary>
    class Param
    {

        /// <summary>
        /// Name used for log functions.
        /// </summary>
        private const string ModuleName = "Param";

        /// <summary>
        /// Static member to load parameters from JSON file.
        /// </summary>
        /// <param name="fileName">Path &amp; filename of JSON parameter file</param>
        /// <returns>Loaded parameters</returns>
        public static Param LoadParam(string fileName)
        {
            Param param = new Param();

            string parameters = File.ReadAllText(fileName);
            // Property names are matched case-sensitively by default, so the JSON keys must be
            // "global" and "coinAcceptor". A missing file throws, and a JSON null returns null.
            return JsonSerializer.Deserialize<Param>(parameters);

        }

        /// <summary>
        /// Parameters common to all jobs
        /// </summary>
        public ParamGlobal global { get; set; }

        /// <summary>
        /// Parameters specific to coin acceptor
        /// </summary>
        public ParamCoinAcceptor coinAcceptor { get; set; }

        /// <summary>
        /// Check JSON values and set default values if missing.
        /// </summary>
        public void CheckParams()
        {

            // Both sections must be present. A missing one leaves its property null, and this call
            // then throws.
            global.CheckParams();
            coinAcceptor.CheckParams();

        }

    }

}
