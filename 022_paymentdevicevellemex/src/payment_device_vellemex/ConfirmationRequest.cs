/*
 * Parses an XML confirmationRequest message into a display type, display lines and two timeouts in
 * seconds, and renders the lines as one popup text or a log line. ParseXML throws on a wrong root
 * name, a missing or unknown displayType attribute, or non-numeric timeout text; elements that are
 * absent leave their fields at default values.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace payment_device_vellemex
{
    class ConfirmationRequest
    {
        // Attributs
        public DisplayNotification.eDisplayType displayType;
        public string[] displayLines;
        public uint timeout; // seconds
        public uint timeoutReminder; // seconds

        public static ConfirmationRequest ParseXML(string xmlMessage)
        {
            ConfirmationRequest request = new ConfirmationRequest();

            XDocument doc = XDocument.Parse(xmlMessage);
            if (doc.Root.Name.LocalName != XmlMessages.eMessageType.confirmationRequest.ToString())
            {
                throw new Exception("Error: expected message type " + XmlMessages.eMessageType.confirmationRequest.ToString() + " got " + doc.Root.Name.LocalName);
            }

            // Enum.Parse throws on unknown names. A missing attribute makes Attribute return null,
            // and the Value access then throws.
            request.displayType = (DisplayNotification.eDisplayType)Enum.Parse(typeof(DisplayNotification.eDisplayType), doc.Root.Attribute("displayType").Value);

            // Each child node is cast to XElement, so text or comments directly under the root
            // throw; names are matched without a namespace.
            foreach (XElement element in doc.Root.Nodes())
            {
                if (element.Name == "display")
                {
                    // Display lines
                    request.displayLines = new string[element.Nodes().Count()];
                    int j = 0;
                    foreach (XElement child in element.Nodes())
                    {
                        request.displayLines[j++] = child.Value;
                    }
                }
                if (element.Name == "timeout")         
                    request.timeout = Convert.ToUInt32(element.Value);
                if (element.Name == "timeoutReminder") 
                    request.timeoutReminder = Convert.ToUInt32(element.Value);
            }

            return request;
        }

        // Construire le Display en un seul texte à afficher en popup
        public string GetMessage()
        {
            String str = "";
            if (displayLines != null)
            {
                foreach (string s in displayLines)
                {
                    // Each line ends with CRLF, so lines A and B give A, CRLF, B, CRLF; with no
                    // lines the result is an empty string.
                    str = str + s + "\r\n";
                }
            }
            return str;
        }

        // Affichage dans la log
        public override string ToString()
        {
            string str = "DisplayNotification to "+displayType.ToString()+" message=";
            if (displayLines != null)
            {
                foreach (string s in displayLines)
                {
                    str = str + s+"\r\n";  // multi-line are not usually not managed in XML packet, but do it anyway for log consistency
                }
            }
            str = str+ " timeout="+timeout.ToString()+ " timeoutReminder="+timeoutReminder.ToString();
            return str;
        }
    }
}
