/*
 * Loads the accepted coin and bill values from a JSON configuration file into a static
 * AcceptedMoney that all instances share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NLog;
using System.Text.Json;

namespace draveza.toolkit.configuration
{
    public class AcceptedMoney
    {
        public List<decimal> ListCoin { get; set; }
        public List<decimal> ListBill { get; set; }
    }
    
    public class PaymentConfiguration : IPaymentConfiguration
    {
        /// <summary>
        /// Shared by every instance; the constructor loads it only while it is still null, so a
        /// failed load leaves it null and the next construction retries.
        /// </summary>
        private static AcceptedMoney _data = null;
        private static string _confPath = "services\\payment\\configurationMoney.json";
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static IProjectInformations _projectInformations = ProjectInformations.Instance;

        public PaymentConfiguration() {
            if (_data == null) {
                this.Get(_confPath);
            }
        }

        public string ConfFilePath { get; set; }

        public List<decimal> GetCoinAcceptedList()
        {
            return _data.ListCoin;
        }

        public List<decimal> GetBillAcceptedList()
        {
            return _data.ListBill;
        }

        private void Get(string filename)
        {
            try
            {
                // Either separator is accepted in the name:
                // "services\payment\configurationMoney.json" becomes
                // "services/payment/configurationMoney.json" where the separator is '/'.
                filename = filename.Replace('\\', Path.DirectorySeparatorChar);
                filename = filename.Replace('/', Path.DirectorySeparatorChar);
                
                _data = JsonSerializer.Deserialize<AcceptedMoney>(File.ReadAllText(_projectInformations.GetConfigurationFile(filename)));
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so the constructor never throws from loading.
                _logger.Error(e);
            }
        }
    }
}
