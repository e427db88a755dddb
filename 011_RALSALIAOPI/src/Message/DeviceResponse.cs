/*
 * Builds the XML text of a device response from plain string values. Each constructor stores its
 * arguments and then calls BuildXML once, so XMLData is fixed at construction and the getters only
 * echo the inputs. The output-only constructor passes null for every input value. The non-currency
 * constructor leaves Currency and TotalAmount null, which keeps the TotalAmount element out of the
 * output. BuildXML decides which parts to write from which fields are null.
 */
using System;
using System.Text;
using System.Xml;

namespace RALSALIA.OPI.Message
{
    // Device response xml example for coinmachine with Recyling/Reject...
    //<?xml version="1.0" encoding="UTF-8"?>
    //<DeviceResponse WorkstationID="123" RequestID="A20090722142048530" RequestType="Output Input" OverallResult="Success">
    //  <Output OutDeviceTarget="CombinationCoinDispenser" OutResult="Success" />
    //  <Input InDeviceTarget="CombinationCoinCounter" InResult="Success">
    //    <InputValue>
    //      <InNumber>30.00</InNumber>
    //    </InputValue>
    //  </Input>
    //</DeviceResponse>

    internal class DeviceResponse
    {
        private const string XMLNS = "http://www.nrf-arts.org/IXRetail/namespace";

        private string m_XMLData;

        // Original FlowManager Response
        private string m_WorkstationID;
        private string m_RequestID;
        private string m_RequestType;
        private string m_OverallResult;

        // Default value 0 or null or false in case of no output in "Input" response...
        private string m_OutDeviceTarget;
        private string m_OutResult;
        /// <summary>
        /// Currency and TotalAmount are set only by the currency constructor, and they count only
        /// when the output target is DeliveryBox.
        /// </summary>
        private string m_Currency;
        private string m_TotalAmount;

        // Default value 0 or null or false in case of no input in "Input" response...
        private string m_InDeviceTarget;
        private string m_InResult;
        private string m_InNumber;
        private string m_InString;
        private string m_InBoolean;

        // For NON Currency Target device(ex:Printer, Proximity, etc) ////////////////////////////////////////
        public DeviceResponse(string WorkstationID,
                              string RequestID,
                              string RequestType, 
                              string OverallResult, 
                              string OutDeviceTarget, 
                              string OutResult, 
                              string InDeviceTarget, 
                              string InResult, 
                              string InNumber,
                              string InString,
                              string InBoolean)
        {
            m_WorkstationID = WorkstationID;
            m_RequestID = RequestID;
            m_RequestType = RequestType;
            m_OverallResult = OverallResult;
            m_OutDeviceTarget = OutDeviceTarget;
            m_OutResult = OutResult;
            // Non-currency form: with TotalAmount null, the TotalAmount condition in BuildXML is
            // false, so this form can never write that element.
            m_Currency = null;
            m_TotalAmount = null;
            m_InDeviceTarget = InDeviceTarget;
            m_InResult = InResult;
            m_InNumber = InNumber;
            m_InString = InString;
            m_InBoolean = InBoolean;

            // Builds the XML at once; the properties have only getters, so XMLData never needs
            // rebuilding.
            BuildXML();
        }


        // Output only (no input part) ////////////////////////////////////////
        public DeviceResponse(string WorkstationID,
                              string RequestID,
                              string RequestType,
                              string OverallResult,
                              string OutDeviceTarget,
                              string OutResult)
            : this(WorkstationID, RequestID, RequestType, OverallResult, OutDeviceTarget, OutResult, null, null, null, null, null)
        {
        }

