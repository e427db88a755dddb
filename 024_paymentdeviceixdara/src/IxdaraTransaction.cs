using System;
using System.IO;
using System.Xml.Serialization;

namespace payment_device_ixdara
{
    /// <summary>
    /// Object representing a ixdara transaction
    /// It can be completed asynchronously or synchronously with a IxdaraFacade instance
    /// Any incompleted transaction at startup should be reseted 
    /// </summary>
    [Serializable]
    public class IxdaraTransaction
    {
        /// <summary>
        /// The normal order is NewlyCreated, AutorisationInProgress, AutorisationAccepted,
        /// ToBeConfirmed, Closed. A refused authorisation goes straight to Closed. A failed record
        /// stays in ToBeConfirmed so it can be retried.
        /// </summary>
        public enum eTransacState
        {
            NewlyCreated,

            AutorisationInProgress,
            AutorisationAccepted,
            ToBeConfirmed,

            Closed,
        }

        private const string ModuleName = "Transaction";

        public string customer_ticket;

        public IxdaraTransaction()
        {
            // The reference is 12 digits from local time with one-second resolution, so
            // transactions created in the same second share it. XmlSerializer also runs this
            // constructor on load and then overwrites these values with the ones in the file.
            this.reference = DateTime.Now.ToString("yyMMddHHmmss");
            this.currentState = eTransacState.NewlyCreated;
            this.autorisation_amount = 0;
            this.autorisation_status = -1;
            this.record_amount = 0;
            this.record_status = -1;
            this.record_counter = 0;
            this.next_record_date = DateTime.Now;
        }

