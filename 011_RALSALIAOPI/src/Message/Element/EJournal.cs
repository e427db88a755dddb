/*
 * Reads an electronic journal XML fragment into string properties, one per known element name. The
 * constructor keeps the raw text and parses it at once; afterwards the object is read-only.
 * ParseXML walks the whole document in one forward pass with XmlReader and matches elements by
 * name at any depth, so the nesting around a field does not matter. A field whose element is
 * missing stays null, and if a name appears more than once the last occurrence wins.
 */
using System.Xml;
using System.IO;

namespace RALSALIA.OPI.Message.Element
{
    public class EJournal
    {
        private const string XMLNS = "http://www.nrf-arts.org/IXRetail/namespace";

        /// <summary>
        /// Raw input as given; kept alongside the parsed fields and never changed.
        /// </summary>
        private string m_XMLData;

        private string m_TerminalIdentifier;        // <TerminalIdentifier>
        private string m_MerchantUserIdentifier;    // <MerchantUserIdentifier>
        private string m_PeriodNumber;              // <PeriodNumber>
        private string m_TransactionIdentifier;     // <TransactionIdentifier>
        private string m_ServiceLabelName;          // <ServiceLabelName>
        private string m_DateAndTime;               // <DateAndTime>
        private string m_AuthorisationCode;         // <AuthorisationCode>
        private string m_DetailedAmount;            // <DetailedAmount>
        /// <summary>
        /// Comes from the Currency attribute of TotalAmount, not from an element of its own; null
        /// if TotalAmount lacks that attribute.
        /// </summary>
        private string m_Currency;                  // <TotalAmount Currency>
        private string m_TotalAmount;               // <TotalAmount>
        private string m_TransactionResultText;     // <TransactionResultText>
        private string m_AcquirerIdentifier;        // <AcquirerIdentifier>
        private string m_ActivationSequenceNumber;  // <ActivationSequenceNumber>
        private string m_TransactionRefNumber;      // <TransactionRefNumber>
        private string m_TrxTermTreatmentResult;    // <TrxTermTreatmentResult>
        private string m_CardLabelName;             // <CardLabelName>
        private string m_ApplicationIdentifier;     // <ApplicationIdentifier>
        private string m_CardNumber;                // <CardNumber>
        private string m_CardSequenceNumber;        // <CardSequenceNumber>
        private string m_ExpirationDate;            // <ExpirationDate>
        /// <summary>
        /// Stored as text exactly as the element holds it; this class does no decoding.
        /// </summary>
        private string m_AppPANEnc;                 // <AppPANEnc>

        /// <summary>
        /// XMLData is not checked here. Parsing runs inside the constructor, so a null string or
        /// malformed XML throws straight out of the constructor.
        /// </summary>
        public EJournal(string XMLData)
        {
            m_XMLData = XMLData;

            ParseXML();
        }

        /// <summary>
        /// Returns the input text unchanged, not a rebuilt document.
        /// </summary>
        public string XMLData
        {
            get { return m_XMLData; }
        }

        public string TerminalIdentifier
        {
            get { return m_TerminalIdentifier; }
        }

        public string MerchantUserIdentifier
        {
            get { return m_MerchantUserIdentifier; }
        }

        public string PeriodNumber
        {
            get { return m_PeriodNumber; }
        }

        public string TransactionIdentifier
        {
            get { return m_TransactionIdentifier; }
        }

        public string ServiceLabelName
        {
            get { return m_ServiceLabelName; }
        }

        public string DateAndTime
        {
            get { return m_DateAndTime; }
        }

        public string AuthorisationCode
        {
            get { return m_AuthorisationCode; }
        }

        public string DetailedAmount
        {
            get { return m_DetailedAmount; }
        }

        public string Currency
        {
            get { return m_Currency; }
        }

        public string TotalAmount
        {
            get { return m_TotalAmount; }
        }

        public string TransactionResultText
        {
            get { return m_TransactionResultText; }
        }


        public string AcquirerIdentifier
        {
            get { return m_AcquirerIdentifier; }
        }

        public string ActivationSequenceNumber
        {
            get { return m_ActivationSequenceNumber; }
        }

        public string TransactionRefNumber
        {
            get { return m_TransactionRefNumber; }
        }

        public string TrxTermTreatmentResult
        {
            get { return m_TrxTermTreatmentResult; }
        }

        public string CardLabelName
        {
            get { return m_CardLabelName; }
        }

        public string ApplicationIdentifier
        {
            get { return m_ApplicationIdentifier; }
        }

        public string CardNumber
        {
            get { return m_CardNumber; }
        }

        public string CardSequenceNumber
        {
            get { return m_CardSequenceNumber; }
        }

        public string ExpirationDate
        {
            get { return m_ExpirationDate; }
        }

