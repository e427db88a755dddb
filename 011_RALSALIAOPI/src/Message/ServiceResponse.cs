/*
 * Parses a service response XML document into string properties covering the result header,
 * terminal, authorisation, shift totals and terminal status parts. The constructor stores the text
 * and parses it immediately, so the object is complete and read-only once built. ParseXML makes
 * one forward pass with XmlReader. Container elements only give up their attributes and are then
 * entered, while leaf elements are consumed whole with ReadElementString or ReadInnerXml. Fields
 * whose elements or attributes are absent stay null.
 */
using System;
using System.IO;
using System.Xml;


namespace RALSALIA.OPI.Message
{
    public class ServiceResponse
    {
        private const string XMLNS = "http://www.nrf-arts.org/IXRetail/namespace";

        private string m_XMLData;        
        private string m_WorkstationID;         // <ServiceResponse@WorkstationID>
        private string m_RequestID;             // <ServiceResponse@RequestID>
        private string m_ApplicationID;         // <ServiceResponse@ApplicationID>
        private string m_RequestType;           // <ServiceResponse@RequestType>
        private string m_OverallResult;         // <ServiceResponse@OverallResult>
        
        private string m_TerminalID;            // <Terminal@TerminalID>
        private string m_STAN;                  // <Terminal@STAN>

        /// <summary>
        /// TimeStamp and ApprovalCode come from attributes of Authorisation, not from child
        /// elements.
        /// </summary>
        private string m_TimeStamp;             // <Authorisation@TimeStamp>
        private string m_ApprovalCode;          // <Authorisation@ApprovalCode>

        private string m_ShiftNumber;           // <ShiftNumber>
        private string m_ClerkID;               // <ClerkID>
        private string m_Status;                // <Status>
        private string m_FirstTransactionDate;  // <FirstTransactionDate>
        private string m_LastTransactionDate;   // <LastTransactionDate>
        /// <summary>
        /// Holds copies of the CircuitTotals elements as XML text, each wrapped in its own
        /// CircuitTotals tags and followed by \r\n; several occurrences are appended in document
        /// order.
        /// </summary>
        private string m_CircuitTotalsXML;      // <CircuitTotals>

        private string m_Hardware;              // <Identification@Hardware>
        private string m_SerialNumber;          // <Identification@SerialNumber>
        private string m_Identification;        // <Identification>
        private string m_ConfigurationName;     // <ConfigurationName>
        private string m_ConfigurationVersion;  // <ConfigurationVersion>
        private string m_TerminalStatus;        // <TerminalStatus>
        private string m_TerminalSubStatus;     // <TerminalSubStatus>
        /// <summary>
        /// ReaderStatus elements are told apart by their Reader attribute; only Icc and Magstripe
        /// are kept.
        /// </summary>
        private string m_ReaderStatusIcc;       // <ReaderStatus@Reader=Icc>
        private string m_ReaderStatusMagstripe; // <ReaderStatus@Reader=Magstripe>
        private string m_LocalPrinterStatus;    // <LocalPrinterStatus>

        /// <summary>
        /// Parsing happens here, so a null or unreadable XMLData throws from the constructor.
        /// </summary>
        public ServiceResponse(string XMLData)        
        {
            m_XMLData = XMLData;
            
            ParseXML();
        }
        
        public string XMLData
        {
            get { return m_XMLData; }
        }
        
        public string WorkstationID
        {
            get { return m_WorkstationID; }
        }
        
        public string RequestID
        {
            get { return m_RequestID; }
        }
        
        public string ApplicationID
        {
            get { return m_ApplicationID; }
        }
        
        public string RequestType
        {
            get { return m_RequestType; }
        }
        
        public string OverallResult
        {
            get { return m_OverallResult; }
        }

        public string TerminalID
        {
            get { return m_TerminalID; }
        }

        public string STAN
        {
            get { return m_STAN; }
        }

        public string TimeStamp
        {
            get { return m_TimeStamp; }
        }

        public string ApprovalCode
        {
            get { return m_ApprovalCode; }
        }

        public string ShiftNumber
        {
            get { return m_ShiftNumber; }
        }

        public string ClerkID
        {
            get { return m_ClerkID; }
        }

        public string Status
        {
            get { return m_Status; }
        }

        public string FirstTransactionDate
        {
            get { return m_FirstTransactionDate; }
        }

        public string LastTransactionDate
        {
            get { return m_LastTransactionDate; }
        }

        public string CircuitTotalsXML
        {

            get { return m_CircuitTotalsXML; }
        }

        public string Hardware
        {
            get { return m_Hardware; }
        }

        public string SerialNumber
        {
            get { return m_SerialNumber; }
        }

        public string Identification
        {
            get { return m_Identification; }
        }

        public string ConfigurationName
        {
            get { return m_ConfigurationName; }
        }

        public string ConfigurationVersion
        {
            get { return m_ConfigurationVersion; }
        }

        public string TerminalStatus
        {
            get { return m_TerminalStatus; }
        }

        public string TerminalSubStatus
        {
            get { return m_TerminalSubStatus; }
        }
        
        public string ReaderStatusIcc
        {
            get { return m_ReaderStatusIcc; }
        }

        public string ReaderStatusMagstripe
        {
            get { return m_ReaderStatusMagstripe; }
        }

        public string LocalPrinterStatus
        {
            get { return m_LocalPrinterStatus; }
        }

        private void BuildXML()
        { 
        }