        /// <summary>
        /// This only logs. It runs for every collected instance, including copies loaded from file
        /// and then dropped.
        /// </summary>
        ~IxdaraTransaction()
        {
            if(currentState != eTransacState.Closed)
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, "Transaction ref=" + this.reference + " not closed. Current state is " + currentState.ToString());
            }
        }

        public void StartAutorisation(uint amount, uint currency, IxdaraMerchantParam merchantParam)
        {
            // The state checks in these methods only log, and the transition always takes place.
            // Call order has to be enforced by the caller.
            if(this.currentState != eTransacState.NewlyCreated)
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, "StartAutorisation() expected state " + eTransacState.NewlyCreated.ToString() + ", currently " + this.currentState.ToString());
            }
            this.autorisation_amount = amount;
            this.currency = currency;
            this.merchantParam = merchantParam;
            this.currentState = eTransacState.AutorisationInProgress;
            Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.NOTICE, ModuleName, "StartAutorisation() reference=" + reference + " amount=" + this.autorisation_amount);
        }

        public void SetAutorisationResult(int status)
        {
            if(this.currentState != eTransacState.AutorisationInProgress)
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, "SetAutorisationResult() ref " + reference + " expected state " + eTransacState.AutorisationInProgress.ToString() + ", currently " + this.currentState.ToString());
            }
            this.autorisation_status = status;
            // Any nonzero status closes the transaction, so no record step is expected after it.
            if(status == 0)
            {
                //authorized
                this.currentState = eTransacState.AutorisationAccepted;
            }
            else
            {
                // refused, transaction is aborted
                this.currentState = eTransacState.Closed;
            }
            Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.NOTICE, ModuleName, "SetAutorisationResult() ref " + reference + " status=" + status);
        }

        public void StartRecord(uint amount)
        {
            // ToBeConfirmed is accepted so that a failed record can be started again.
            // record_amount is overwritten on each attempt.
            if((this.currentState != eTransacState.AutorisationAccepted) && (this.currentState != eTransacState.ToBeConfirmed))
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, "StartRecord() ref " + reference + " expected state " + eTransacState.AutorisationAccepted.ToString() + " or " + eTransacState.ToBeConfirmed.ToString() + ", currently " + this.currentState.ToString());

            }
            this.record_amount = amount;
            this.currentState = eTransacState.ToBeConfirmed;
            Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.NOTICE, ModuleName, "StartRecord() ref=" + reference);
        }

        public void SetRecordResult(int status)
        {
            if(this.currentState != eTransacState.ToBeConfirmed)
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, "SetRecordResult() ref " + reference + " expected state " + eTransacState.ToBeConfirmed.ToString() + ", currently " + this.currentState.ToString());
            }

            // A failure keeps the state ToBeConfirmed and stores the status. record_counter and
            // next_record_date are not updated here.
            if(status == 0)
            {
                this.record_status = 0;
                this.currentState = eTransacState.Closed;
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.NOTICE, ModuleName, "SetRecordResult() ref " + reference);
            }
            else
            {
                this.record_status = status;
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.WARNING, ModuleName, "SetRecordResult() ref " + reference + ", status = " + status);
            }
        }

        public eTransacState currentState { get; set; }

        // reference of the transaction, YYMMDDHHMMSS from now
        public string reference { get; set; }


        // authorization request data
        public uint autorisation_amount { get; set; } 
        public uint currency { get; set; }                     // equivalent to pos_param.NumDim.Number (numeric currency code, ex: 978 = euro card)

        // authorization response data
        public int autorisation_status { get; set; }           // -1 = no response yet, 0 = autorized, > 0 error code from 1 to 999
        public struct sAutorisationInfo
        {
            public String nTransac;                            // NTransac from server, summary of amount, merchant contract identifier, device, ...
            public String Session;                             // used in SEPA to complete operation
            public String Seq;                                 // used in SEPA to complete operation
            public String VWay;                                // used in SEPA to complete operation, ex : "SP_OE_AllVisa"
            public String Date;                                // Server date, YYMMDD
            public String Time;                                // Server time, HHMMSS
        }
        /// <summary>
        /// The struct is returned by value, so its fields cannot be set through this property. The
        /// whole struct has to be built and then assigned.
        /// </summary>
        public sAutorisationInfo autorisationInfo { get; set; }

        // record request data  (Transaction confirmation)
        public uint record_amount { get; set; } 

        // record response data (Transaction confirmation)
        public int record_status { get; set;  }                // -1 = no response yet, 0 = recorded, > 0 error code

        // attempt about trying to record the transaction until it is a success or the maximum reach (POS supervision)
        // after each recording trial, record_attempt count is incremented, and count is added to current date for next_date
        public int record_counter { get; set;  }               
        public DateTime next_record_date { get; set;  }         

        // link to the merchant parameter used for this transaction
        public IxdaraMerchantParam merchantParam { get; set; }

        // Save to an archive, file access errors logged
        public bool SaveToFile(string fileName)
        {
            try
            {
                // Public fields and read-write properties are written, including the nested
                // merchantParam. Its ActiveFlag is not saved, so after loading it reports inactive
                // until CheckSignature runs again.
                XmlSerializer serializer = new XmlSerializer(typeof(IxdaraTransaction));
                // false overwrites any existing file. An exception part-way through can leave it
                // partly written.
                using (StreamWriter stream = new StreamWriter(fileName, false))
                {
                    serializer.Serialize(stream, this);
                }
            }
            catch(Exception e)
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, $"Error saving ref {this.reference} to file {fileName} err:{e.Message}");
                return false;
            }
            return true;
        }

        // Load from archive, file access errors logged
        public static IxdaraTransaction LoadFromFile(string fileName)
        {
            // Any failure, including a missing file or malformed XML, is logged and gives null.
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(IxdaraTransaction));
                using (StreamReader stream = new StreamReader(fileName))
                {
                    IxdaraTransaction tr = (IxdaraTransaction)(serializer.Deserialize(stream));
                    return tr;
                }
            }
            catch(Exception e)
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, $"Error loading from file {fileName} err:{e.Message}");
                return null;
            }
        }
    }
}
