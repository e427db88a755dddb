/*
 * Builds the XML request documents sent to the terminal and reads the root type and selected
 * fields of documents received from it. Every outgoing message starts at BuildRootElement, which
 * names the root after an eMessageType member in the POS namespace and declares the vcs-pos and
 * vcs-device prefixes. The builders add unqualified child elements and pass the root to
 * BuildDocument, which returns a declaration line, a CRLF and the element text. Incoming text is
 * classified by GetMessageType, and display notifications and transaction replies have their own
 * parsers.
 */
using System;
using System.Text;
using System.Xml.Linq;
using System.Linq;

namespace payment_device_vellemex
{
    /// <summary>
    /// This class implements XML messages required by Castle device
    /// </summary>
    /// 

    internal class XmlMessages
    {
        /// <summary>
        /// BuildRootElement puts outgoing roots in this namespace. Incoming roots are matched by
        /// local name only, so their namespace is not checked.
        /// </summary>
        private static XNamespace nsVcsPos = "http://www.vibbek.com/pos"; // the namespace of the POS messages (for transmitted messages)
        /// <summary>
        /// Only declared as the vcs-device prefix on outgoing roots; no element built here is
        /// placed in it.
        /// </summary>
        private static XNamespace nsVcsDevice = "http://www.vibbek.com/device"; // the namespace of the device messages (for received messages)

        /// <summary>
        /// Member names must match the XML root names exactly. BuildRootElement uses a member's
        /// ToString as the element name, and GetMessageType maps a root name back with a
        /// case-sensitive Enum.Parse.
        /// </summary>
        public enum eMessageType // element names of the root XML messages
        {
            pingRequest = 0,
            pingResponse = 1,
            siConfigRequest = 2,
            siConfigResponse = 3,
            siInitRequest = 4,
            siInitResponse = 5,
            activationRequest = 6,
            activationResponse = 7,
            financialTrxRequest = 8,
            financialTrxResponse = 9,
            reversalRequest = 10,
            reversalResponse = 11,
            adaptAmountRequest = 12,
            adaptAmountResponse = 13,
            waitForCardRemovedRequest = 14,
            waitForCardRemovedResponse = 15,
            beFinalBalanceRequest = 16,
            beFinalBalanceResponse = 17,
            pinpadInformationRequest = 18,
            pinpadInformationResponse = 19,
            abortCardEntryNotification = 20,
            errorNotification = 21,
            displayNotification = 22,
            printerNotification = 23,
            confirmationRequest = 24,
            confirmationResponse = 25
        }

        /// <summary>
        /// Build a PingRequest message
        /// </summary>
        public static string BuildPingRequest()
        {
            // With no children, the result is the declaration line, a CRLF and an empty
            // vcs-pos:pingRequest element carrying both namespace declarations.
            return BuildDocument(BuildRootElement(eMessageType.pingRequest));
        }

        /// <summary>
        /// Build a SiConfigRequest message
        /// </summary>
        public static string BuildSiConfigRequest(uint posId)
        {
            XElement root = BuildRootElement(eMessageType.siConfigRequest);
            // posId is written as decimal text, so posId 12 gives <posId>12</posId>. The element
            // has no namespace and is serialized without a prefix.
            root.Add(new XElement("posId", posId.ToString()));
            return BuildDocument(root);
        }

        /// <summary>
        /// Build a SiInitRequest message
        /// </summary>
        public static string BuildSiInitRequest(uint posId)
        {
            XElement root = BuildRootElement(eMessageType.siInitRequest);
            root.Add(new XElement("posId", posId.ToString()));
            return BuildDocument(root);
        }

        /// <summary>
        /// Build an ActivationRequest message
        /// </summary>
        public static string BuildActivationRequest(uint posId, string language)
        {
            XElement root = BuildRootElement(eMessageType.activationRequest);
            root.Add(new XElement("posId", posId.ToString()));
            // Children are ordered posId then language; a null language yields an empty language
            // element.
            root.Add(new XElement("language", language));
            return BuildDocument(root);
        }

