/*
 * Loads the payment device configuration and saves it as indented JSON, and on save also rewrites
 * the server addresses and ports in a separate text file. A save first checks that the first
 * merchant entry's signature matches a checksum of its ilot, installation date and station id.
 * Only then are the JSON file and the text file written, in that order. Any exception during a
 * save becomes CantWriteFile, including one caused by a missing merchant entry, so the JSON file
 * may already be updated when the text file step fails.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using draveza.toolkit;

namespace IxdaraConfigurator.Data
{
    public enum SaveResult 
    {Success, BadSignature, CantWriteFile}
    
    public static class IxdaraService
    {
        static string IxdaraNetFile => Path.Combine(ProjectInformations.Instance.GetServiceStaticConfigurationFolder("payment"), "client/WCFG/net_00.wt");
        public static Task<IxdaraData> GetIxdaraDataAsync()
        {
            string configFile = ProjectInformations.Instance.GetServiceConfigurationFile("payment", "payment-device-ixdara.json");
            string jsonString = File.ReadAllText(configFile);
            // The file is read synchronously and an already completed task is returned. A JSON
            // literal null would still give null here despite the ! operator.
            IxdaraData data = JsonSerializer.Deserialize<IxdaraData>(jsonString)!;
            return Task.FromResult(data);
        }

        public static async Task<SaveResult> SaveIxdaraDataAsync(IxdaraData data)
        {
            SaveResult result = SaveResult.Success;

            try{
                if (!IsSignatureValid(data))
                {
                    // Returns before any file is touched.
                    return SaveResult.BadSignature;
                }

                string configFile = ProjectInformations.Instance.GetServiceConfigurationFile("payment", "payment-device-ixdara.json");
                var jsonString = JsonSerializer.Serialize<IxdaraData>(
                    data, 
                    new JsonSerializerOptions(){ WriteIndented=true}
                );
                await File.WriteAllTextAsync(configFile, jsonString);

                await SaveNetFileAsync(data);

            } catch(Exception){
                result = SaveResult.CantWriteFile;
            }
            return result;
        }

        public static bool IsSignatureValid(IxdaraData data)
        {
            // Only the first merchant entry is checked. A null or empty list throws here, and the
            // save reports that as CantWriteFile.
            var merchant = data.MerchantParams!.First();
            string signature = GetSignature(data);

            // The comparison is case-insensitive, so "01FC" and "01fc" both match.
            if (String.Equals(signature, merchant.Signature, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds up the UTF-16 code of every character of NumIlot, InstallationDate and the decimal
        /// text of IdStation. The sum is then formatted as lowercase hex, padded to at least four
        /// digits. For example, ilot "A" gives 65, date "01/02/03" gives 388 and station 7 gives
        /// "7", which is 55. These sum to 508, so the result is "01fc". A null NumIlot or date
        /// throws at its loop.
        /// </summary>
        public static string GetSignature(IxdaraData data)
        {
            int sum = 0;
            var merchant = data.MerchantParams!.First();

            string numIlot = merchant.NumIlot;
            foreach (char c in numIlot)
            {
                sum += (int)c;
            }

            string installDate = merchant.InstallationDate;
            foreach (char c in installDate)
            {
                sum += (int)c;
            }

            string idStation = merchant.IdStation.ToString();
            foreach (char c in idStation)
            {
                sum += (int)c;
            }

            // The result has no upper length limit: sums of 65536 or more produce five or more
            // digits.
            return sum.ToString("x4");
        }

        /// <summary>
        /// Rewrites the file line by line. A line starting with one of the four prefixes is
        /// replaced by that prefix, the configured value and a closing bracket, and the rest of the
        /// old line is dropped. Other lines are kept. With ServerPortPrimary 5000, "[SV1_0:1234]"
        /// becomes "[SV1_0:5000]".
        /// </summary>
        private static async Task SaveNetFileAsync(IxdaraData data)
        {
            var param = data.MerchantParams!.FirstOrDefault();
            // With no merchant entry, the method returns without reading or writing the file.
            if (param == null) return;

            string primaryIpStart = "[HO1_0:";
            string primaryPortStart = "[SV1_0:";

            string secondaryIpStart = "[HO2_0:";
            string secondaryPortStart = "[SV2_0:";

            string content = "";

            using (StreamReader file = new StreamReader(IxdaraNetFile))
            {
                string? line;
                while ((line = await file.ReadLineAsync()) != null)
                {
                    string newLine = line; 
                    if (line.StartsWith(primaryIpStart))
                    {
                        newLine = primaryIpStart + param.ServerIpAddressPrimary + "]";
                    }   
                    else if (line.StartsWith(secondaryIpStart))
                    {
                        newLine = secondaryIpStart + param.ServerIpAddressSecondary + "]";
                    
                    }else if (line.StartsWith(primaryPortStart))
                    {
                        newLine = $"{primaryPortStart}{param.ServerPortPrimary}]";
                    
                    }else if (line.StartsWith(secondaryPortStart))
                    {
                        newLine = $"{secondaryPortStart}{param.ServerPortSecondary}]";

                    }

                    // Every line, the last one included, ends with CRLF whatever its original
                    // ending was.
                    newLine += "\r\n";
                    content += newLine;
                }
            }
            // This runs after the reader is disposed, so the file is no longer held open while it
            // is overwritten.
            await File.WriteAllTextAsync(IxdaraNetFile, content);
        }
    }


}