        public string AppPANEnc
        {
            get { return m_AppPANEnc; }
        }

        /// <summary>
        /// Each loop pass either consumes a whole matched element with ReadElementString or
        /// advances one node with Read, never both, so no node is skipped. Example: for
        /// &lt;TerminalIdentifier&gt;7&lt;/TerminalIdentifier&gt;&lt;PeriodNumber&gt;3&lt;/PeriodNumber&gt;,
        /// ReadElementString stores 7 and leaves the reader on the PeriodNumber start tag, which
        /// the next pass matches directly; an extra Read there would step past it and lose 3.
        /// </summary>
        private void ParseXML()
        {
            StringReader sr = new StringReader(m_XMLData);
            XmlReader xmlReader = XmlReader.Create(sr);

            // Moves onto the first node, because a new reader sits before the document; EOF
            // becomes true only after reading past the end.
            xmlReader.Read();
            while (!xmlReader.EOF)
            {
                // Matching uses Name, which includes any namespace prefix, so a prefixed element
                // such as x:CardNumber falls to the else branch.
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    // ReadElementString requires a text-only element; a matched name that contains
                    // child elements makes it throw XmlException, which ends the parse.
                    if (xmlReader.Name == "TerminalIdentifier")
                    {
                        m_TerminalIdentifier = xmlReader.ReadElementString();
                    }
                    else if (xmlReader.Name == "MerchantUserIdentifier")
                    {
                        m_MerchantUserIdentifier = xmlReader.ReadElementString();
                    }
                    else if (xmlReader.Name == "PeriodNumber")
                    {
                        m_PeriodNumber = xmlReader.ReadElementString();
                    }
                    else if (xmlReader.Name == "TransactionIdentifier")
                    {
                        m_TransactionIdentifier = xmlReader.ReadElementString();
                    }
                    else if (xmlReader.Name == "ServiceLabelName")
                    {
                        m_ServiceLabelName = xmlReader.ReadElementString();
                    }
                    else if (xmlReader.Name == "DateAndTime")
                    {
                        m_DateAndTime = xmlReader.ReadElementString();
                    }
                    else if (xmlReader.Name == "AuthorisationCode")
                    {
                        m_AuthorisationCode = xmlReader.ReadElementString();
                    }
                    else if (xmlReader.Name == "DetailedAmount")
                    {
                        m_DetailedAmount = xmlReader.ReadElementString();
                    }
                    else if (xmlReader.Name == "TotalAmount")
                    {
                        // The attribute must be read first: ReadElementString moves the reader
                        // past the TotalAmount element, and its attributes are then out of reach.
                        m_Currency = xmlReader.GetAttribute("Currency");
                        m_TotalAmount = xmlReader.ReadElementString();
                    }
                    else if (xmlReader.Name == "TransactionResultText")
                    {
                        m_TransactionResultText = xmlReader.ReadElementString();
                    }
                    else if (xmlReader.Name == "AcquirerIdentifier")
                    {
                        m_AcquirerIdentifier = xmlReader.ReadElementString();
                    }
                    else if (xmlReader.Name == "ActivationSequenceNumber")
                    {
                        m_ActivationSequenceNumber = xmlReader.ReadElementString();
                    }
                    else if (xmlReader.Name == "TransactionRefNumber")
                    {
                        m_TransactionRefNumber = xmlReader.ReadElementString();
                    }
                    else if (xmlReader.Name == "TrxTermTreatmentResult")
                    {
                        m_TrxTermTreatmentResult = xmlReader.ReadElementString();
                    }
                    else if (xmlReader.Name == "CardLabelName")
                    {
                        m_CardLabelName = xmlReader.ReadElementString();
                    }
                    else if (xmlReader.Name == "ApplicationIdentifier")
                    {
                        m_ApplicationIdentifier = xmlReader.ReadElementString();
                    }
                    else if (xmlReader.Name == "CardNumber")
                    {
                        // Card fields are copied verbatim; no masking is applied in this class.
                        m_CardNumber = xmlReader.ReadElementString();
                    }
                    else if (xmlReader.Name == "CardSequenceNumber")
                    {
                        m_CardSequenceNumber = xmlReader.ReadElementString();
                    }
                    else if (xmlReader.Name == "ExpirationDate")
                    {
                        m_ExpirationDate = xmlReader.ReadElementString();
                    }
                    else if (xmlReader.Name == "AppPANEnc")
                    {
                        m_AppPANEnc = xmlReader.ReadElementString();
                    }
                    else
                    {
                        // Unknown elements are entered rather than skipped, so their children are
                        // still scanned; this is how fields nested inside wrapper elements are
                        // found.
                        xmlReader.Read();
                    }
                }
                else
                {
                    // Text, whitespace, end tags and declarations are passed over one node at a
                    // time.
                    xmlReader.Read();
                }
            }
        }
    }
}
