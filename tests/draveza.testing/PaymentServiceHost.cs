// Test harness: runs the built payment service (006) out of process against a temporary copy of
// the sample runtime root (root/), and hands out a gRPC client.
//
//   using var host = new PaymentServiceHost();              // copies root/ to a temp folder
//   host.EditConfig("payment.json", j => j["DisablePrinter"] = true);   // optional edits
//   host.WriteConfig("payment-device-x.json", "{...}");     // optional files (config folder)
//   host.Environment["Grpc__Receipt__Port"] = "6010";        // optional env overrides
//   host.Start();                                            // waits until IsAlive answers on 127.0.0.1:6002
//   var reply = host.Client.IsAvailable(new Empty());        // Draveza.Services.ServicePayment client
//   host.Output / host.Log / host.WaitForLog("text")         // stdout+stderr / {root}/static/logs/service-payment.log
//   host.Stop(); host.Start();                               // restart on the same root
//   // Dispose stops the process and deletes the temp root.
//
// PaymentServiceHost.SetDevices(...) rewrites payment.json's Devices (all active).
// The service's connectivity check points at StandInProcess.ConnectivityUrl (env ConnectivityCheck__Url).
//
//   using var standIn = new StandInProcess();   // stubs/services: receipt, Velbetro, SuperIo, connectivity
//   standIn.Start();                             // waits until its control port answers
//   standIn.Control("printing?available=false"); // POST /control/..., see stubs/services/Program.cs
//   standIn.State() / standIn.Folder             // GET /control/state (JSON) / printed files, counter units
// The service dll is found from the build (assembly metadata written by draveza.testing.csproj), or from
// the env DRAVEZA_SERVICE_DLL. Tests must run in their own network namespace (fixed ports), see the brief.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Draveza.Services;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Grpc.Net.Client;

namespace draveza.testing
{
    public sealed class PaymentServiceHost : IDisposable
    {
        public const string GrpcAddress = "http://127.0.0.1:6002";
        public const string HttpAddress = "http://127.0.0.1:5000";

        private readonly ServiceProcess _process;
        private GrpcChannel _channel;

        public PaymentServiceHost()
        {
            Root = Path.Combine(Path.GetTempPath(), "draveza-root-" + Guid.NewGuid().ToString("N"));
            CopyFolder(Metadata("SampleRoot", null), Root);
            _process = new ServiceProcess(Metadata("HostDll", "DRAVEZA_SERVICE_DLL"));
            Environment["DRAVEZA_ROOT"] = Root;
            Environment["ConnectivityCheck__Url"] = StandInProcess.ConnectivityUrl;
        }

        /// <summary>The temporary runtime root (DRAVEZA_ROOT of the service).</summary>
        public string Root { get; }

        /// <summary>{Root}/configuration/services/payment.</summary>
        public string ConfigFolder => Path.Combine(Root, "configuration", "services", "payment");

        /// <summary>Environment of the service process, applied at Start.</summary>
        public Dictionary<string, string> Environment => _process.Environment;

        public ServicePayment.ServicePaymentClient Client { get; private set; }

        /// <summary>stdout and stderr of the service so far (all starts).</summary>
        public string Output => _process.Output;

