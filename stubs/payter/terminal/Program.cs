// Simulated Payter PVP card terminal (stand-in, see PayterTerminal.cs).
// Usage: payter-terminal [port=3183] [mode=approve]; then type approve, refuse, wait or payonly (one per line) to set
// what the next card does, "clearings" to list the clearings received, "quit" to stop.
using System;

namespace Payter.Terminal
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 3183;
            using PayterTerminal terminal = new PayterTerminal(port);
            if (args.Length > 1)
                terminal.Mode = args[1];
            terminal.Log += Console.WriteLine;
            terminal.Start();
            Console.WriteLine("Payter terminal on 127.0.0.1:" + port + ", mode " + terminal.Mode);
            string line;
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                if (line == "clearings")
                {
                    lock (terminal.Clearings)
                        foreach (var c in terminal.Clearings)
                            Console.WriteLine("clearing txn " + c.Sequence + " authorised " + c.Authorised + " captured " + c.Captured + (c.Accepted ? " accepted" : " refused"));
                }
                else if (line.Length > 0)
                {
                    terminal.Mode = line;
                    Console.WriteLine("mode " + line);
                }
            }
        }
    }
}
