/*
 * Carries the outcome of one exchange with the flow manager to event handlers: the raw XML, the
 * parsed card service, service and device objects, a success flag, a busy flag, a delivered
 * amount, and the value a device returned as a number, string or boolean. Both constructors fill
 * every field. The shorter one starts Busy as false and DeliveredAmount as zero. The XML and the
 * three message objects are read-only after construction, while the remaining values have setters,
 * so any code holding the instance can change them later.
 */
using System;
using RALSALIA.OPI.Message;

namespace RALSALIA.OPI
{
    public class FlowManagerEventArgs : EventArgs
    {
        private string m_XMLData;

        private CardServiceResponse m_CardServiceResponse;
        private ServiceResponse m_ServiceResponse;
        private DeviceRequest m_DeviceRequest;


        /// <summary>
        /// Result flag exactly as supplied; this class never derives it from the XML or from the
        /// response objects.
        /// </summary>
        private bool m_Success;

        private bool m_Busy;
        private decimal m_DeliveredAmount;        

        /// <summary>
        /// Says which of the three DeviceResponseIn fields holds the device's input; the other two
        /// keep whatever the caller passed and are not cleared here.
        /// </summary>
        private DeviceResponseInputType m_DeviceResponseInputType;
        private decimal m_DeviceResponseInNumber;
        private string m_DeviceResponseInString;
        private bool m_DeviceResponseInBoolean;



        /// <summary>
        /// For exchanges with no busy state or delivered amount: Busy is always set to false and
        /// DeliveredAmount to 0.
        /// </summary>
        public FlowManagerEventArgs(string XMLData,
                                        CardServiceResponse CardServiceResponse,
                                        ServiceResponse ServiceResponse,
                                        DeviceRequest DeviceRequest,
                                        bool Success,
                                        DeviceResponseInputType DeviceResponseInputType,
                                        decimal DeviceResponseInNumber,
                                        string DeviceResponseInString,
                                        bool DeviceResponseInBoolean)
        {
            m_XMLData = XMLData;
            m_CardServiceResponse = CardServiceResponse;
            m_ServiceResponse = ServiceResponse;
            m_DeviceRequest = DeviceRequest;            
            m_Success = Success;
            m_Busy = false;
            m_DeliveredAmount = 0; 

            m_DeviceResponseInputType = DeviceResponseInputType;
            m_DeviceResponseInNumber = DeviceResponseInNumber;
            m_DeviceResponseInString = DeviceResponseInString;
            m_DeviceResponseInBoolean = DeviceResponseInBoolean;
        }

        /// <summary>
        /// Full form, for exchanges that report a busy state or an amount delivered; both are
        /// stored as given with no range check, so a negative DeliveredAmount is kept as is.
        /// </summary>
        public FlowManagerEventArgs(string XMLData, 
                                        CardServiceResponse CardServiceResponse, 
                                        ServiceResponse ServiceResponse, 
                                        DeviceRequest DeviceRequest,
                                        bool Success,
                                        bool Busy,                                        
                                        decimal DeliveredAmount,
                                        DeviceResponseInputType DeviceResponseInputType,
                                        decimal DeviceResponseInNumber,
                                        string DeviceResponseInString,
                                        bool DeviceResponseInBoolean)
        {
            m_XMLData = XMLData;
            m_CardServiceResponse = CardServiceResponse;
            m_ServiceResponse = ServiceResponse;
            m_DeviceRequest = DeviceRequest;
            m_Success = Success;
            m_Busy = Busy;
            m_DeliveredAmount = DeliveredAmount;


            m_DeviceResponseInputType = DeviceResponseInputType;
            m_DeviceResponseInNumber = DeviceResponseInNumber;
            m_DeviceResponseInString = DeviceResponseInString;
            m_DeviceResponseInBoolean = DeviceResponseInBoolean;
        }

        public string XMLData
        {
            get { return m_XMLData; }
        }

        public CardServiceResponse CardServiceResponse
        {
            get { return m_CardServiceResponse; }
        }

        public ServiceResponse ServiceResponse
        {
            get { return m_ServiceResponse; }
        }

        public DeviceRequest DeviceRequest
        {
            get { return m_DeviceRequest; }
        }

        /// <summary>
        /// Settable, unlike the four members above, so a later reader may see a value different
        /// from the one passed to the constructor.
        /// </summary>
        public bool Success
        {
            get { return m_Success; }
            set { m_Success = value; }
        }

        public bool Busy
        {
            get { return m_Busy; }
            set { m_Busy = value; }
        }

        public decimal DeliveredAmount
        {
            get { return m_DeliveredAmount; }
            set { m_DeliveredAmount = value; }
        }

        public DeviceResponseInputType DeviceResponseInputType
        {
            get { return m_DeviceResponseInputType; }
            set { m_DeviceResponseInputType = value; }
        }

        public decimal DeviceResponseInNumber
        {
            get { return m_DeviceResponseInNumber; }
            set { m_DeviceResponseInNumber = value; }
        }

        public string DeviceResponseInString
        {
            get { return m_DeviceResponseInString; }
            set { m_DeviceResponseInString = value; }
        }

        public bool DeviceResponseInBoolean
        {
            get { return m_DeviceResponseInBoolean; }
            set { m_DeviceResponseInBoolean = value; }
        }
    }
}