        /// <summary>
        /// Build a FinancialTrxRequest transaction message
        /// </summary>
        public static string BuildTransactionRequest(uint posId, uint amount, uint currency, uint trxSyncNumber)
        {
            XElement root = BuildRootElement(eMessageType.financialTrxRequest);
            root.Add(new XElement("posId", posId.ToString()));
            // With trxSyncNumber 0, the children are posId, trxData, trxInfo. With 3, they are
            // posId, trxSyncNumber 3, trxData, trxInfo.
            if (trxSyncNumber != 0) // don't add the element if it's 0
            {
                root.Add(new XElement("trxSyncNumber", trxSyncNumber.ToString()));
            }
            // Transaction type 0, disabled partial approval and noDCC set to true are fixed for
            // every transaction built here.
            root.Add(BuildTrxData(amount, currency, 0 /* transactionType */, false /* partialApproval */, true /* noDCC */));
            // Three zero bytes encode to the four Base64 characters AAAA.
            root.Add(new XElement("trxInfo", Convert.ToBase64String(new byte[] { 0, 0, 0 }))); // always to 3 bytes value 0
            return BuildDocument(root);
        }

        /// <summary>
        /// Build an ReversalRequest message
        /// </summary>
        public static string BuildReversalMessage(uint posId)
        {
            XElement root = BuildRootElement(eMessageType.reversalRequest);
            root.Add(new XElement("posId", posId.ToString()));
            return BuildDocument(root);
        }

        /// <summary>
        /// Build an AdaptAmountRequest message
        /// </summary>
        public static string BuildAdaptAmountMessage(uint posId, uint amount, uint currency)
        {
            XElement root = BuildRootElement(eMessageType.adaptAmountRequest);
            root.Add(new XElement("posId", posId.ToString()));
            // The adapted amount is written as given, with no comparison against the original
            // transaction amount.
            root.Add(new XElement("adaptedAmount", amount.ToString()));
            root.Add(new XElement("currency", currency.ToString()));
            return BuildDocument(root);
        }

        /// <summary>
        /// Build a ConfirmationResponse message
        /// </summary>
        /// <param name="result">True to confirm the request</param>
        public static string BuildConfirmationResponse(bool result)
        {
            XElement root = BuildRootElement(eMessageType.confirmationResponse);
            // This boolean is written as 1 or 0, whereas noDCC in BuildTrxData uses true or false.
            root.Add(new XElement("result", result ? "1" : "0"));
            return BuildDocument(root);
        }

        /// <summary>
        /// Build a WaitForCardRemovedRequest message
        /// </summary>
        public static string BuildWaitForCardRemovedRequest(uint timeoutSec)
        {
            XElement root = BuildRootElement(eMessageType.waitForCardRemovedRequest);
            // The timeout is written in seconds as decimal text.
            root.Add(new XElement("timeout", timeoutSec.ToString()));
            return BuildDocument(root);
        }

        /// <summary>
        /// Build an BeFinalBalanceRequest message
        /// </summary>
        public static string BuildFinalBalanceRequest(uint posId, uint trxSyncNumber)
        {
            XElement root = BuildRootElement(eMessageType.beFinalBalanceRequest);
            root.Add(new XElement("posId", posId.ToString()));
            // Same omission rule as the transaction request, so both messages carry the sync
            // number only once it has left 0.
            if (trxSyncNumber != 0) // don't add the element if it's 0
            {
                root.Add(new XElement("trxSyncNumber", trxSyncNumber.ToString()));
            }
            return BuildDocument(root);
        }

        /// <summary>
        /// Build a PinpadInformationRequest message
        /// </summary>
        public static string BuildPinpadInformationRequest(uint posId)
        {
            XElement root = BuildRootElement(eMessageType.pinpadInformationRequest);
            root.Add(new XElement("posId", posId.ToString()));
            return BuildDocument(root);
        }

        /// <summary>
        /// Build an AbortCardEntryNotification message
        /// </summary>
        public static string BuildAbortCardEntryNotification(uint abortCode)
        {
            XElement root = BuildRootElement(eMessageType.abortCardEntryNotification);
            // abortCode is written as given; VibbekProtocol passes 1.
            root.Add(new XElement("abortCode", abortCode.ToString()));
            return BuildDocument(root);
        }

        /// <summary>
        /// Check XML format and returns the type of it
        /// </summary>
        public static eMessageType GetMessageType(string xmlMessage)
        {
            // XDocument.Parse throws on text that is not well-formed XML, and Enum.Parse throws on
            // a local name that is not an eMessageType member, including one differing only in
            // case. The namespace prefix plays no part.
            String messageType = XDocument.Parse(xmlMessage).Root.Name.LocalName;
            return (eMessageType)Enum.Parse(typeof(eMessageType), messageType);
        }

