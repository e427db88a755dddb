/*
 * Holds one merchant contract's settings and enables the contract only if its identifying fields
 * match a stored signature. The constructor sets defaults, and the other members can overwrite
 * them. CheckSignature must run after NumIlot, InstallationDate, IdStation and Signature are set,
 * because it is the only code that turns ActiveFlag on or off. The expected signature is the sum
 * of the ASCII bytes of NumIlot, InstallationDate and the decimal text of IdStation, written in
 * uppercase hex.
 */
using System;
using System.Text;

namespace payment_device_ixdara
{

    /// <summary>
    /// Parameters relative to a Ixdara merchant contract (or IPN depending on user's vocabulary)
    /// Most is received from server, some member set from the ixdara  facade object
    /// </summary>
    public class IxdaraMerchantParam
    {
        private const string ModuleName = "IxdaraMerchantParam";
        /// <summary>
        /// Only CheckSignature writes this after construction: a passing check sets it to true and
        /// any failing check sets it back to false.
        /// </summary>
        private bool m_activeFlag; // ready to use


        // received from VMS server
        public string NumIlot { get; set; }
        public uint IdStation { get; set; }
        public string InstallationDate { get; set; }
        public string Signature { get; set; }
        public uint MinAmount { get; set; }
        public uint MaxAmount { get; set; }
        public string WelcomeMsg { get; set; }
        public string NoReceiptMsg { get; set; }
        public string WaitMsg { get; set; }
        public string WaitTicketMsg { get; set; }
        public string ServerIPAddressPrimary { get; set; }
        public ushort ServerPortPrimary { get; set; }
        public string ServerIpAddressSecondary { get; set; }
        public ushort ServerPortSecondary { get; set; }
        public string E6Tag { get; set; }

        public IxdaraMerchantParam()
        {
            NumIlot = null;
            IdStation = 1;
            InstallationDate = null;
            Signature = null;
            MinAmount = 100;
            MaxAmount = 10000;
            WelcomeMsg = "*** BONJOUR  ***";
            NoReceiptMsg = "TICKET INDISPO  CONTINUER (V/A)?";
            WaitMsg = "   PATIENTEZ";
            WaitTicketMsg = "PATIENTEZ, ICI    VOTRE TICKET";
            ServerIPAddressPrimary = null;
            ServerPortPrimary = 0;
            ServerIpAddressSecondary = null;
            ServerPortSecondary = 0;
            E6Tag = null;
            // Starts false, so the contract reports not ready until CheckSignature passes.
            m_activeFlag = false;
        }

        public bool ActiveFlag
        {
            get 
            { 
                return m_activeFlag;
            }
        }

        /// <summary>
        /// Check that all mandatory elements are present and match the signature
        /// </summary>
        /// <returns>True if check is passed</returns>
        public bool CheckSignature()
        {
            int sum = 0;

            // If any of the three fields is null or empty, the check fails at once. IdStation
            // needs no test because a uint always yields text.
            if((String.IsNullOrEmpty(NumIlot) == true) || (String.IsNullOrEmpty(InstallationDate) == true) || (String.IsNullOrEmpty(Signature) == true))
            {
                Console.WriteLine("CheckSignature() ERROR missing either NumIlot, InstallationDate, Signature");
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, "CheckSignature() ERROR missing either NumIlot, InstallationDate, Signature");
                m_activeFlag = false;
                
                return false;
            }

            byte[] v;
            // num ilot
            v = Encoding.ASCII.GetBytes(NumIlot);
            for (var i = 0; i < v.Length; i++)
                sum += v[i]; 

            // date
            v = Encoding.ASCII.GetBytes(InstallationDate);
            for (var i = 0; i < v.Length; i++)
                sum += v[i];

            // IdStation
            v = Encoding.ASCII.GetBytes(IdStation.ToString());
            for (var i = 0; i < v.Length; i++)
                sum += v[i];

            // "X4" pads to at least four uppercase hex digits, and the comparison is
            // case-sensitive. For example, NumIlot "1" (49), InstallationDate "2" (50) and
            // IdStation 1 (49) sum to 148, which formats as "0094". A sum above 0xFFFF gives more
            // than four digits.
            if(sum.ToString("X4") == Signature)
            {
                m_activeFlag = true;

                return true;
            }
            else
            {
                m_activeFlag = false;

                return false;
            }
        }
    }
}
