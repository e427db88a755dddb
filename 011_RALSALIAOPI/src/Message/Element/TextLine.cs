/*
 * Builds one TextLine element from text plus an optional double width and height. The sizes are
 * stored as strings, so the enum and string constructors feed the same BuildXML.
 */
using System;
using System.Text;

namespace RALSALIA.OPI.Message.Element
{
    public class TextLine
    {
        private string m_XMLData;

        private string m_Text;
        private string m_Width;
        private string m_Height;

        public TextLine(string Text, TextLineWidth Width, TextLineHeight Height)
        {
            m_Text = Text;
            m_Width = Width.ToString();
            m_Height = Height.ToString();

            BuildXML();
        }

        public TextLine(string Text, string Width, string Height)
        {
            m_Text = Text;
            m_Width = Width;
            m_Height = Height;

            BuildXML();
        }

        public string XMLData
        {
            get { return m_XMLData; }
        }

        public string Text
        {
            get { return m_Text; }
        }

        public string Width
        {
            get { return m_Width; }
        }

        public string Height
        {
            get { return m_Height; }
        }

        private void BuildXML()
        {
            StringBuilder sbXml = new StringBuilder();

            sbXml.Append("<TextLine");

            // Only the exact string "Double" adds an attribute, and any other value leaves it off,
            // including unrecognised text from the string constructor. Example: Width "Double" and
            // Height "x" give <TextLine Width="Double">text</TextLine>.
            if (m_Width == TextLineWidth.Double.ToString())
                sbXml.Append(" Width=\"Double\"");

            if (m_Height == TextLineHeight.Double.ToString())
                sbXml.Append(" Height=\"Double\"");

            sbXml.Append(">");

            // The text is escaped, so markup characters in a line come out as characters instead
            // of breaking the element.
            sbXml.Append(System.Security.SecurityElement.Escape(m_Text));

            sbXml.Append("</TextLine>");

            m_XMLData = sbXml.ToString();
        }

        private void ParseXML()
        { 
        }
    }
}
