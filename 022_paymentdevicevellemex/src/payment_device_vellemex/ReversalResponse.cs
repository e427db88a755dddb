/*
 * Parses a reversalResponse XML message into the reversed amount taken from its amountRev element.
 */
using System;
using System.Xml.Linq;

namespace payment_device_vellemex
{
    class ReversalResponse
    {
        public uint reversedAmount;

        /// <summary>
        /// Private so instances come only from ParseXML; the amount stays 0 when amountRev is
        /// absent.
        /// </summary>
        private ReversalResponse()
        {
            reversedAmount = 0;
        }

        public static ReversalResponse ParseXML(String xmlMessage)
        {
            XDocument xmlDoc = XDocument.Parse(xmlMessage);

            /* should be a response to a reversal */
            if (xmlDoc.Root.Name.LocalName != XmlMessages.eMessageType.reversalResponse.ToString())
            {
                throw new Exception("Error: expected message type " + XmlMessages.eMessageType.reversalResponse.ToString() + " got " + xmlDoc.Root.Name.LocalName);
            }

            ReversalResponse revResponse = new ReversalResponse();
            foreach (XElement node in xmlDoc.Root.Nodes())
            {
                /* parse amount */
                if (node.Name == "amountRev")
                {
                    // "1250" gives 1250; non-numeric, negative or out-of-range text makes
                    // Convert.ToUInt32 throw, so ParseXML throws instead of returning.
                    revResponse.reversedAmount = Convert.ToUInt32(node.Value);
                }
            }

            return revResponse;
        }

        public override string ToString()
        {
            return ("ReversalResponse, reversed amount=" + reversedAmount);
        }
    }
}
