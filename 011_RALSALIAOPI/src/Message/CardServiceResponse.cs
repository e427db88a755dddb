using System;
using System.IO;
using System.Xml;

namespace RALSALIA.OPI.Message
{
    /// <summary>
    /// Parses a CardServiceResponse message (the terminal's, or one the FlowManager builds
    /// locally). Text that is not XML, such as the bare result word "Error" of a flow that could
    /// not send its request, is taken as the OverallResult.
    /// </summary>
    public class CardServiceResponse
    {
        private string m_XMLData;
        private string m_RequestType;           // <CardServiceResponse@RequestType>
        private string m_OverallResult;         // <CardServiceResponse@OverallResult>
        private string m_OriginalOverallResult; // <OriginalHeader@OverallResult>

        public CardServiceResponse(string XMLData)
        {
            m_XMLData = XMLData;
            if (XMLData != null && !XMLData.TrimStart().StartsWith("<"))
                m_OverallResult = XMLData.Trim();
            else
                ParseXML();
        }

        public string XMLData { get { return m_XMLData; } }
        public string RequestType { get { return m_RequestType; } }
        public string OverallResult { get { return m_OverallResult; } }
        public string OriginalOverallResult { get { return m_OriginalOverallResult; } }

        private void ParseXML()
        {
            XmlReader xmlReader = XmlReader.Create(new StringReader(m_XMLData));
            while (xmlReader.Read())
            {
                if (xmlReader.NodeType != XmlNodeType.Element)
                    continue;
                if (xmlReader.LocalName == "CardServiceResponse")
                {
                    m_RequestType = xmlReader.GetAttribute("RequestType");
                    m_OverallResult = xmlReader.GetAttribute("OverallResult");
                }
                else if (xmlReader.LocalName == "OriginalHeader")
                    m_OriginalOverallResult = xmlReader.GetAttribute("OverallResult");
            }
        }
    }
}
