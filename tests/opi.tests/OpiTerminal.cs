using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace opi.tests
{
    /// <summary>Starts stubs/opi (the OPI terminal stand-in) on 127.0.0.1 and reads what it reports.</summary>
    internal sealed class OpiTerminal : IDisposable
    {
        private readonly Process m_Process;
        private readonly BlockingCollection<string> m_Lines = new BlockingCollection<string>();
        private readonly ConcurrentQueue<string> m_All = new ConcurrentQueue<string>();

        public OpiTerminal(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "opi-terminal.dll"));
            foreach (var a in args) info.ArgumentList.Add(a);
            m_Process = Process.Start(info);
            // A null Data marks the end of the output stream and is skipped.
            m_Process.OutputDataReceived += (s, e) => { if (e.Data != null) { m_All.Enqueue(e.Data); m_Lines.Add(e.Data); } };
            m_Process.BeginOutputReadLine();
            WaitFor("LISTENING", 20);
        }

        public void Send(string command)
        {
            m_Process.StandardInput.WriteLine(command);
            WaitFor("OK " + command, 10);
        }

        /// <summary>Waits for a reported line starting with prefix and returns it.</summary>
        public string WaitFor(string prefix, int seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                // A line that is taken here but does not match is gone from m_Lines, so later
                // WaitFor calls cannot find it, though m_All keeps it; the 200 ms take lets the
                // deadline be checked again.
                if (m_Lines.TryTake(out var line, 200) && line.StartsWith(prefix))
                    return line;
            }
            throw new TimeoutException("stand-in did not report '" + prefix + "'; saw:\n" + string.Join("\n", m_All));
        }

        public string[] Seen => m_All.ToArray();

        public void Dispose()
        {
            // Kill(true) ends the whole process tree; any exception from killing or waiting is
            // ignored, so the Process object is still disposed.
            try { m_Process.Kill(true); m_Process.WaitForExit(5000); } catch { }
            m_Process.Dispose();
        }
    }
}
