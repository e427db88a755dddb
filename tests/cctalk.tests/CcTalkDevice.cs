using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace cctalk.tests
{
    /// <summary>
    /// Runs stubs/cctalk/cctalk_device.py (the bill validator or coin acceptor stand-in) on a pty
    /// pair and collects the events it prints.
    /// </summary>
    public sealed class CcTalkDevice : IDisposable
    {
        public static readonly string RepoRoot = typeof(CcTalkDevice).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "RepoRoot").Value;

        private readonly Process _process;
        private readonly List<string> _events = new List<string>();

        public string Port { get; }

        public CcTalkDevice(string folder, string kind, params string[] options)
        {
            Port = Path.Combine(folder, kind);
            var info = new ProcessStartInfo("python3") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var arg in new[] { "-u", Path.Combine(RepoRoot, "stubs", "cctalk", "cctalk_device.py"), kind, "--link", Port }.Concat(options))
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

        /// <summary>Waits (bounded) for the count-th event line starting with the prefix.</summary>
        public string WaitFor(string prefix, int timeoutMs = 30000, int count = 1)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_events)
            {
                while (true)
                {
                    var lines = _events.Where(l => l.StartsWith(prefix)).ToList();
                    if (lines.Count >= count)
                        return lines[count - 1];
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException($"stand-in never printed '{prefix}' x{count}; got: {string.Join(" | ", _events.TakeLast(20))}");
                    Monitor.Wait(_events, left);
                }
            }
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

    /// <summary>
    /// A temporary copy of root/ with DRAVEZA_ROOT pointing at it (ProjectInformations.Instance is
    /// built once per process, so every test of this process shares the copy), and helpers to
    /// write a plug-in's payment-device-*.json there.
    /// </summary>
    public static class TestRoot
    {
        public static readonly string Folder = Create();

        private static string Create()
        {
            var folder = Path.Combine(Path.GetTempPath(), "cctalk-tests-" + Guid.NewGuid().ToString("N"));
            var source = Path.Combine(CcTalkDevice.RepoRoot, "root");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(folder, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Environment.SetEnvironmentVariable("DRAVEZA_ROOT", folder);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(folder, true); } catch (IOException) { } };
            return folder;
        }

        /// <summary>Rewrites the sample payment-device-{name}.json of the copy: its port, and what edit changes.</summary>
        public static void WriteDeviceConfig(string name, string section, string port, Action<JsonObject> edit = null)
        {
            var file = Path.Combine(CcTalkDevice.RepoRoot, "root", "configuration", "services", "payment", "payment-device-" + name + ".json");
            var json = JsonNode.Parse(File.ReadAllText(file)).AsObject();
            json[section]["PortName"] = port;
            edit?.Invoke(json[section].AsObject());
            var target = Path.Combine(Folder, "configuration", "services", "payment", "payment-device-" + name + ".json");
            File.WriteAllText(target, json.ToJsonString());
        }

        /// <summary>Polls the condition until it holds or the time is up.</summary>
        public static async Task<bool> Until(Func<Task<bool>> condition, int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                if (await condition())
                    return true;
                await Task.Delay(200);
            }
            return await condition();
        }
    }
}
