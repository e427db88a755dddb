/*
 * Builds the XML text of a service request once, in the constructor. The normal constructor leaves
 * ApplicationID and the Flexo fields null, which drops the ApplicationID attribute and the Flexo
 * element; the Flexo constructor fills them. BuildXML writes ServiceRequest with a POSdata child,
 * an optional Target and, for Flexo, a Flexo element whose parameters are inserted as raw XML. The
 * getters return the constructor's values or the timestamp taken at construction.
 */
using System;
using System.Collections.Specialized;
using System.Text;
using System.Xml;

namespace RALSALIA.OPI.Message
{
    internal class ServiceRequest
    {
        private const string XMLNS = "http://www.nrf-arts.org/IXRetail/namespace";

        private string m_XMLData;

        private string m_WorkstationID;             // Ex) 203.0.113.10, 123 --> WorkstationID
        private string m_RequestID;                 // Ex) A20110503100003136
        private string m_ApplicationID;             // Ex) POSApp, Flexo
        private string m_RequestType;               
        private string m_LanguageCode;              // Ex) 040
        private string m_POSTimeStamp;              // Ex) 2011-04-28T14:49:19.328125(local)

        private string m_ShiftNumber;               // Ex) 1      
        private string m_PrinterStatus;             // Ex) OK, Error

        private string m_Target;                    // Ex) Proximity, Keypad, CardReader, Display,...

        private string m_FlexoServiceName;
        private string m_FlexoScriptName;
        /// <summary>
        /// Each entry is a ready XML fragment, not a plain value, because BuildXML writes it raw;
        /// null or empty means no parameters.
        /// </summary>
        private StringCollection m_FlexoParams;

        // Normal Resquest ////////////////////////////////// 
        public ServiceRequest(string WorkstationID, 
                              string RequestID, 
                              string RequestType, 
                              string LanguageCode, 
                              string ShiftNumber, 
                              string PrinterStatus,
                              string Target)
        {
            m_WorkstationID = WorkstationID;
            m_RequestID = RequestID;
            m_ApplicationID = null;
            m_RequestType = RequestType;
            m_LanguageCode = LanguageCode;
            // Local time with six fractional digits, captured once here; the Flexo constructor
            // uses whole seconds instead.
            m_POSTimeStamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.ffffff");   //2011-04-28T14:49:19.328125
            m_ShiftNumber = ShiftNumber;
            m_PrinterStatus = PrinterStatus;            
            m_Target = Target;

            m_FlexoServiceName = null;
            m_FlexoScriptName = null;
            m_FlexoParams = null;


            BuildXML();
        }

        // Flexo Resquest ////////////////////////////////// 
        public ServiceRequest(string WorkstationID,
                              string RequestID,
                              string ApplicationID,
                              string RequestType,
                              string LanguageCode,
                              string ShiftNumber,
                              string PrinterStatus,
                              string Target,
                              string FlexoServiceName,
                              string FlexoScriptName,
                              StringCollection FlexoParams) 
        {
            m_WorkstationID = WorkstationID;
            m_RequestID = RequestID;
            m_ApplicationID = ApplicationID;
            m_RequestType = RequestType;
            m_LanguageCode = LanguageCode;
            m_POSTimeStamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");          //2011-04-28T14:49:19
            m_ShiftNumber = ShiftNumber;
            m_PrinterStatus = PrinterStatus;
            m_Target = Target;

            m_FlexoServiceName = FlexoServiceName;
            m_FlexoScriptName = FlexoScriptName;
            m_FlexoParams = FlexoParams;


            BuildXML();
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

        public string LanguageCode
        {
           get { return m_LanguageCode; }
        }

        public string POSTimeStamp
        {
            get { return m_POSTimeStamp; }
        }

        public string ShiftNumber
        {
            get { return m_ShiftNumber; }
        }

        public string PrinterStatus
        {
            get { return m_PrinterStatus; }
        }

        public string Target
        {
            get { return m_Target; }
        }

        public string FlexoServiceName
        {
            get { return m_FlexoServiceName; }
        }

        public string FlexoScriptName
        {
            get { return m_FlexoScriptName; }
        }

        public StringCollection FlexoParams
        {
            get { return m_FlexoParams; }
        }

        private void BuildXML()
        {
            StringBuilder sbXml = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = Encoding.UTF8;
            settings.Indent = true;
            settings.IndentChars = "  ";
            XmlWriter writer = XmlWriter.Create(sbXml, settings);

            writer.WriteStartDocument();

            writer.WriteStartElement("ServiceRequest");
            writer.WriteAttributeString("WorkstationID", m_WorkstationID);
            writer.WriteAttributeString("RequestID", m_RequestID);
            // ApplicationID is optional: null, as in the normal constructor, omits the attribute
            // entirely.
            if (m_ApplicationID != null)
                writer.WriteAttributeString("ApplicationID", m_ApplicationID);
            writer.WriteAttributeString("RequestType", m_RequestType);

            // LanguageCode is an attribute of POSdata, while the timestamp, shift and printer
            // status are child elements.
            writer.WriteStartElement("POSdata");
            writer.WriteAttributeString("LanguageCode", m_LanguageCode);
            writer.WriteElementString("POSTimeStamp", m_POSTimeStamp);
            // ShiftNumber is the only optional POSdata child; PrinterStatus is always written.
            if (m_ShiftNumber != null)
                writer.WriteElementString("ShiftNumber", m_ShiftNumber);
            writer.WriteElementString("PrinterStatus", m_PrinterStatus);
            writer.WriteEndElement();

            // Target is left out entirely when null.
            if (m_Target != null)
                writer.WriteElementString("Target", m_Target);
           
            // Flexo is written only when ApplicationID equals the enum name of
            // ServiceApplicationID.Flexo. A request from the Flexo constructor with any other
            // ApplicationID gets no Flexo element, and its service, script and parameters are not
            // written.
            if (m_ApplicationID == ServiceApplicationID.Flexo.ToString())
            {
                writer.WriteStartElement("Flexo");

                writer.WriteAttributeString("ServiceName", m_FlexoServiceName);
                writer.WriteAttributeString("ScriptName", m_FlexoScriptName);

                if (m_FlexoParams != null && m_FlexoParams.Count > 0)
                {
                    // WriteRaw skips escaping and checking, so each entry must already be
                    // well-formed XML, such as the text FlexoParam.XMLData yields. The literal
                    // \r\n and spaces apply the indent by hand, putting each Param on its own line
                    // four spaces in, because the Indent setting does not format raw text.
                    for (int i = 0; i < m_FlexoParams.Count; i++)
                        writer.WriteRaw("\r\n    " + m_FlexoParams[i]);

                    // Puts the closing Flexo tag on its own line at the two-space level of the
                    // Flexo start tag.
                    writer.WriteRaw("\r\n  ");

                    writer.WriteEndElement();
                }
            }

            writer.WriteEndElement();

            writer.WriteEndDocument();

            writer.Flush();
            // Flush and Close before ToString, so all buffered output reaches the builder.
            writer.Close();

            // The writer targets a StringBuilder and so declares utf-16; this renames it UTF-8 in
            // the declaration.
            sbXml.Replace("utf-16", "UTF-8");

            m_XMLData = sbXml.ToString();   
        }

        private void ParseXML()
        { 
        }
    }
}
