// Stands in for the VelbeTro laundry board: the serial device that 009 (Draveza.Board, DravezaBoardProtocol) and
// 014 (VelbeTro, VelbeTroBoard) talk to. It speaks the frame layout written down in 009_DravezaBoard/src/Frame.cs
// (its own encoder/decoder here, not the project's classes) on one end of a pseudo-terminal pair made by socat;
// the program under test opens the other end as its serial port.
//
//   dotnet board-standin.dll --link /tmp/board/ttyVelbetro [--boards A] [--version 1] [--cycle 30]
//
// --link is the port the PC side opens (socat makes it, and <link>.board for this program); --boards the board
// letters it answers for (frames to other letters get no answer, as on a bus); --version the firmware version
// that BI reports; --cycle how long, in seconds, a machine started by PR runs (RI reads '1' meanwhile).
//
// Board side: every command addressed to it is acked at once (negative ack 'C' on a bad checksum, 'P' on an
// unknown command or bad data); BI, PR, AR and RI then get their answer frame. SN/EN switch the coin acceptor
// ('C') or bill validator ('B'); RE resets the board (acceptors off, machines and relays stopped); PR starts the
// machine on a relay (answer: relay + '1', or '0' if it is still running); AR switches a relay on for a period
// or off (answer: relay + state); RI reads lines (one '1'/'0' per requested id).
//
// Control input (stdin, one command a line): coin <channel> [board] | bill <pulses> [board] |
// input <id> <0|1> [board] | repeat (resends the last notification with its Id) | bad (a CI notification with a
// wrong checksum) | quit. Coins and bills are refused while their acceptor is disabled.
// Output (stdout): READY, RX/TX frames, ACK/NAK received from the PC, and what the simulated machines do.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace BoardStandIn
{
    static class Program
    {
        const byte SOF = 2;
        const string B64 = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

        class Board
        {
            public bool Coin, Bill;
            public Dictionary<int, DateTime> OnUntil = new Dictionary<int, DateTime>();
            public bool IsOn(int line) => OnUntil.TryGetValue(line, out var t) && t > DateTime.Now;
        }

        static Stream _in, _out;
        static readonly object _lock = new object();
        static readonly Dictionary<byte, Board> _boards = new Dictionary<byte, Board>();
        static int _version = 1, _cycle = 30, _nextId = new Random().Next(1, 4096);
        static byte[] _lastNotification;

        static int Main(string[] args)
        {
            string link = null, letters = "A";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--link": link = args[i + 1]; break;
                    case "--boards": letters = args[i + 1]; break;
                    case "--version": _version = int.Parse(args[i + 1]); break;
                    case "--cycle": _cycle = int.Parse(args[i + 1]); break;
                }
            }
            if (link == null) { Console.Error.WriteLine("usage: board-standin --link <pty path> [--boards A] [--version 1] [--cycle 30]"); return 2; }
            foreach (var c in letters) _boards[(byte)c] = new Board();

            foreach (var p in new[] { link, link + ".board" }) if (File.Exists(p) || new FileInfo(p).LinkTarget != null) File.Delete(p);
            var socat = Process.Start("socat", $"pty,raw,echo=0,link={link} pty,raw,echo=0,link={link}.board");
            try
            {
                for (int i = 0; i < 50 && !(File.Exists(link) && File.Exists(link + ".board")); i++) Thread.Sleep(100);
                _in = new FileStream(link + ".board", FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                _out = new FileStream(link + ".board", FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
                new Thread(ReadLoop) { IsBackground = true }.Start();
                Console.WriteLine($"READY {link}");

                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit") Control(line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
            finally
            {
                if (!socat.HasExited) socat.Kill();
            }
            return 0;
        }

        static void Control(string[] w)
        {
            if (w.Length == 0) return;
            byte letter = (byte)_boards.Keys.First();
            lock (_lock)
            {
                switch (w[0])
                {
                    case "coin":
                        if (w.Length > 2) letter = (byte)w[2][0];
                        if (_boards[letter].Coin) Notify(letter, "CI", ((char)('0' + int.Parse(w[1]))).ToString());
                        else Console.WriteLine("REFUSED coin: coin acceptor disabled");
                        break;
                    case "bill":
                        if (w.Length > 2) letter = (byte)w[2][0];
                        if (_boards[letter].Bill) Notify(letter, "BI", int.Parse(w[1]).ToString("D4"));
                        else Console.WriteLine("REFUSED bill: bill validator disabled");
                        break;
                    case "input":
                        if (w.Length > 3) letter = (byte)w[3][0];
                        _boards[letter].OnUntil[int.Parse(w[1])] = w[2] == "1" ? DateTime.MaxValue : DateTime.MinValue;
                        Notify(letter, "IC", int.Parse(w[1]).ToString("D4") + (w[2] == "1" ? "1" : "0"));
                        break;
                    case "repeat":
                        if (_lastNotification != null) Write(_lastNotification);
                        break;
                    case "bad":
                        var frame = Build('N', letter, (byte)'E', NextId(), Body("CI", "1"));
                        frame[frame.Length - 1] = (byte)(frame[frame.Length - 1] == 'A' ? 'B' : 'A');
                        Write(frame);
                        break;
                    default:
                        Console.WriteLine($"UNKNOWN control '{string.Join(' ', w)}'");
                        break;
                }
            }
        }

        static void Notify(byte letter, string id, string data)
        {
            _lastNotification = Build('N', letter, (byte)'E', NextId(), Body(id, data));
            Write(_lastNotification);
        }

        static int NextId() => _nextId = _nextId % 4095 + 1;

        static void ReadLoop()
        {
            var buf = new List<byte>();
            var chunk = new byte[4096];
            int n;
            while ((n = _in.Read(chunk, 0, chunk.Length)) > 0)
            {
                buf.AddRange(chunk.Take(n));
                while (true)
                {
                    int sof = buf.IndexOf(SOF);
                    if (sof < 0) { buf.Clear(); break; }
                    buf.RemoveRange(0, sof);
                    if (buf.Count < 2) break;
                    int total = buf[1] == 'A' ? 10 : buf[1] == 'C' || buf[1] == 'R' || buf[1] == 'N' ? 12 : -1;
                    if (buf[1] != 'A' && total > 0 && buf.Count >= 10) total += Math.Max(0, Dec(buf[8], buf[9]));
                    int next = buf.IndexOf(SOF, 1);
                    if (total < 0 || (next > 0 && next < total))
                    {
                        Console.WriteLine($"DROPPED {Show(buf.Take(next > 0 ? next : buf.Count))}");
                        buf.RemoveRange(0, next > 0 ? next : buf.Count);
                        continue;
                    }
                    if (buf.Count < total || (buf[1] != 'A' && buf.Count < 10)) break;
                    var frame = buf.Take(total).ToArray();
                    buf.RemoveRange(0, total);
                    lock (_lock) Handle(frame);
                }
            }
        }

        static void Handle(byte[] f)
        {
            byte src = f[2], dst = f[3];
            int id = Dec(f[4], f[5]);
            Console.WriteLine($"RX {Show(f)}");
            if (!_boards.TryGetValue(dst, out var board)) return;

            if (Dec(f[f.Length - 2], f[f.Length - 1]) != f.Take(f.Length - 2).Sum(b => b) % 4096)
            {
                if (f[1] == 'A') Console.WriteLine($"BAD ACK #{id}");
                else Write(Build('A', dst, src, id, "0C"));
                return;
            }
            if (f[1] == 'A')
            {
                Console.WriteLine(f[6] == '1' ? $"ACK #{id}" : $"NAK #{id} {(char)f[7]}");
                return;
            }
            if (f[1] != 'C')
            {
                Write(Build('A', dst, src, id, "0T"));
                return;
            }

            string cmd = Encoding.ASCII.GetString(f, 6, 2);
            string data = Encoding.ASCII.GetString(f, 10, f.Length - 12);
            string answer = Execute(dst, board, cmd, data);
            Write(Build('A', dst, src, id, answer == null ? "0P" : "1N"));
            if (answer != null && answer != "") Write(Build('R', dst, src, id, Body(cmd, answer)));
        }

        /// <summary>Carries out a command: null = refused, "" = ack only, else the answer data.</summary>
        static string Execute(byte letter, Board board, string cmd, string data)
        {
            switch (cmd)
            {
                case "SN":
                case "EN":
                    if (data == "C") board.Coin = cmd == "SN";
                    else if (data == "B") board.Bill = cmd == "SN";
                    else return null;
                    Console.WriteLine($"{(data == "C" ? "COIN ACCEPTOR" : "BILL VALIDATOR")} {(cmd == "SN" ? "ENABLED" : "DISABLED")}");
                    return "";
                case "RE":
                    board.Coin = board.Bill = false;
                    board.OnUntil.Clear();
                    Console.WriteLine("RESET");
                    return "";
                case "BI":
                    int number = letter < 'E' ? letter - 'A' + 1 : letter - 'A';
                    return Enc(number) + Enc(_version);
                case "PR":
                    {
                        if (data.Length != 6 || !int.TryParse(data.Substring(0, 2), out int relay) || !int.TryParse(data.Substring(2, 2), out int pulses) || Dec((byte)data[4], (byte)data[5]) < 0) return null;
                        int period = Dec((byte)data[4], (byte)data[5]);
                        if (board.IsOn(relay)) { Console.WriteLine($"MACHINE {relay} BUSY"); return data.Substring(0, 2) + "0"; }
                        board.OnUntil[relay] = DateTime.Now.AddMilliseconds(Math.Max(_cycle * 1000, pulses * period * 20));
                        Console.WriteLine($"MACHINE {relay} STARTED {pulses} pulses of {period * 10} ms");
                        return data.Substring(0, 2) + "1";
                    }
                case "AR":
                    {
                        if (data.Length != 5 || !int.TryParse(data.Substring(0, 2), out int relay) || (data[2] != '0' && data[2] != '1') || Dec((byte)data[3], (byte)data[4]) < 0) return null;
                        int period = Dec((byte)data[3], (byte)data[4]);
                        board.OnUntil[relay] = data[2] == '1' ? DateTime.Now.AddMilliseconds(period * 10) : DateTime.MinValue;
                        Console.WriteLine($"RELAY {relay} {(data[2] == '1' ? $"ON for {period * 10} ms" : "OFF")}");
                        return data.Substring(0, 3);
                    }
                case "RI":
                    {
                        if (data.Length == 0 || data.Length % 2 != 0) return null;
                        var states = new StringBuilder();
                        for (int i = 0; i < data.Length; i += 2)
                        {
                            if (!int.TryParse(data.Substring(i, 2), out int line)) return null;
                            states.Append(board.IsOn(line) ? '1' : '0');
                        }
                        return states.ToString();
                    }
            }
            return null;
        }

        static string Body(string cmd, string data) => cmd + Enc(data.Length) + data;

        static byte[] Build(char type, byte src, byte dst, int id, string body)
        {
            var f = new List<byte> { SOF, (byte)type, src, dst };
            f.AddRange(Encoding.ASCII.GetBytes(Enc(id) + body));
            f.AddRange(Encoding.ASCII.GetBytes(Enc(f.Sum(b => b) % 4096)));
            return f.ToArray();
        }

        static void Write(byte[] frame)
        {
            Console.WriteLine($"TX {Show(frame)}");
            _out.Write(frame, 0, frame.Length);
            _out.Flush();
        }

        static string Enc(int v) => $"{B64[(v >> 6) & 63]}{B64[v & 63]}";

        static int Dec(byte hi, byte lo)
        {
            int a = B64.IndexOf((char)hi), b = B64.IndexOf((char)lo);
            return a < 0 || b < 0 ? -1 : a * 64 + b;
        }

        static string Show(IEnumerable<byte> f) => new string(f.Select(b => b < 32 ? '.' : (char)b).ToArray());
    }
}
