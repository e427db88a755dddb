// Stand-in for an OPI card terminal (the CCV terminal driven by 011 RALSALIA.OPI / 023 ccvinsync).
// It speaks the OPI exchange the FlowManager speaks: the POS connects to channel 0 (ports 0a for
// card services, 0b for service requests) and sends a CardServiceRequest or ServiceRequest; the
// terminal dials back to the POS's channel 1 (1a / 1b) once per DeviceRequest (display, printer,
// journal, e-journal, delivery box) and reads one DeviceResponse; the final Card/ServiceResponse
// goes back on channel 0. Every message is framed by a 4-byte big-endian length.
//
// Start: dotnet opi-terminal.dll [--ports 4100,4102,4101,4103] [--state Idle|Deactivated]
//                                 [--password 99999]
// Control input (stdin, one word a line): approve | refuse | nocard | validation on | validation off
//   approve: cards presented are approved (default); refuse: the issuer refuses them;
//   nocard: no card is presented, the payment waits for an abort (at most 60 s);
//   validation on: direct admin requests are answered ValidationError, so the POS has to walk
//   the StartMenu instead.
// Each exchange is reported on stdout, one line each.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace OpiTerminal
{
    /// <summary>
    /// Main reads the options, then starts one loopback listener for each channel-0 port; each
    /// accepted POS connection is served on its own background thread. Serve reads frames until the
    /// POS closes the connection, and hands each request to CardService or Service together with a
    /// new Channel1 built from the POS address, the matching channel-1 port and the request's
    /// WorkstationID. Channel1 opens a new connection to the POS for every device request, retrying
    /// refused connects. The terminal state, day totals, last receipt and card mode are static and
    /// shared across threads, and are read and changed under s_Lock. A StartMenu leaf ends in
    /// Administer, the same code that direct admin requests run.
    /// </summary>
    internal static class Program
    {
        private static readonly object s_Lock = new object();
        private static int s_Port0a = 4100, s_Port1a = 4102, s_Port0b = 4101, s_Port1b = 4103;
        private static string s_Password = "99999";
        private static string s_CardMode = "approve";
        private static bool s_Validation;
        // Terminal status as reported by GetStatus: Idle/Ok, Loggedout/Deactivated, Inoperable/DayClosed.
        private static string s_Status = "Idle", s_SubStatus = "Ok";
        private static int s_Stan;
        private static decimal s_DayTotal;
        private static int s_DayCount;
        private static string s_LastResult = "Success";
        private static string s_LastReceipt;
        private static decimal s_LastCaptured;
        private static string s_LastCurrency = "CHF";
        private static int s_DeviceRequestID;

        private static void Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--ports")
                {
                    string[] p = args[i + 1].Split(',');
                    s_Port0a = int.Parse(p[0]); s_Port1a = int.Parse(p[1]); s_Port0b = int.Parse(p[2]); s_Port1b = int.Parse(p[3]);
                }
                else if (args[i] == "--state" && args[i + 1] == "Deactivated") { s_Status = "Loggedout"; s_SubStatus = "Deactivated"; }
                else if (args[i] == "--password") s_Password = args[i + 1];
            }
            Listen(s_Port0a, s_Port1a);
            Listen(s_Port0b, s_Port1b);
            Say("LISTENING " + s_Port0a + " " + s_Port0b);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                lock (s_Lock)
                {
                    if (line == "approve" || line == "refuse" || line == "nocard") s_CardMode = line;
                    else if (line == "validation on") s_Validation = true;
                    else if (line == "validation off") s_Validation = false;
                    else if (line.Length > 0) { Say("UNKNOWN " + line); continue; }
                }
                if (line.Length > 0) Say("OK " + line);
            }
            // stdin closed: keep serving until killed.
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Say(string text)
        {
            lock (Console.Out) { Console.WriteLine(text); Console.Out.Flush(); }
        }

        private static void Listen(int port0, int port1)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port0);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient pos = listener.AcceptTcpClient();
                    new Thread(() => Serve(pos, port1)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        // ---- framing ----

        private static void WriteFrame(NetworkStream s, string xml)
        {
            byte[] body = Encoding.UTF8.GetBytes(xml);
            byte[] head = { (byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length };
            s.Write(head, 0, 4);
            s.Write(body, 0, body.Length);
            s.Flush();
        }

        private static string ReadFrame(NetworkStream s)
        {
            byte[] head = ReadExactly(s, 4);
            if (head == null) return null;
            int len = (head[0] << 24) | (head[1] << 16) | (head[2] << 8) | head[3];
            byte[] body = ReadExactly(s, len);
            return body == null ? null : Encoding.UTF8.GetString(body);
        }

        private static byte[] ReadExactly(NetworkStream s, int n)
        {
            byte[] buf = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = s.Read(buf, got, n - got);
                if (r <= 0) return null;
                got += r;
            }
            return buf;
        }

        private static XmlElement Parse(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        private static string Child(XmlElement e, string name)
        {
            foreach (XmlNode n in e.GetElementsByTagName("*"))
                if (n.LocalName == name) return n.InnerText;
            return null;
        }

        private static XmlElement ChildElement(XmlElement e, string name)
        {
            foreach (XmlNode n in e.GetElementsByTagName("*"))
                if (n.LocalName == name) return (XmlElement)n;
            return null;
        }

        // ---- channel 0 ----

        private static void Serve(TcpClient pos, int port1)
        {
            using (pos)
            {
                NetworkStream s = pos.GetStream();
                IPAddress posAddress = ((IPEndPoint)pos.Client.RemoteEndPoint).Address;
                try
                {
                    string xml;
                    while ((xml = ReadFrame(s)) != null)
                    {
                        XmlElement req = Parse(xml);
                        Channel1 ch1 = new Channel1(posAddress, port1, req.GetAttribute("WorkstationID"));
                        if (req.LocalName == "CardServiceRequest") CardService(s, req, ch1);
                        else if (req.LocalName == "ServiceRequest") Service(s, req, ch1);
                        else Say("UNKNOWN-REQUEST " + req.LocalName);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                {
                }
            }
        }

        private static string Response(string element, XmlElement req, string requestType, string result, Action<XmlWriter> body)
        {
            StringBuilder sb = new StringBuilder();
            XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true, IndentChars = "  " });
            w.WriteStartDocument();
            w.WriteStartElement(element, "http://www.nrf-arts.org/IXRetail/namespace");
            w.WriteAttributeString("WorkstationID", req.GetAttribute("WorkstationID"));
            w.WriteAttributeString("RequestID", req.GetAttribute("RequestID"));
            w.WriteAttributeString("RequestType", requestType);
            w.WriteAttributeString("OverallResult", result);
            body?.Invoke(w);
            w.WriteEndElement();
            w.WriteEndDocument();
            w.Flush();
            return sb.ToString().Replace("utf-16", "UTF-8");
        }

        // ---- card services ----

        private static void CardService(NetworkStream s, XmlElement req, Channel1 ch1)
        {
            string type = req.GetAttribute("RequestType");
            XmlElement amountElement = ChildElement(req, "TotalAmount");
            string currency = amountElement?.GetAttribute("Currency") ?? "";
            decimal total = decimal.Parse(amountElement?.InnerText ?? "0", CultureInfo.InvariantCulture);
            Say("CARD " + type + " " + total.ToString("0.00", CultureInfo.InvariantCulture) + " " + currency);
            string result;
            string original = null;
            lock (s_Lock) { if (s_Status != "Idle") result = "Loggedout"; else result = null; }
            if (result != null) { }
            else if (type == "CardPayment" || type == "CardReservation") result = Payment(s, req, ch1, total, currency);
            else if (type == "PaymentReversal")
            {
                lock (s_Lock)
                {
                    result = s_LastCaptured > 0 ? "Success" : "Failure";
                    if (s_LastCaptured > 0) { s_DayTotal -= s_LastCaptured; s_DayCount--; }
                    Say("REVERSED " + s_LastCaptured.ToString("0.00", CultureInfo.InvariantCulture));
                    s_LastCaptured = 0;
                }
            }
            else if (type == "TicketReprint")
            {
                string copy;
                lock (s_Lock) copy = s_LastReceipt;
                result = copy == null ? "Failure" : (ch1.Output("Printer", ("*** COPY ***\n" + copy).Split('\n')) ? "Success" : "Failure");
            }
            else if (type == "RepeatLastMessage")
            {
                lock (s_Lock) original = s_LastResult;
                result = "Success";
            }
            else result = "Failure";

            if (type != "RepeatLastMessage") lock (s_Lock) s_LastResult = result;
            string stan;
            lock (s_Lock) stan = (++s_Stan).ToString();
            WriteFrame(s, Response("CardServiceResponse", req, type, result, w =>
            {
                w.WriteStartElement("Terminal");
                w.WriteAttributeString("TerminalID", "OPI-STANDIN");
                w.WriteAttributeString("STAN", stan);
                w.WriteEndElement();
                if (original != null)
                {
                    w.WriteStartElement("OriginalHeader");
                    w.WriteAttributeString("OverallResult", original);
                    w.WriteEndElement();
                }
            }));
            Say("CARD-RESULT " + type + " " + result);
        }

        private static string Payment(NetworkStream s, XmlElement req, Channel1 ch1, decimal total, string currency)
        {
            string mode;
            lock (s_Lock) mode = s_CardMode;
            ch1.Output("CustomerDisplay", new[] { "PRESENT CARD", Money(total, currency) });
            // The card is "presented" after a short while; until then (or for good with nocard)
            // an AbortRequest on channel 0 ends the payment.
            DateTime until = DateTime.Now.AddMilliseconds(mode == "nocard" ? 60000 : 800);
            while (DateTime.Now < until)
            {
                if (s.DataAvailable)
                {
                    XmlElement abort = Parse(ReadFrame(s));
                    if (abort.GetAttribute("RequestType") == "AbortRequest")
                    {
                        Say("ABORT");
                        WriteFrame(s, Response("CardServiceResponse", abort, "AbortRequest", "Success", null));
                        return "Aborted";
                    }
                }
                Thread.Sleep(50);
            }
            if (mode == "nocard") return "TimedOut";
            if (mode == "refuse")
            {
                ch1.Output("CustomerDisplay", new[] { "REFUSED" });
                Say("REFUSED " + Money(total, currency));
                return "Failure";
            }
            Say("AUTHORISED " + Money(total, currency));
            // Delivery: ask the POS how much was delivered, again while it answers Busy.
            decimal captured = 0;
            bool delivered = false;
            DateTime deadline = DateTime.Now.AddSeconds(120);
            while (DateTime.Now < deadline)
            {
                XmlElement answer = ch1.Request("DeliveryBox", null, w =>
                {
                    w.WriteStartElement("TotalAmount");
                    w.WriteAttributeString("Currency", currency);
                    w.WriteString(total.ToString("0.00", CultureInfo.InvariantCulture));
                    w.WriteEndElement();
                }, null);
                string overall = answer?.GetAttribute("OverallResult");
                if (overall == "Busy" || answer == null) { Thread.Sleep(300); continue; }
                if (overall == "Success")
                {
                    string part = Child(answer, "TotalAmount");
                    captured = part == null ? total : Math.Min(total, decimal.Parse(part, CultureInfo.InvariantCulture));
                    delivered = captured > 0;
                }
                break;
            }
            Say("CAPTURED " + Money(captured, currency));
            string receipt = "CARD PAYMENT\n" + (delivered ? "AMOUNT " + Money(captured, currency) : "CANCELLED " + Money(total, currency))
                             + "\nSTAN " + (s_Stan + 1) + "\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            ch1.Output("Printer", receipt.Split('\n'));
            ch1.Output("JournalPrinter", ("MERCHANT COPY\n" + receipt).Split('\n'));
            ch1.Output("E-Journal", receipt.Split('\n'));
            lock (s_Lock)
            {
                s_LastReceipt = receipt;
                s_LastCaptured = captured;
                s_LastCurrency = currency;
                if (delivered) { s_DayTotal += captured; s_DayCount++; }
            }
            return delivered ? "Success" : "Aborted";
        }

        private static string Money(decimal amount, string currency)
        {
            return currency + " " + amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        // ---- service requests ----

        private static void Service(NetworkStream s, XmlElement req, Channel1 ch1)
        {
            string type = req.GetAttribute("RequestType");
            bool validation;
            lock (s_Lock) validation = s_Validation;
            string result;
            if (type == "GetStatus")
            {
                string status, sub;
                lock (s_Lock) { status = s_Status; sub = s_SubStatus; }
                WriteFrame(s, Response("ServiceResponse", req, type, "Success", w =>
                {
                    w.WriteStartElement("Terminal");
                    w.WriteAttributeString("TerminalID", "OPI-STANDIN");
                    w.WriteEndElement();
                    w.WriteElementString("TerminalStatus", status);
                    w.WriteElementString("TerminalSubStatus", sub);
                }));
                Say("SERVICE GetStatus " + status + "/" + sub);
                return;
            }
            if (type == "StartMenu") result = Menu(s, req, ch1);
            else if (validation && type != "AbortRequest") result = "ValidationError";
            else result = Administer(type, ch1);
            WriteFrame(s, Response("ServiceResponse", req, type, result, null));
            Say("SERVICE " + type + " " + result);
        }

        // Runs an administrative action on the terminal state and returns the result word.
        private static string Administer(string action, Channel1 ch1)
        {
            string result, report = null;
            lock (s_Lock)
            {
                bool deactivated = s_SubStatus == "Deactivated";
                switch (action)
                {
                    case "ActivateTerminal":
                        result = s_Status == "Idle" ? "AlreadyActivated" : "Success";
                        s_Status = "Idle"; s_SubStatus = "Ok";
                        break;
                    case "DeactivateTerminal":
                        result = deactivated ? "AlreadyDeactivated" : "Success";
                        s_Status = "Loggedout"; s_SubStatus = "Deactivated";
                        break;
                    case "CloseDay":
                        if (deactivated) { result = "Failure"; break; }
                        report = "DAY CLOSE\nTRANSACTIONS " + s_DayCount + "\nTOTAL " + Money(s_DayTotal, s_LastCurrency);
                        Say("DAYCLOSE " + s_DayCount + " " + Money(s_DayTotal, s_LastCurrency));
                        s_DayTotal = 0; s_DayCount = 0;
                        s_Status = "Inoperable"; s_SubStatus = "DayClosed";
                        result = "Success";
                        break;
                    case "TransmitTrx":
                    case "ContactTMS":
                    case "TestConnections":
                    case "RestartTerminal":
                        result = deactivated && action == "TransmitTrx" ? "Failure" : "Success";
                        break;
                    default:
                        result = "Failure";
                        break;
                }
            }
            if (report != null) ch1.Output("Printer", report.Split('\n'));
            return result;
        }

        // The StartMenu session: the POS picks entries on CashierDisplay menus; a leaf runs its
        // action after the merchant password challenge (SHA-256 of password + number, hex).
        private static string Menu(NetworkStream s, XmlElement req, Channel1 ch1)
        {
            bool active;
            lock (s_Lock) active = s_SubStatus != "Deactivated";
            var menus = new Dictionary<string, string[]>
            {
                [""] = new[] { "1 SALE", "2 MERCHANT" },
                ["2"] = new[] { "1 INFO", "2 TERMINAL", "3 PARAMETERS", "4 TESTS" },
                ["2.2"] = new[] { "1 MANAGEMENT", "2 TRANSACTIONS" },
                ["2.2.1"] = new[] { active ? ">DEACTIVATE TERMINAL" : ">ACTIVATE TERMINAL", "2 DAY CLOSE", "3 CONTACT TMS", "4", "5", "6 RESTART" },
                ["2.2.2"] = new[] { "1 TRANSMIT", "2", "3 DAY CLOSE" },
                ["2.4"] = new[] { "1 CONNECTIONS" },
                ["2.4.1"] = new[] { "1 ALL" },
                ["2.4.1.1"] = new[] { "1 START" },
            };
            var leaves = new Dictionary<string, string>
            {
                ["2.2.1.1"] = active ? "DeactivateTerminal" : "ActivateTerminal",
                ["2.2.1.2"] = "CloseDay", ["2.2.1.3"] = "ContactTMS", ["2.2.1.6"] = "RestartTerminal",
                ["2.2.2.1"] = "TransmitTrx", ["2.2.2.3"] = "CloseDay", ["2.4.1.1.1"] = "TestConnections",
            };
            string path = "";
            while (!leaves.ContainsKey(path))
            {
                if (!menus.ContainsKey(path)) return "Failure";
                XmlElement answer = ch1.Request("CashierDisplay", menus[path], null, "GetMenu");
                string key = answer == null ? null : Child(answer, "InNumber");
                Say("MENU " + (path == "" ? "-" : path) + " <- " + key);
                if (key == null || answer.GetAttribute("OverallResult") != "Success") return "Aborted";
                path = path == "" ? key : path + "." + key;
            }
            string number = RandomNumberGenerator.GetInt32(10000000, 99999999).ToString();
            XmlElement challenge = ch1.Request("CashierDisplay", new[] { "MERCHANT PASSWORD" }, null, "GetChar", number);
            string expected = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s_Password + number)));
            if (challenge == null || Child(challenge, "InString") != expected)
            {
                Say("PASSWORD WRONG");
                return "Failure";
            }
            Say("PASSWORD OK " + leaves[path]);
            return Administer(leaves[path], ch1);
        }

        // ---- channel 1 ----

        private sealed class Channel1
        {
            private readonly IPAddress m_Pos;
            private readonly int m_Port;
            private readonly string m_Workstation;

            public Channel1(IPAddress pos, int port, string workstation)
            {
                m_Pos = pos; m_Port = port; m_Workstation = workstation;
            }

            public bool Output(string target, string[] lines)
            {
                XmlElement answer = Request(target, lines, null, null);
                return answer != null && answer.GetAttribute("OverallResult") == "Success";
            }

            // Sends one DeviceRequest on a new connection and returns the parsed DeviceResponse.
            public XmlElement Request(string target, string[] lines, Action<XmlWriter> extra, string command, string unpredictable = null)
            {
                StringBuilder sb = new StringBuilder();
                XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true, IndentChars = "  " });
                w.WriteStartDocument();
                w.WriteStartElement("DeviceRequest", "http://www.nrf-arts.org/IXRetail/namespace");
                w.WriteAttributeString("WorkstationID", m_Workstation);
                w.WriteAttributeString("RequestID", Interlocked.Increment(ref s_DeviceRequestID).ToString());
                w.WriteAttributeString("RequestType", command == null ? "Output" : "Output Input");
                w.WriteStartElement("Output");
                w.WriteAttributeString("OutDeviceTarget", target);
                if (lines != null)
                    foreach (string line in lines) w.WriteElementString("TextLine", line);
                extra?.Invoke(w);
                w.WriteEndElement();
                if (command != null)
                {
                    w.WriteStartElement("Input");
                    w.WriteAttributeString("InDeviceTarget", target);
                    w.WriteStartElement("Command");
                    if (unpredictable != null) w.WriteAttributeString("UnpredictableNumber", unpredictable);
                    w.WriteString(command);
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteEndDocument();
                w.Flush();
                string xml = sb.ToString().Replace("utf-16", "UTF-8");
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    try
                    {
                        using TcpClient c = new TcpClient();
                        c.Connect(m_Pos, m_Port);
                        NetworkStream s = c.GetStream();
                        s.ReadTimeout = 30000;
                        WriteFrame(s, xml);
                        string reply = ReadFrame(s);
                        Say("DEVICE " + target + (command != null ? " " + command : "") + " -> " + (reply == null ? "none" : Parse(reply).GetAttribute("OverallResult")));
                        return reply == null ? null : Parse(reply);
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(100);
                    }
                    catch (IOException)
                    {
                        return null;
                    }
                }
                return null;
            }
        }
    }
}
