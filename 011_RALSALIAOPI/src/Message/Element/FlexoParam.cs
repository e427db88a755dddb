/*
 * Builds one Param element, <Param Name="...">value</Param>, from a name and a value at
 * construction; XMLData is the only output and never changes afterwards.
 */
using System.Text;


namespace RALSALIA.OPI.Message.Element
{
    public class FlexoParam
    {
        private string m_XMLData;

        private string m_Name;              // Param Name
        private string m_Value;             // Value

        public FlexoParam(string Name, string Value)
        {
            m_Name = Name;
            m_Value = Value;

            BuildXML();
        }

        public string XMLData
        {
            get { return m_XMLData; }
        }

        public string Name
        {
            get { return m_Name; }
        }

        public string Value
        {
            get { return m_Value; }
        }

        private void BuildXML()
        {
            StringBuilder sbXml = new StringBuilder();

            sbXml.Append("<Param Name=\"");
            // Escaping turns <, >, &, " and ' into entities, so a name like a"b becomes a&quot;b
            // and cannot end the attribute early.
            sbXml.Append(System.Security.SecurityElement.Escape(m_Name));
            sbXml.Append("\">");
            sbXml.Append(System.Security.SecurityElement.Escape(m_Value));
            sbXml.Append("</Param>");

            m_XMLData = sbXml.ToString();
        }

        private void ParseXML()
        {
        }
    }
}