        /// <summary>The service's log file ({Root}/static/logs/service-payment.log), empty if none.</summary>
        public string Log
        {
            get
            {
                var file = Path.Combine(Root, "static", "logs", "service-payment.log");
                if (!File.Exists(file)) return string.Empty;
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        public void WriteConfig(string fileName, string content) => File.WriteAllText(Path.Combine(ConfigFolder, fileName), content);

        public void EditConfig(string fileName, Action<JsonNode> edit)
        {
            var node = JsonNode.Parse(File.ReadAllText(Path.Combine(ConfigFolder, fileName)));
            edit(node);
            WriteConfig(fileName, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>Sets payment.json's Devices to these (type name, device id) pairs, all active.</summary>
        public void SetDevices(params (string Type, string DeviceId)[] devices)
        {
            EditConfig("payment.json", j => j["Devices"] = new JsonArray(devices
                .Select(d => (JsonNode)new JsonObject { ["Type"] = d.Type, ["Active"] = true, ["Disabled"] = false, ["DeviceId"] = d.DeviceId })
                .ToArray()));
        }

        /// <summary>Starts the service and waits (bounded) until IsAlive answers over gRPC.</summary>
        public void Start(int timeoutSeconds = 60)
        {
            _process.Start();
            _channel = GrpcChannel.ForAddress(GrpcAddress);
            Client = new ServicePayment.ServicePaymentClient(_channel);
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (true)
            {
                if (_process.HasExited)
                    throw new InvalidOperationException("The payment service ended at start:\n" + Output);
                try
                {
                    if (Client.IsAlive(new Empty(), deadline: DateTime.UtcNow.AddSeconds(2)).Data) return;
                }
                catch (RpcException) when (DateTime.UtcNow < deadline)
                {
                }
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException("The payment service did not answer IsAlive:\n" + Output);
                Thread.Sleep(200);
            }
        }

        /// <summary>Waits (bounded) until the log file holds text; true if it did.</summary>
        public bool WaitForLog(string text, int timeoutMs = 10000) => Wait(() => Log.Contains(text), timeoutMs);

        public void Stop()
        {
            _channel?.Dispose();
            _channel = null;
            _process.Stop();
        }

        public void Dispose()
        {
            Stop();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        /// <summary>Polls condition every 100 ms until it is true or timeoutMs passed.</summary>
        public static bool Wait(Func<bool> condition, int timeoutMs = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow >= deadline) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        internal static string Metadata(string key, string environmentOverride)
        {
            var value = environmentOverride is null ? null : System.Environment.GetEnvironmentVariable(environmentOverride);
            if (string.IsNullOrEmpty(value))
                value = typeof(PaymentServiceHost).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;
            if (string.IsNullOrEmpty(value) || !Path.Exists(value))
                throw new InvalidOperationException($"{key} not found ('{value}'); build tests/draveza.testing first.");
            return value;
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)));
        }
    }

    /// <summary>
    /// The stand-in stubs/services, started out of process with its files in a temporary folder.
    /// </summary>
    public sealed class StandInProcess : IDisposable
    {
        public const string ControlAddress = "http://127.0.0.1:6019";
        public const string ConnectivityUrl = ControlAddress + "/connectivity";

        private readonly ServiceProcess _process;
        private readonly HttpClient _http = new HttpClient { BaseAddress = new Uri(ControlAddress), Timeout = TimeSpan.FromSeconds(10) };

        public StandInProcess()
        {
            Folder = Path.Combine(Path.GetTempPath(), "draveza-standin-" + Guid.NewGuid().ToString("N"));
            _process = new ServiceProcess(PaymentServiceHost.Metadata("StubServicesDll", "DRAVEZA_STUB_SERVICES_DLL"));
            Environment["StandIn__Folder"] = Folder;
        }

        /// <summary>Where printed texts, bank receipts and counter units are written.</summary>
        public string Folder { get; }

        public Dictionary<string, string> Environment => _process.Environment;

        public string Output => _process.Output;

        public void Start(int timeoutSeconds = 30)
        {
            _process.Start();
            var ok = PaymentServiceHost.Wait(() =>
            {
                if (_process.HasExited) throw new InvalidOperationException("The stand-in ended at start:\n" + Output);
                try { return _http.GetAsync("/control/state").Result.IsSuccessStatusCode; }
                catch (AggregateException) { return false; }
            }, timeoutSeconds * 1000);
            if (!ok) throw new TimeoutException("The stand-in did not answer:\n" + Output);
        }

        /// <summary>POST /control/{command}; true when the stand-in accepted it.</summary>
        public bool Control(string command) => _http.PostAsync("/control/" + command, null).Result.IsSuccessStatusCode;

        public string State() => _http.GetStringAsync("/control/state").Result;

        public void Dispose()
        {
            _process.Stop();
            _http.Dispose();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// One `dotnet some.dll` process, started with its own folder as working directory, with its
    /// output captured.
    /// </summary>
    public sealed class ServiceProcess
    {
        private readonly string _dll;
        private readonly StringBuilder _output = new StringBuilder();
        private Process _process;

        public ServiceProcess(string dll)
        {
            _dll = dll;
        }

        public Dictionary<string, string> Environment { get; } = new Dictionary<string, string>();

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        public bool HasExited => _process?.HasExited ?? true;

        public void Start()
        {
            var info = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = Path.GetDirectoryName(_dll),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
            };
            info.ArgumentList.Add(_dll);
            foreach (var pair in Environment) info.Environment[pair.Key] = pair.Value;
            _process = new Process { StartInfo = info };
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>Writes one line to the process's standard input.</summary>
        public void WriteLine(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        public void Stop()
        {
            if (_process is null) return;
            try
            {
                if (!_process.HasExited)
                {
                    _process.Kill(entireProcessTree: true);
                    _process.WaitForExit(10000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            _process.Dispose();
            _process = null;
        }
    }
}
