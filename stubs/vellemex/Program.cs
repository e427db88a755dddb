// Stand-in for the card payment terminal (the "payment core" on the network) that the Vellemex plug-in
// 022_paymentdevicevellemex talks to. Written from what the plug-in sends and reads (XmlMessages.cs and the
// *Response / *Notification parsers): a TCP listener on 127.0.0.1, frames of a 4-byte big-endian length then
// UTF-8 XML, in both directions.
//
// Answers: pinpadInformationRequest, financialTrxRequest (display, confirmation and printer notifications,
// then financialTrxResponse), adaptAmountRequest, reversalRequest, beFinalBalanceRequest, and
// abortCardEntryNotification (ends a transaction that waits for a card). The outcome of a card payment is
// set by the control input, one word a line on stdin (or --mode at start):
//   approve   the card, presented --card-delay-ms (1500) after "Present card", is approved (trxResult 0)
//   refuse    the card is declined (trxResult 1)
//   wait      the terminal waits for the card: the next "approve"/"refuse" line decides it
//   quit      stops the stand-in
// An abortCardEntryNotification ends a transaction still waiting for its card (trxResult 2).
// Options: --port (7010), --mode (approve), --card-delay-ms (1500).
// A payment of the same amount as the previous approved one asks the POS to confirm a double transaction.
// Every message received and sent is written to stdout, "<- type" and "-> type", with its fields.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace VellemexTerminal
{
    internal static class Program
    {
        private static readonly XNamespace Device = "http://www.vibbek.com/device";
        private static readonly object Gate = new object();
        private static string s_mode = "approve";
        private static int s_cardDelayMs = 1500;
        private static TaskCompletionSource<string> s_cardDecision;
        // The last approved sale, and the totals since the last final balance.
        private static uint s_lastAmount;
        private static bool s_lastOpen;
        private static uint s_trxNumber;
        private static int s_balanceCount;
        private static long s_balanceTotal;

        public static int Main(string[] args)
        {
            int port = 7010;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else if (args[i] == "--mode") s_mode = args[i + 1];
                else if (args[i] == "--card-delay-ms") s_cardDelayMs = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Out("listening 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + " mode=" + s_mode);
            Task.Run(() => AcceptLoop(listener));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "quit") break;
                if (line != "approve" && line != "refuse" && line != "wait") { Out("unknown control " + line); continue; }
                TaskCompletionSource<string> pending;
                lock (Gate) { s_mode = line; pending = s_cardDecision; }
                Out("mode=" + line);
                if (line != "wait") pending?.TrySetResult(line);
            }
            listener.Stop();
            return 0;
        }

        private static async Task AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                Out("connected " + client.Client.RemoteEndPoint);
                _ = Task.Run(() => new Connection(client).Run());
            }
        }

        internal static void Out(string text)
        {
            lock (Console.Out) { Console.Out.WriteLine(text); Console.Out.Flush(); }
        }

        private sealed class Connection
        {
            private readonly TcpClient m_client;
            private readonly NetworkStream m_stream;
            private readonly SemaphoreSlim m_writeLock = new SemaphoreSlim(1, 1);
            private TaskCompletionSource<bool> m_confirmation;

            public Connection(TcpClient client)
            {
                m_client = client;
                m_stream = client.GetStream();
            }

            public async Task Run()
            {
                try
                {
                    var header = new byte[4];
                    while (true)
                    {
                        await m_stream.ReadExactlyAsync(header);
                        var payload = new byte[BinaryPrimitives.ReadUInt32BigEndian(header)];
                        await m_stream.ReadExactlyAsync(payload);
                        await Handle(XDocument.Parse(Encoding.UTF8.GetString(payload)).Root);
                    }
                }
                catch (Exception e) when (e is EndOfStreamException || e is IOException || e is ObjectDisposedException)
                {
                    Out("disconnected");
                }
                catch (Exception e)
                {
                    Out("error " + e.Message);
                }
                m_client.Close();
            }

            private async Task Handle(XElement request)
            {
                string type = request.Name.LocalName;
                Out("<- " + type + Fields(request));
                uint posId = UInt(request, "posId");
                switch (type)
                {
                    case "pinpadInformationRequest":
                        await Send("pinpadInformationResponse", new XElement("posId", posId), new XElement("trxCount", s_balanceCount));
                        break;
                    case "financialTrxRequest":
                        XElement trxData = request.Element("trxData");
                        // Waited on from here, so an abort that comes right after the request ends it too.
                        var card = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                        lock (Gate) s_cardDecision = card;
                        _ = Task.Run(() => Payment(UInt(trxData, "amount"), UInt(trxData, "currency"), card));
                        break;
                    case "abortCardEntryNotification":
                        TaskCompletionSource<string> pending;
                        lock (Gate) pending = s_cardDecision;
                        pending?.TrySetResult("abort");
                        break;
                    case "confirmationResponse":
                        m_confirmation?.TrySetResult(request.Element("result")?.Value == "1");
                        break;
                    case "adaptAmountRequest":
                        await AdaptAmount(UInt(request, "adaptedAmount"), UInt(request, "currency"));
                        break;
                    case "reversalRequest":
                        uint reversed;
                        lock (Gate)
                        {
                            reversed = s_lastOpen ? s_lastAmount : 0;
                            if (s_lastOpen) { s_balanceCount--; s_balanceTotal -= s_lastAmount; s_lastOpen = false; }
                        }
                        await Send("reversalResponse", new XElement("amountRev", reversed));
                        break;
                    case "beFinalBalanceRequest":
                        await FinalBalance(posId);
                        break;
                    default:
                        await Send("errorNotification", new XElement("errorText", "unsupported request " + type));
                        break;
                }
            }

            private async Task Payment(uint amount, uint currency, TaskCompletionSource<string> card)
            {
                try
                {
                    string text = Money(amount, currency);
                    bool doubleTrx;
                    lock (Gate) doubleTrx = s_lastOpen && s_lastAmount == amount;
                    if (doubleTrx)
                    {
                        m_confirmation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        await Send("confirmationRequest", new XAttribute("displayType", "CARDHOLDER"),
                            new XElement("display", new XElement("line", "Double transaction"), new XElement("line", text)),
                            new XElement("timeout", 30), new XElement("timeoutReminder", 10));
                        bool confirmed = await m_confirmation.Task.WaitAsync(TimeSpan.FromSeconds(30)).ContinueWith(t => t.IsCompletedSuccessfully && t.Result);
                        if (!confirmed)
                        {
                            await Display("Transaction cancelled");
                            await Send("financialTrxResponse", new XElement("trxResult", 3));
                            return;
                        }
                    }
                    await Display(text, "Present card");
                    // The card is read s_cardDelayMs later ("wait": when the control input decides);
                    // an abortCardEntryNotification ends the wait first.
                    string mode;
                    lock (Gate) mode = s_mode;
                    if (mode == "wait") Out("waiting for the card (approve / refuse)");
                    else _ = Task.Delay(s_cardDelayMs).ContinueWith(_ => card.TrySetResult(mode));
                    string decision = await card.Task;
                    lock (Gate) s_cardDecision = null;
                    if (decision == "abort")
                    {
                        await Display("Card entry aborted");
                        await Send("financialTrxResponse", new XElement("trxResult", 2));
                        return;
                    }
                    if (decision == "refuse")
                    {
                        await Display("Card declined");
                        await Send("financialTrxResponse", new XElement("trxResult", 1));
                        return;
                    }
                    uint number;
                    lock (Gate)
                    {
                        number = ++s_trxNumber;
                        s_lastAmount = amount;
                        s_lastOpen = true;
                        s_balanceCount++;
                        s_balanceTotal += amount;
                    }
                    await Display("Approved", text);
                    await Send("printerNotification",
                        new XElement("cardholderReceipt", Receipt("SALE", text, number, "CARDHOLDER COPY")),
                        new XElement("merchantReceipt", Receipt("SALE", text, number, "MERCHANT COPY")));
                    await Send("financialTrxResponse", new XElement("trxResult", 0),
                        new XElement("amountAuth", amount), new XElement("amountAuthCurr", currency));
                }
                catch (Exception e)
                {
                    Out("payment error " + e.Message);
                }
            }

            private async Task AdaptAmount(uint adapted, uint currency)
            {
                bool ok;
                lock (Gate)
                {
                    ok = s_lastOpen && adapted <= s_lastAmount;
                    if (ok) { s_balanceTotal -= s_lastAmount - adapted; s_lastAmount = adapted; }
                }
                if (ok)
                    await Send("adaptAmountResponse", new XElement("amountAuth", adapted), new XElement("amountAuthCurr", currency));
                else
                    await Send("errorNotification", new XElement("errorText", "no transaction to adapt to " + adapted));
            }

            private async Task FinalBalance(uint posId)
            {
                int count;
                long total;
                lock (Gate)
                {
                    count = s_balanceCount;
                    total = s_balanceTotal;
                    s_balanceCount = 0;
                    s_balanceTotal = 0;
                    s_lastOpen = false;
                }
                string report = "FINAL BALANCE\nPOS " + posId + "\nTRANSACTIONS " + count + "\nTOTAL " + (total / 100m).ToString("0.00", CultureInfo.InvariantCulture)
                                + "\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                await Send("printerNotification", new XElement("merchantReceipt", report));
                await Send("beFinalBalanceResponse", new XElement("trxCount", count), new XElement("totalAmount", total));
            }

            private Task Display(params string[] lines)
            {
                return Send("displayNotification", new XAttribute("displayType", "CARDHOLDER"),
                    new XElement("display", lines.Select(l => new XElement("line", l))),
                    new XElement("minDisplayTime", 2));
            }

            private async Task Send(string type, params object[] content)
            {
                var root = new XElement(Device + type, new XAttribute(XNamespace.Xmlns + "vcs-device", Device.NamespaceName), content);
                byte[] payload = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" + root);
                var frame = new byte[4 + payload.Length];
                BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)payload.Length);
                payload.CopyTo(frame, 4);
                await m_writeLock.WaitAsync();
                try
                {
                    await m_stream.WriteAsync(frame);
                }
                finally
                {
                    m_writeLock.Release();
                }
                Out("-> " + type + Fields(root));
            }
        }

        private static string Receipt(string kind, string amount, uint number, string copy)
        {
            return "VELLEMEX STAND-IN TERMINAL\n" + kind + "\n" + amount + "\nTRX " + number.ToString("D6", CultureInfo.InvariantCulture)
                   + "\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\nAPPROVED\n" + copy;
        }

        private static string Money(uint amount, uint currency)
        {
            return (amount / 100m).ToString("0.00", CultureInfo.InvariantCulture) + (currency == 978 ? " EUR" : " (" + currency + ")");
        }

        private static uint UInt(XElement parent, string name)
        {
            string value = parent?.Element(name)?.Value;
            return value == null ? 0 : uint.Parse(value, CultureInfo.InvariantCulture);
        }

        private static string Fields(XElement element)
        {
            var parts = new List<string>();
            foreach (XElement child in element.Elements())
            {
                parts.Add(child.HasElements ? child.Name.LocalName + "{" + Fields(child).Trim() + "}" : child.Name.LocalName + "=" + child.Value.Replace("\n", "|"));
            }
            return parts.Count == 0 ? "" : " " + string.Join(" ", parts);
        }
    }
}
