using System;
using System.IO;
using System.Text.Json;

namespace payment_device_ixdara
{
    /// <summary>
    /// Parameters object for ixdara pse, store general param for the device (ex NativeLib path), and a list of contract
    /// </summary>
    internal class IxdaraParam
    {
        private const string ModuleName = "IxdaraParam";

        // one global param applicable to all merchants 
        public IxdaraGlobalParam global { get; set; }

        // one or more merchant params depending on server response
        public IxdaraMerchantParam[] merchantParams { get; set; }


        /// <summary>
        /// A missing file or invalid JSON throws to the caller. JSON names must match the property
        /// names, case included, because default serializer options are used. Keys absent from the
        /// file keep the constructor defaults.
        /// </summary>
        public static IxdaraParam LoadParam(string fileName)
        {
            IxdaraParam param = new IxdaraParam();

            param = JsonSerializer.Deserialize<IxdaraParam>(File.ReadAllText(fileName));
            // With no contracts, the error is only logged and the object is still returned.
            if((param.merchantParams != null) && (param.merchantParams.Length > 0))
            {
                for(int i=0 ; i < param.merchantParams.Length ; i++)
                {
                    // A contract that fails the check stays in the array with ActiveFlag false, so
                    // callers must test ActiveFlag before using a contract.
                    if(param.merchantParams[i].CheckSignature() != true)
                    {
                        Console.WriteLine($"LoadParam() ERROR bad signature for contract {i}");
                        Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, $"LoadParam() ERROR bad signature for contract {i+1}");
                    }
                }
            }
            else
            {
                Console.WriteLine($"LoadParam() ERROR no merchant contract in params");
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, $"LoadParam() ERROR no merchant contract in params");
            }

            return param;
        }
    }
}
