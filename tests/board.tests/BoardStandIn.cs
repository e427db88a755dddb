using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Board.Tests
{
    /// <summary>
    /// Starts stubs/board (which makes its socat pty pair) in a temp folder, feeds its control input and reads its
    /// output lines. Every wait is bounded.
    /// </summary>
    sealed class BoardStandIn : IDisposable
    {
        readonly Process _process;
        readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        readonly string _dir;

        public string Port { get; }

        public BoardStandIn(string options = "")
        {
            _dir = Path.Combine(Path.GetTempPath(), "board-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(_dir);
            Port = Path.Combine(_dir, "ttyVelbetro");
            var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "board-standin.dll")}\" --link {Port} {options}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            psi.Environment.Remove("LD_PRELOAD");
            _process = Process.Start(psi);
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            Expect(l => l.StartsWith("READY"), 15000);
        }

        public void Send(string control)
        {
            _process.StandardInput.WriteLine(control);
            _process.StandardInput.Flush();
        }

        /// <summary>Waits for an output line that matches; the lines before it are passed over.</summary>
        public string Expect(Func<string, bool> match, int ms = 5000)
        {
            return Next(match, ms) ?? throw new TimeoutException("the board stand-in printed no matching line");
        }

        /// <summary>The next matching output line within ms, or null.</summary>
        public string Next(Func<string, bool> match, int ms)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            for (var left = end - DateTime.Now; left > TimeSpan.Zero; left = end - DateTime.Now)
            {
                if (_lines.TryTake(out var line, left) && match(line)) return line;
            }
            return null;
        }

        public void Dispose()
        {
            try { Send("quit"); } catch (IOException) { }
            if (!_process.WaitForExit(5000)) _process.Kill(true);
            Directory.Delete(_dir, true);
        }
    }
}
