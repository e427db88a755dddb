using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using draveza.testing;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace cctalk.tests
{
    /// <summary>
    /// Runs stubs/cctalk/cctalk_device.py (the bill validator or coin acceptor stand-in) on a pty
    /// pair and collects the events it prints.
    /// </summary>
    public sealed class CcTalkDevice : ScriptStandIn
    {
        public static readonly string RepoRoot = typeof(CcTalkDevice).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "RepoRoot").Value;

        public string Port { get; }

        public CcTalkDevice(string folder, string kind, params string[] options)
            : base(Path.Combine(RepoRoot, "stubs", "cctalk", "cctalk_device.py"), new[] { kind, "--link", Path.Combine(folder, kind) }.Concat(options), 30000)
        {
            Port = Path.Combine(folder, kind);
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