        private void ParseXML()
        {
            StringReader sr = new StringReader(m_XMLData);
            XmlReader xmlReader = XmlReader.Create(sr);

            // The consumed flag stops the loop from calling Read after a call that has already
            // moved the reader. ReadElementString and ReadInnerXml leave the reader on the node
            // after the element, which the next pass must look at as is. Example: for
            // <ShiftNumber>1</ShiftNumber><ClerkID>5</ClerkID>, reading ShiftNumber lands on the
            // ClerkID start tag; with consumed set, the next pass matches it, while a plain Read
            // would move into ClerkID's text and leave ClerkID null.
            bool consumed = false;
            // If a consuming read reaches the end of input, the next pass sees a non-element node,
            // and the Read after it returns false, which ends the loop.
            while (consumed || xmlReader.Read())
            {
                // Reset at the top, so a pass that only reads attributes falls back to a normal
                // Read on the next turn.
                consumed = false;
                // Only start tags are examined; text, end tags and whitespace fall through to the
                // next Read.
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    // Container elements: only their attributes are read and the reader is not
                    // moved, so the loop's Read then enters their children and the nested fields
                    // are still found.
                    if (xmlReader.Name == "ServiceResponse")
                    {
                        m_WorkstationID = xmlReader.GetAttribute("WorkstationID");
                        m_RequestID = xmlReader.GetAttribute("RequestID");
                        m_ApplicationID = xmlReader.GetAttribute("ApplicationID");
                        m_RequestType = xmlReader.GetAttribute("RequestType");
                        m_OverallResult = xmlReader.GetAttribute("OverallResult");
                    }
                    else if (xmlReader.Name == "Terminal")
                    {
                        m_TerminalID = xmlReader.GetAttribute("TerminalID");
                        m_STAN = xmlReader.GetAttribute("STAN");
                    }
                    else if (xmlReader.Name == "Authorisation")
                    { 
                        m_TimeStamp = xmlReader.GetAttribute("TimeStamp");
                        m_ApprovalCode = xmlReader.GetAttribute("ApprovalCode");
                    }
                    else if (xmlReader.Name == "ShiftNumber")
                    {
                        // A repeated element overwrites the earlier value; only CircuitTotals
                        // accumulates.
                        m_ShiftNumber = xmlReader.ReadElementString();
                        consumed = true;
                    }
                    else if (xmlReader.Name == "ClerkID")
                    {
                        m_ClerkID = xmlReader.ReadElementString();
                        consumed = true;
                    }
                    else if (xmlReader.Name == "Status")
                    {
                        m_Status = xmlReader.ReadElementString();
                        consumed = true;
                    }
                    else if (xmlReader.Name == "FirstTransactionDate")
                    {
                        m_FirstTransactionDate = xmlReader.ReadElementString();
                        consumed = true;
                    }
                    else if (xmlReader.Name == "LastTransactionDate")
                    {
                        m_LastTransactionDate = xmlReader.ReadElementString();
                        consumed = true;
                    }
                    else if (xmlReader.Name == "CircuitTotals")
                    {
                        // Appending to a null string yields just the tag, so the first block
                        // starts cleanly; later blocks are appended after the earlier ones.
                        m_CircuitTotalsXML += "<CircuitTotals>";
                        // ReadInnerXml returns the children as markup without the outer tag, which
                        // is why the tags are added by hand; each \n is widened to \r\n. It also
                        // moves the reader past the closing tag, hence consumed.
                        m_CircuitTotalsXML += xmlReader.ReadInnerXml().Replace("\n", "\r\n");
                        consumed = true;
                        m_CircuitTotalsXML += "</CircuitTotals>\r\n";
                    }
                    else if (xmlReader.Name == "Identification")
                    {
                        // Attributes are read before ReadElementString, which moves the reader off
                        // the element and would lose them; the element's text becomes
                        // Identification.
                        m_Hardware = xmlReader.GetAttribute("Hardware");
                        m_SerialNumber = xmlReader.GetAttribute("SerialNumber");
                        m_Identification = xmlReader.ReadElementString();
                        consumed = true;
                    }
                    else if (xmlReader.Name == "ConfigurationName")
                    {
                        m_ConfigurationName = xmlReader.ReadElementString();
                        consumed = true;
                    }
                    else if (xmlReader.Name == "ConfigurationVersion")
                    {
                        m_ConfigurationVersion = xmlReader.ReadElementString();
                        consumed = true;
                    }
                    else if (xmlReader.Name == "TerminalStatus")
                    { 
                        m_TerminalStatus = xmlReader.ReadElementString();
                        consumed = true;
                    }
                    else if (xmlReader.Name == "TerminalSubStatus")
                    {
                        m_TerminalSubStatus = xmlReader.ReadElementString();
                        consumed = true;
                    }
                    else if (xmlReader.Name == "ReaderStatus")
                    {
                        // A ReaderStatus with any other Reader value matches neither branch, so
                        // consumed stays false and the loop steps into the element and passes over
                        // its text.
                        if (xmlReader.GetAttribute("Reader") == "Icc")
                        {
                            m_ReaderStatusIcc = xmlReader.ReadElementString();
                            consumed = true;
                        }
                        else if (xmlReader.GetAttribute("Reader") == "Magstripe")
                        { 
                            m_ReaderStatusMagstripe = xmlReader.ReadElementString();
                            consumed = true;
                        }
                    }
                    else if (xmlReader.Name == "LocalPrinterStatus")
                    {
                        m_LocalPrinterStatus = xmlReader.ReadElementString();
                        consumed = true;
                    }
                }
            }
        }


    }
}
