using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace nayax.tests
{
    /// <summary>
    /// Runs stubs/marshall/marshall_terminal.py (the card terminal stand-in) on a pty pair and
    /// collects the events it prints.
    /// </summary>
    public sealed class MarshallTerminal : IDisposable
    {
        public static readonly string RepoRoot = typeof(MarshallTerminal).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "RepoRoot").Value;

        private readonly Process _process;
        private readonly List<string> _events = new List<string>();

        public string Port { get; }

        public MarshallTerminal(string folder, string mode = "approve")
        {
            Port = Path.Combine(folder, "marshall");
            var info = new ProcessStartInfo("python3")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            foreach (var arg in new[] { "-u", Path.Combine(RepoRoot, "stubs", "marshall", "marshall_terminal.py"), "--link", Port, "--mode", mode })
                info.ArgumentList.Add(arg);
            _process = Process.Start(info);
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_events) { _events.Add(e.Data); Monitor.PulseAll(_events); } };
            _process.BeginOutputReadLine();
            WaitFor("EVENT READY");
        }

        public void Send(string command)
        {
            _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
        }

        /// <summary>Waits (bounded) for the first event line starting with the prefix.</summary>
        public string WaitFor(string prefix, int timeoutMs = 20000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_events)
            {
                while (true)
                {
                    var line = _events.FirstOrDefault(l => l.StartsWith(prefix));
                    if (line != null)
                        return line;
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException($"stand-in never printed '{prefix}'; got: {string.Join(" | ", _events)}");
                    Monitor.Wait(_events, left);
                }
            }
        }

        public bool Saw(string prefix)
        {
            lock (_events)
                return _events.Any(l => l.StartsWith(prefix));
        }

        public void Dispose()
        {
            try
            {
                Send("quit");
                if (!_process.WaitForExit(3000))
                    _process.Kill(true);
            }
            catch (Exception)
            {
                if (!_process.HasExited)
                    _process.Kill(true);
            }
            _process.Dispose();
        }
    }
}
