/*
 * Runs a script under python3 as a child process, sends it command lines on standard input and
 * gathers every line it prints into one list guarded by a monitor. The output callback appends
 * lines and wakes waiters, while WaitFor and Saw read the same list under the same lock. This lets
 * a test block until a line with a given prefix has appeared a given number of times. The
 * constructor does not return until the script prints its ready line, and Dispose asks the script
 * to quit before killing it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace draveza.testing
{
    /// <summary>
    /// A python3 stand-in script of stubs/ run as a process: lines are sent to its input, and the
    /// lines it prints are collected and waited for. It is ready once it printed "EVENT READY".
    /// </summary>
    public class ScriptStandIn : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Every printed line in arrival order, and also the lock and monitor object shared by the
        /// output callback and the waiters. Lines are never removed, so earlier matches keep
        /// counting.
        /// </summary>
        private readonly List<string> _events = new List<string>();
        private readonly int _defaultTimeoutMs;

        public ScriptStandIn(string script, IEnumerable<string> arguments, int defaultTimeoutMs)
        {
            _defaultTimeoutMs = defaultTimeoutMs;
            var info = new ProcessStartInfo("python3") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            // -u makes python3 unbuffered, so each printed line reaches the reader at once instead
            // of when a buffer fills.
            foreach (var arg in new[] { "-u", script }.Concat(arguments))
                info.ArgumentList.Add(arg);
            _process = Process.Start(info);
            // Null Data marks the end of output and is skipped; PulseAll wakes every waiting
            // WaitFor so it rescans the list.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_events) { _events.Add(e.Data); Monitor.PulseAll(_events); } };
            _process.BeginOutputReadLine();
            WaitFor("EVENT READY");
        }

        public void Send(string command)
        {
            _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
        }

        /// <summary>Waits (bounded; 0 is the default bound) for the count-th line starting with the prefix.</summary>
        public string WaitFor(string prefix, int timeoutMs = 0, int count = 1)
        {
            // The deadline is fixed once, so being woken by unrelated lines does not extend it;
            // for example, timeoutMs 0 with a default of 20000 gives 20 s.
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs > 0 ? timeoutMs : _defaultTimeoutMs);
            lock (_events)
            {
                while (true)
                {
                    // The whole list is rescanned each time, so count 2 returns the second
                    // matching line even if both arrived before this call.
                    var lines = _events.Where(l => l.StartsWith(prefix)).ToList();
                    if (lines.Count >= count)
                        return lines[count - 1];
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException($"stand-in never printed '{prefix}' x{count}; got: {string.Join(" | ", _events.TakeLast(20))}");
                    // Wait releases the lock so the callback can add lines, and it returns on a
                    // pulse or when the remaining time ends; the loop then checks again.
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
                // If Send or the wait throws, the catch kills the process only if it is still
                // running.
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