        /// <summary>
        /// Parse a financial transaction response received from device
        /// </summary>
        public static TransactionReply ParseTransactionReply(string strReply)
        {
            XDocument xmlReply = XDocument.Parse(strReply);
            if (xmlReply.Root.Name.LocalName != "financialTrxResponse")
            {
                throw new Exception("Error: expected root financialTrxResponse");
            }

            TransactionReply transactionReply = new TransactionReply();
            // Each child node is cast to XElement, so a text or comment node directly under the
            // root throws InvalidCastException. Names are compared without a namespace, so only
            // unqualified children match, and fields with no matching child keep their defaults.
            foreach (XElement xmlElement in xmlReply.Root.Nodes())
            {
                if (xmlElement.Name == "amountAuth")
                    transactionReply.amount = Convert.ToUInt32(xmlElement.Value);
                if (xmlElement.Name == "trxResult")
                    transactionReply.transactionResult = Convert.ToUInt32(xmlElement.Value);
                if (xmlElement.Name == "amountAuthCurr")
                    transactionReply.currency = Convert.ToUInt32(xmlElement.Value);
            }

            return transactionReply;
        }

        public static DisplayNotification ParseDisplayNotification(string xmlMessage)
        {
            XDocument msg = XDocument.Parse(xmlMessage);
            if (msg.Root.Name.LocalName != eMessageType.displayNotification.ToString())
            {
                throw new Exception("Error: expected message type " + eMessageType.displayNotification.ToString() + " got " + msg.Root.Name.LocalName);
            }

            DisplayNotification notif = new DisplayNotification();
            // The displayType attribute is required: when it is missing, reading Value throws. A
            // value outside DisplayNotification.eDisplayType throws from Enum.Parse.
            notif.displayType = (DisplayNotification.eDisplayType)Enum.Parse(typeof(DisplayNotification.eDisplayType), msg.Root.Attribute("displayType").Value);
            foreach (XElement xmlElement in msg.Root.Nodes())
            {
                if (xmlElement.Name == "display")
                {
                    // The array is sized by the display element's child nodes, so three line
                    // elements give three entries; a later display element replaces the array.
                    notif.displayLines = new string[xmlElement.Nodes().Count()];
                    int index = 0;
                    foreach (XElement displayElement in xmlElement.Nodes())
                    {
                        notif.displayLines[index++] = displayElement.Value;
                    }
                }
                if (xmlElement.Name == "minDisplayTime")
                {
                    // Parsed as an unsigned number and left at its default when the element is
                    // absent.
                    notif.minDisplayTime = Convert.ToUInt32(xmlElement.Value);
                }
            }

            return notif;
        }

        private static XElement BuildTrxData(uint amount, uint currency, uint transactionType, bool partialApproval, bool noDCC)
        {
            XElement trxData = new XElement("trxData");
            trxData.Add(new XElement("amount", amount.ToString()));
            trxData.Add(new XElement("currency", currency.ToString()));
            trxData.Add(new XElement("transactionType", transactionType.ToString()));
            trxData.Add(new XElement("partialApprovalCap", partialApproval ? "1" : "0"));
            trxData.Add(new XElement("noDCC", noDCC ? "true" : "false"));
            return trxData;
        }

        private static string BuildDocument(XElement root)
        {
            // XDocument.ToString leaves the declaration out, so it is written separately:
            // declaration, CRLF, then the indented element text.
            XDocument doc = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root);
            System.Text.StringBuilder strDoc = new StringBuilder();
            strDoc.Append(doc.Declaration.ToString());
            strDoc.Append("\r\n");
            strDoc.Append(doc.ToString());
            return strDoc.ToString();
        }

        private static XElement BuildRootElement(eMessageType msgType)
        {
            // The root is given explicit xmlns attributes, so it serializes with the vcs-pos
            // prefix, as in vcs-pos:siInitRequest, with both prefixes declared on it.
            return new XElement(nsVcsPos + msgType.ToString(),
                                            new XAttribute(XNamespace.Xmlns + "vcs-pos", nsVcsPos.NamespaceName),
                                            new XAttribute(XNamespace.Xmlns + "vcs-device", nsVcsDevice.NamespaceName));
        }

    }
}
