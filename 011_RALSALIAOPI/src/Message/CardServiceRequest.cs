/*
 * Assembles the XML text of a card service request from loose string values in one XmlWriter pass
 * inside the constructor; the result is read from XMLData. Optional values are written only when
 * they are not null: WriteOptional handles single elements and WriteLines handles the five header
 * and five footer ticket lines. The element order follows the order of the writer calls.
 */
using System;
using System.Text;
using System.Xml;

namespace RALSALIA.OPI.Message
{
    /// <summary>
    /// Builds the CardServiceRequest message for the terminal, in the style of ServiceRequest.
    /// Null values are left out. Ticket header and footer lines are TextLine fragments (written
    /// as given) or plain text (wrapped in a TextLine).
    /// </summary>
    internal class CardServiceRequest
    {
        private string m_XMLData;

        public CardServiceRequest(string WorkstationID, string RequestID, string RequestType, string ReferenceNumber,
                                  string LanguageCode, string TrxReferenceNumber, string ShiftNumber, string ClerkID,
                                  string PrinterStatus, string JournalPrinterStatus, string EJournalStatus,
                                  string PrinterTicketHeader1, string PrinterTicketHeader2, string PrinterTicketHeader3,
                                  string PrinterTicketHeader4, string PrinterTicketHeader5,
                                  string PrinterTicketFooter1, string PrinterTicketFooter2, string PrinterTicketFooter3,
                                  string PrinterTicketFooter4, string PrinterTicketFooter5,
                                  string Currency, string TotalAmount, string[] CardCircuit)
        {
            // The writer targets a StringBuilder, so settings.Encoding does not reach the
            // declaration in the output; the Replace further down deals with that.
            StringBuilder sbXml = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = Encoding.UTF8;
            settings.Indent = true;
            settings.IndentChars = "  ";
            XmlWriter writer = XmlWriter.Create(sbXml, settings);

            writer.WriteStartDocument();
            writer.WriteStartElement("CardServiceRequest");
            // WorkstationID, RequestID and RequestType, like LanguageCode below, are written with
            // no null check; only ReferenceNumber is optional.
            writer.WriteAttributeString("WorkstationID", WorkstationID);
            writer.WriteAttributeString("RequestID", RequestID);
            writer.WriteAttributeString("RequestType", RequestType);
            if (ReferenceNumber != null)
                writer.WriteAttributeString("ReferenceNumber", ReferenceNumber);

            writer.WriteStartElement("POSdata");
            writer.WriteAttributeString("LanguageCode", LanguageCode);
            // Local time with six fractional-second digits and no zone offset; the T is copied
            // literally.
            writer.WriteElementString("POSTimeStamp", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.ffffff"));
            WriteOptional(writer, "TransactionNumber", TrxReferenceNumber);
            WriteOptional(writer, "ShiftNumber", ShiftNumber);
            WriteOptional(writer, "ClerkID", ClerkID);
            WriteOptional(writer, "PrinterStatus", PrinterStatus);
            WriteOptional(writer, "JournalPrinterStatus", JournalPrinterStatus);
            WriteOptional(writer, "E-JournalStatus", EJournalStatus);
            writer.WriteEndElement();

            writer.WriteStartElement("TotalAmount");
            if (Currency != null)
                writer.WriteAttributeString("Currency", Currency);
            writer.WriteString(TotalAmount);
            writer.WriteEndElement();

            // A null or empty array writes no collection. Null entries inside a non-empty array
            // are skipped, so an array of only nulls yields an empty CardCircuitCollection.
            if (CardCircuit != null && CardCircuit.Length > 0)
            {
                writer.WriteStartElement("CardCircuitCollection");
                foreach (string l_Circuit in CardCircuit)
                    WriteOptional(writer, "CardCircuit", l_Circuit);
                writer.WriteEndElement();
            }

            // Headers come before footers, and each set keeps its 1 to 5 order.
            WriteLines(writer, "PrinterTicketHeader", new string[] { PrinterTicketHeader1, PrinterTicketHeader2, PrinterTicketHeader3, PrinterTicketHeader4, PrinterTicketHeader5 });
            WriteLines(writer, "PrinterTicketFooter", new string[] { PrinterTicketFooter1, PrinterTicketFooter2, PrinterTicketFooter3, PrinterTicketFooter4, PrinterTicketFooter5 });

            writer.WriteEndElement();
            writer.WriteEndDocument();
            // Flush and Close must come before sbXml is read, or the closing tags may still be in
            // the writer's buffer.
            writer.Flush();
            writer.Close();

            // Over a StringBuilder the declaration reads utf-16; this rewrites it to the UTF-8
            // that the messages declare and are converted with.
            sbXml.Replace("utf-16", "UTF-8");
            m_XMLData = sbXml.ToString();
        }

        public string XMLData
        {
            get { return m_XMLData; }
        }

        private static void WriteOptional(XmlWriter writer, string Name, string Value)
        {
            if (Value != null)
                writer.WriteElementString(Name, Value);
        }

        private static void WriteLines(XmlWriter writer, string Name, string[] Lines)
        {
            // If all five lines are null, the wrapping element is left out entirely.
            if (Array.TrueForAll(Lines, l => l == null))
                return;
            writer.WriteStartElement(Name);
            foreach (string l_Line in Lines)
            {
                if (l_Line == null)
                    continue;
                // A line beginning with '<' is copied unescaped as ready-made markup, such as a
                // prepared TextLine fragment. Any other line is escaped inside a new TextLine.
                if (l_Line.StartsWith("<"))
                    writer.WriteRaw(l_Line);
                else
                    writer.WriteElementString("TextLine", l_Line);
            }
            writer.WriteEndElement();
        }
    }
}
