/*
 * Parses a printerNotification XML message into merchant and cardholder receipt texts, normalizing
 * each to CRLF line ends, and formats them back into one string for logging.
 */
using System;
using System.Xml.Linq;

namespace payment_device_vellemex
{
    class PrinterNotification
    {
        /// <summary>
        /// Both receipts stay null when their element is absent; the cardholderReceipt element
        /// fills customerReceipt.
        /// </summary>
        public String merchantReceipt = null;
        public String customerReceipt = null;

        public static PrinterNotification ParseXML(String xmlMessage)
        {
            XDocument xmlDoc = XDocument.Parse(xmlMessage);

            /* should be a response to a receipt printing */
            if (xmlDoc.Root.Name.LocalName != XmlMessages.eMessageType.printerNotification.ToString())
            {
                throw new Exception("Error: expected message type " + XmlMessages.eMessageType.printerNotification.ToString() + " got " + xmlDoc.Root.Name.LocalName);
            }

            PrinterNotification printerNotif = new PrinterNotification();
            // Each matching child element overwrites its field, so a repeated receipt element
            // keeps only its last value.
            foreach (XElement node in xmlDoc.Root.Nodes())
            {
                if (node.Name == "merchantReceipt")
                {
                    /* normalize line ends to \r\n */
                    String receipt = node.Value;
                    // "x\r\ny\nz" becomes "x\ry\rz" and then "x\r\ny\r\nz"; going through CR first
                    // keeps existing CRLF pairs from turning into CR CR LF.
                    receipt = receipt.Replace("\r\n", "\r");
                    receipt = receipt.Replace("\n", "\r");
                    receipt = receipt.Replace("\r", "\r\n");

                    printerNotif.merchantReceipt = receipt;
                }

                if (node.Name == "cardholderReceipt")
                {
                    /* normalize line ends to \r\n */
                    String receipt = node.Value;
                    receipt = receipt.Replace("\r\n", "\r");
                    receipt = receipt.Replace("\n", "\r");
                    receipt = receipt.Replace("\r", "\r\n");

                    printerNotif.customerReceipt = receipt;
                }
            }

            return printerNotif;
        }

        public override string ToString()
        {
            String output = "";

            // Receipts that are null or empty are left out, so a notification with neither returns
            // an empty string.
            if (!string.IsNullOrEmpty(merchantReceipt))
            {
                output += "MerchantReceipt: " + merchantReceipt + "\r\n";
            }
            if (!string.IsNullOrEmpty(customerReceipt))
            {
                output += "CustomerReceipt: " + customerReceipt + "\r\n";
            }

            return output;
        }

    }
}
