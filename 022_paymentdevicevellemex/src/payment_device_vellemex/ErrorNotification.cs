/*
 * Parses an errorNotification XML message into an object carrying its error text, with the text's
 * line ends normalized to CRLF.
 */
using System;
using System.Xml.Linq;

namespace payment_device_vellemex
{
    class ErrorNotification
    {
        public String ErrorText;

        public static ErrorNotification ParseXML(String xmlMessage)
        {
            XDocument xmlDoc = XDocument.Parse(xmlMessage);

            /* should be an error notification */
            if (xmlDoc.Root.Name.LocalName != XmlMessages.eMessageType.errorNotification.ToString())
            {
                throw new Exception("Error: expected message type " + XmlMessages.eMessageType.errorNotification.ToString() + " got " + xmlDoc.Root.Name.LocalName);
            }

            ErrorNotification errNotification = new ErrorNotification();
            // Only child elements named errorText are used; a repeated one overwrites the earlier
            // value, and if none exists ErrorText stays null.
            foreach (XElement node in xmlDoc.Root.Nodes())
            {
                /* parse error message */
                if (node.Name == "errorText")
                {
                    /* normalize line ends to \r\n */
                    String receipt = node.Value;
                    // CRLF and lone LF both become CR first, then every CR becomes CRLF, e.g.
                    // "a\nb\r\nc" -> "a\rb\rc" -> "a\r\nb\r\nc", so existing CRLF pairs are not
                    // doubled.
                    receipt = receipt.Replace("\r\n", "\r");
                    receipt = receipt.Replace("\n", "\r");
                    receipt = receipt.Replace("\r", "\r\n");

                    errNotification.ErrorText = receipt;
                }
            }

            return errNotification;
        }

        public override string ToString()
        {
            return "ErrorNotification, text=" + ErrorText;
        }
    }
}
