/*
 * Reads one DeviceRequest XML text into string properties in its constructor. It takes the root
 * attributes, the target and full markup of the first Output element, and the target of the first
 * Input element with its Command text and attribute. An absent element or attribute leaves its
 * property null.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;

namespace RALSALIA.OPI.Message
{
    /// <summary>
    /// Parses a DeviceRequest the terminal sends on channel 1. The default namespace is dropped
    /// first, so OutputXML is the plain &lt;Output&gt; element that callers search by name.
    /// </summary>
    public class DeviceRequest
    {
        private string m_WorkstationID;         // <DeviceRequest@WorkstationID>
        private string m_RequestID;             // <DeviceRequest@RequestID>
        private string m_RequestType;           // <DeviceRequest@RequestType>
        private string m_OutDeviceTarget;       // <Output@OutDeviceTarget>
        private string m_OutputXML;             // <Output>
        private string m_InDeviceTarget;        // <Input@InDeviceTarget>
        private string m_Command;               // <Input><Command>
        private string m_UnpredictableNumber;   // <Command@UnpredictableNumber>

        public DeviceRequest(string XMLData)
        {
            XmlDocument l_Doc = new XmlDocument();
            // With no resolver, LoadXml fetches no external DTDs or entities.
            l_Doc.XmlResolver = null;
            // Removes every whitespace-led default namespace declaration on any element; prefixed
            // xmlns:p declarations do not match and stay. Without this, the unprefixed names given
            // to SelectSingleNode below would match nothing.
            l_Doc.LoadXml(Regex.Replace(XMLData, "\\sxmlns=\"[^\"]*\"", ""));
            XmlElement l_Root = l_Doc.DocumentElement;
            m_WorkstationID = Attribute(l_Root, "WorkstationID");
            m_RequestID = Attribute(l_Root, "RequestID");
            m_RequestType = Attribute(l_Root, "RequestType");

            // SelectSingleNode looks only at direct children of the root and takes the first
            // match.
            XmlElement l_Output = l_Root.SelectSingleNode("Output") as XmlElement;
            if (l_Output != null)
            {
                m_OutDeviceTarget = Attribute(l_Output, "OutDeviceTarget");
                // OuterXml keeps the element's own tags and all its children, already without the
                // removed namespace.
                m_OutputXML = l_Output.OuterXml;
            }
            XmlElement l_Input = l_Root.SelectSingleNode("Input") as XmlElement;
            if (l_Input != null)
            {
                m_InDeviceTarget = Attribute(l_Input, "InDeviceTarget");
                XmlElement l_Command = l_Input.SelectSingleNode("Command") as XmlElement;
                if (l_Command != null)
                {
                    // Trimmed so that surrounding whitespace or indentation is not part of the
                    // value.
                    m_Command = l_Command.InnerText.Trim();
                    m_UnpredictableNumber = Attribute(l_Command, "UnpredictableNumber");
                }
            }
        }

        private static string Attribute(XmlElement Element, string Name)
        {
            // HasAttribute tells an absent attribute (null) from a present but empty one ("").
            // GetAttribute alone would return an empty string for both.
            return Element.HasAttribute(Name) ? Element.GetAttribute(Name) : null;
        }

        public string WorkstationID { get { return m_WorkstationID; } }
        public string RequestID { get { return m_RequestID; } }
        public string RequestType { get { return m_RequestType; } }
        public string OutDeviceTarget { get { return m_OutDeviceTarget; } }
        public string OutputXML { get { return m_OutputXML; } }
        public string InDeviceTarget { get { return m_InDeviceTarget; } }
        public string Command { get { return m_Command; } }
        public string UnpredictableNumber { get { return m_UnpredictableNumber; } }
    }
}
