/*
 * Parses a financialTrxResponse XML message into a success flag that is true only when its
 * trxResult element holds exactly the string "0".
 */
using System;
using System.Xml.Linq;

namespace payment_device_vellemex
{
    class FinancialTrxResponse
    {
        public bool trxResult;

        /// <summary>
        /// Private so instances come only from ParseXML; the flag starts false, so a response
        /// without trxResult reads as failure.
        /// </summary>
        private FinancialTrxResponse()
        {
            trxResult = false;
        }

        public static FinancialTrxResponse ParseXML(String xmlMessage)
        {
            XDocument xmlDoc = XDocument.Parse(xmlMessage);

            /* should be a response to a payment */
            if (xmlDoc.Root.Name.LocalName != XmlMessages.eMessageType.financialTrxResponse.ToString())
            {
                throw new Exception("Error: expected message type " + XmlMessages.eMessageType.financialTrxResponse.ToString() + " got " + xmlDoc.Root.Name.LocalName);
            }

            FinancialTrxResponse finTrx = new FinancialTrxResponse();
            // If trxResult appears several times, the last occurrence decides.
            foreach (XElement node in xmlDoc.Root.Nodes())
            {
                /* parse result of this trx - string 0=success*/
                if (node.Name == "trxResult")
                {
                    // Exact string match: "0" gives true, while "00", " 0" or any other text gives
                    // false.
                    if (node.Value == "0")
                    {
                        finTrx.trxResult = true;
                    }
                    else
                    {
                        finTrx.trxResult = false;
                    }
                }
            }

            return finTrx;
        }

        public override string ToString()
        {
            return ("FinancialTrxResponse, result=" + trxResult);
        }
    }
}