        // For Currency Target device(ex:DeliveryBox) ////////////////////////////////////////
        public DeviceResponse(string WorkstationID,
                              string RequestID,
                              string RequestType,
                              string OverallResult,
                              string OutDeviceTarget,
                              string OutResult,
                              string Currency,
                              string TotalAmount,
                              string InDeviceTarget,
                              string InResult,
                              string InNumber,
                              string InString,
                              string InBoolean)
        {
            m_WorkstationID = WorkstationID;
            m_RequestID = RequestID;
            m_RequestType = RequestType;
            m_OverallResult = OverallResult;
            m_OutDeviceTarget = OutDeviceTarget;
            m_OutResult = OutResult;
            m_Currency = Currency;
            m_TotalAmount = TotalAmount;
            m_InDeviceTarget = InDeviceTarget;
            m_InResult = InResult;
            m_InNumber = InNumber;
            m_InString = InString;
            m_InBoolean = InBoolean;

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

        public string RequestType
        {
            get { return m_RequestType; }
        }

        public string OverallResult
        {
            get { return m_OverallResult; }
        }

        public string OutDeviceTarget
        {
            get { return m_OutDeviceTarget; }
        }

        public string OutResult
        {
            get { return m_OutResult; }
        }

        public string Currency
        {
            get { return m_Currency; }
        }

        public string TotalAmount
        {
            get { return m_TotalAmount; }
        }

        public string InDeviceTarget
        {
            get { return m_InDeviceTarget; }
        }

        public string InResult
        {
            get { return m_InResult; }
        }

        public string InNumber
        {
            get { return m_InNumber; }
        }

        public string InString
        {
            get { return m_InString; }
        }

        public string InBoolean
        {
            get { return m_InBoolean; }
        }

        /// <summary>
        /// Serializes the fields into an indented DeviceResponse document. The root always gets its
        /// four attributes and always contains an Output element; TotalAmount and Input are added
        /// only under the conditions below. The writer targets a StringBuilder, so its declaration
        /// says utf-16 whatever the Encoding setting says, and the Replace near the end rewrites
        /// that.
        /// </summary>
        private void BuildXML()
        {
            StringBuilder sbXml = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = Encoding.UTF8;
            settings.Indent = true;
            settings.IndentChars = "  ";
            XmlWriter writer = XmlWriter.Create(sbXml, settings);

            writer.WriteStartDocument();

            writer.WriteStartElement("DeviceResponse");
            writer.WriteAttributeString("WorkstationID", m_WorkstationID);
            writer.WriteAttributeString("RequestID", m_RequestID);
            writer.WriteAttributeString("RequestType", m_RequestType);
            writer.WriteAttributeString("OverallResult", m_OverallResult);


            writer.WriteStartElement("Output");

            writer.WriteAttributeString("OutDeviceTarget", m_OutDeviceTarget);
            writer.WriteAttributeString("OutResult", m_OutResult);

            // TotalAmount is written only for a DeliveryBox target with a non-null amount and an
            // OverallResult other than Busy. Example: target DeliveryBox, result Success, amount
            // 30.00, currency EUR gives <TotalAmount Currency="EUR">30.00</TotalAmount> inside
            // Output; the same with result Busy gives an Output with attributes only.
            if (m_OutDeviceTarget == "DeliveryBox" &&
                    m_OverallResult != "Busy" &&
                        m_TotalAmount != null)
            {
                writer.WriteStartElement("TotalAmount");
                writer.WriteAttributeString("Currency", m_Currency);
                writer.WriteString(m_TotalAmount);
                writer.WriteEndElement();
            }

            // Closes Output before Input starts, because the two are siblings under
            // DeviceResponse.
            writer.WriteEndElement();

            // Input needs both a target and a result, and then at least one value; otherwise the
            // response has no Input element at all. That is the case with the output-only
            // constructor, which passes null for all five input fields.
            if( m_InDeviceTarget != null && m_InResult != null /* default */ )
            {                
                if( m_InNumber != null || m_InString != null || m_InBoolean != null /* only if request has specific input */ )
                {
                    writer.WriteStartElement("Input");
            
                    writer.WriteAttributeString("InDeviceTarget", m_InDeviceTarget);
                    writer.WriteAttributeString("InResult", m_InResult);

                    // InputValue holds only the non-null values, in the fixed order InNumber,
                    // InString, InBoolean; the example above the class, with InNumber 30.00,
                    // yields a single InNumber child.
                    writer.WriteStartElement("InputValue");
                    if (m_InNumber != null)
                        writer.WriteElementString("InNumber", m_InNumber);
                    if (m_InString != null)
                        writer.WriteElementString("InString", m_InString);
                    if (m_InBoolean != null)
                        writer.WriteElementString("InBoolean", m_InBoolean);

                    writer.WriteEndElement();

                    writer.WriteEndElement();
                }
            }
            
            writer.WriteEndElement();

            writer.WriteEndDocument();

            // Flush and Close must come before reading the builder, or buffered output may be
            // missing from the text.
            writer.Flush();
            writer.Close();

            // Makes the declaration say UTF-8 instead of the utf-16 the string-backed writer puts
            // there; the result itself is still a .NET string.
            sbXml.Replace("utf-16", "UTF-8");

            m_XMLData = sbXml.ToString();
        }

        private void ParseXML()
        {
        }
    }
}
