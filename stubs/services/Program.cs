// STAND-IN for three services of the larger draveza program that this repository does not hold,
// and for the internet connectivity check of the payment service:
//   - the receipt service (gRPC ServiceReceipt, receipt.proto of 026): printing availability,
//     printed texts and bank receipts, written to files in the folder StandIn:Folder;
//   - the Velbetro service (gRPC ServiceVelbetro, velbetro.proto): IsAlive, IsAvailable,
//     ActivateCoinAcceptor (remembers which boards are on) and the coin insertion stream;
//   - the SuperIo service (gRPC ServiceSuperIo, superio.proto): the payment calls of plug-in 002
//     for each device id (amounts of min/max and money in board units, cents, as 002 reads them)
//     and the cash counter (IncrementCashCounter, the units recorded in a file);
//   - the connectivity check: GET /connectivity on the control port answers 200, or 503 while the
//     internet is set off.
// Each gRPC service listens on the 127.0.0.1 port that the payment service's appsettings.json names
// (Grpc:Receipt/Velbetro/SuperIo:Port, same keys here). Control input, HTTP on 127.0.0.1:StandIn:ControlPort:
//   POST /control/printing?available=false|true     POST /control/internet?available=false|true
//   POST /control/coin?channel=N       a coin on channel N (delivered only while a board is on)
//   POST /control/money?id=ID&amount=A money A (board units, cents) on the SuperIo device ID (must be open)
//   POST /control/refused?id=ID&status=S  a refused payment on the SuperIo device ID (must be open)
//   POST /control/status?id=ID&value=Jammed  the SuperIo status of device ID
//   GET  /control/state                what the stand-in holds (JSON)
// Files in StandIn:Folder: print-N.txt, bank-N.txt, superio-counter.txt (one line of units per call).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Draveza.Services.Receipt;
using Draveza.Services.SuperIo;
using Draveza.Services.Velbetro;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace draveza.stubs.services
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var config = builder.Configuration;
            var state = new StandInState(config);
            builder.Services.AddSingleton(state);
            builder.Services.AddGrpc();
            builder.WebHost.ConfigureKestrel(options =>
            {
                foreach (var service in new[] { "Receipt", "Velbetro", "SuperIo" })
                {
                    options.ListenLocalhostOrLoopback(config.GetValue<int>($"Grpc:{service}:Port"), HttpProtocols.Http2);
                }
                options.ListenLocalhostOrLoopback(config.GetValue<int>("StandIn:ControlPort"), HttpProtocols.Http1);
            });

            var app = builder.Build();
            app.MapGrpcService<ReceiptStandIn>();
            app.MapGrpcService<VelbetroStandIn>();
            app.MapGrpcService<SuperIoStandIn>();

            app.MapGet("/connectivity", () => state.InternetAvailable ? Results.Ok("connected") : Results.StatusCode(503));
            app.MapPost("/control/printing", (bool available) => state.PrintingAvailable = available);
            app.MapPost("/control/internet", (bool available) => state.InternetAvailable = available);
            app.MapPost("/control/coin", (int channel) => state.InsertCoin(channel) ? Results.Ok() : Results.Conflict("no coin acceptor on"));
            app.MapPost("/control/money", (string id, decimal amount) =>
                state.Device(id).Open && state.Device(id).Money.Writer.TryWrite(amount) ? Results.Ok() : Results.Conflict("device not open"));
            app.MapPost("/control/refused", (string id, int status) =>
                state.Device(id).Open && state.Device(id).Refused.Writer.TryWrite(status) ? Results.Ok() : Results.Conflict("device not open"));
            app.MapPost("/control/status", (string id, ProtoSuperIoPaymentStatus value) => state.Device(id).Status = value);
            app.MapGet("/control/state", () => Results.Json(new
            {
                state.PrintingAvailable,
                state.InternetAvailable,
                BoardsOn = state.BoardsOn.Where(b => b.Value).Select(b => b.Key).ToList(),
                state.CounterUnits,
                Devices = state.Devices.ToDictionary(d => d.Key, d => new { d.Value.Open, d.Value.Amount, Status = d.Value.Status.ToString() }),
            }));
            app.Run();
        }

        private static void ListenLocalhostOrLoopback(this KestrelServerOptions options, int port, HttpProtocols protocols)
            => options.Listen(System.Net.IPAddress.Loopback, port, o => o.Protocols = protocols);
    }

    public class SuperIoDevice
    {
        public bool Open { get; set; }
        public decimal Amount { get; set; }
        public ProtoSuperIoPaymentStatus Status { get; set; } = ProtoSuperIoPaymentStatus.Initialized;
        public Channel<decimal> Money { get; } = Channel.CreateUnbounded<decimal>();
        public Channel<int> Refused { get; } = Channel.CreateUnbounded<int>();
    }

    public class StandInState
    {
        private int _fileNumber;
        private readonly List<Channel<int>> _coinListeners = new List<Channel<int>>();

        public StandInState(IConfiguration config)
        {
            Folder = Path.GetFullPath(config["StandIn:Folder"] ?? "stand-in-data");
            Directory.CreateDirectory(Folder);
            PrintingAvailable = config.GetValue("StandIn:PrintingAvailable", true);
            InternetAvailable = config.GetValue("StandIn:InternetAvailable", true);
            SuperIoMin = config.GetValue("StandIn:SuperIoMin", 50m);
            SuperIoMax = config.GetValue("StandIn:SuperIoMax", 5000m);
        }

        public string Folder { get; }
        public bool PrintingAvailable { get; set; }
        public bool InternetAvailable { get; set; }
        public decimal SuperIoMin { get; }
        public decimal SuperIoMax { get; }
        public ConcurrentDictionary<int, bool> BoardsOn { get; } = new ConcurrentDictionary<int, bool>();
        public ConcurrentDictionary<string, SuperIoDevice> Devices { get; } = new ConcurrentDictionary<string, SuperIoDevice>();
        public int CounterUnits { get; private set; }

        public SuperIoDevice Device(string id) => Devices.GetOrAdd(id ?? string.Empty, _ => new SuperIoDevice());

        public string WriteFile(string prefix, string text)
        {
            var file = Path.Combine(Folder, $"{prefix}-{Interlocked.Increment(ref _fileNumber)}.txt");
            File.WriteAllText(file, text);
            return file;
        }

        public void AddCounterUnits(int units)
        {
            lock (this)
            {
                CounterUnits += units;
                File.AppendAllText(Path.Combine(Folder, "superio-counter.txt"), units + Environment.NewLine);
            }
        }

        public Channel<int> ListenCoins()
        {
            var channel = Channel.CreateUnbounded<int>();
            lock (_coinListeners) _coinListeners.Add(channel);
            return channel;
        }

        public void StopListeningCoins(Channel<int> channel)
        {
            lock (_coinListeners) _coinListeners.Remove(channel);
        }

        public bool InsertCoin(int channel)
        {
            if (!BoardsOn.Values.Any(on => on)) return false;
            lock (_coinListeners)
            {
                foreach (var listener in _coinListeners) listener.Writer.TryWrite(channel);
                return _coinListeners.Count > 0;
            }
        }
    }

    public class ReceiptStandIn : ServiceReceipt.ServiceReceiptBase
    {
        private readonly StandInState _state;

        public ReceiptStandIn(StandInState state) => _state = state;

        public override Task<ReceiptBoolMessage> IsPrintingAvailable(Empty request, ServerCallContext context)
            => Task.FromResult(new ReceiptBoolMessage { Data = _state.PrintingAvailable });

        public override Task<ReceiptBoolMessage> PrintText(ReceiptTextMessage request, ServerCallContext context)
        {
            if (!_state.PrintingAvailable) return Task.FromResult(new ReceiptBoolMessage { Data = false });
            _state.WriteFile("print", request.Text);
            return Task.FromResult(new ReceiptBoolMessage { Data = true });
        }

        public override Task<ReceiptBoolMessage> AddBankReceipt(ReceiptTextMessage request, ServerCallContext context)
        {
            _state.WriteFile("bank", request.Text);
            return Task.FromResult(new ReceiptBoolMessage { Data = true });
        }
    }

    public class VelbetroStandIn : ServiceVelbetro.ServiceVelbetroBase
    {
        private readonly StandInState _state;

        public VelbetroStandIn(StandInState state) => _state = state;

        public override Task<VelbetroBoolMessage> IsAlive(Empty request, ServerCallContext context)
            => Task.FromResult(new VelbetroBoolMessage { Data = true });

        public override Task<VelbetroBoolMessage> IsAvailable(Empty request, ServerCallContext context)
            => Task.FromResult(new VelbetroBoolMessage { Data = true });

        public override Task<VelbetroBoolMessage> ActivateCoinAcceptor(ActivateCoinAcceptorMessage request, ServerCallContext context)
        {
            _state.BoardsOn[request.Board] = request.On;
            return Task.FromResult(new VelbetroBoolMessage { Data = true });
        }

        public override async Task ListenCoinInsertion(Empty request, IServerStreamWriter<CoinInsertionMessage> responseStream, ServerCallContext context)
        {
            var coins = _state.ListenCoins();
            try
            {
                await foreach (var channel in coins.Reader.ReadAllAsync(context.CancellationToken))
                {
                    await responseStream.WriteAsync(new CoinInsertionMessage { Channel = channel });
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                _state.StopListeningCoins(coins);
            }
        }
    }

    public class SuperIoStandIn : ServiceSuperIo.ServiceSuperIoBase
    {
        private readonly StandInState _state;

        public SuperIoStandIn(StandInState state) => _state = state;

        private static SuperIoBoolMessage Bool(bool data) => new SuperIoBoolMessage { Data = data };

        public override Task<SuperIoBoolMessage> IsAvailable(Empty request, ServerCallContext context) => Task.FromResult(Bool(true));

        public override Task<SuperIoBoolMessage> Open(SuperIoAmountMessage request, ServerCallContext context)
        {
            var device = _state.Device(request.Id);
            device.Open = true;
            device.Amount = request.Amount;
            device.Status = ProtoSuperIoPaymentStatus.Enabled;
            return Task.FromResult(Bool(true));
        }

        public override Task<SuperIoBoolMessage> Close(SuperIoDeviceMessage request, ServerCallContext context)
        {
            var device = _state.Device(request.Id);
            device.Open = false;
            device.Amount = 0;
            device.Status = ProtoSuperIoPaymentStatus.Disabled;
            return Task.FromResult(Bool(true));
        }

        public override Task<SuperIoBoolMessage> Suspend(SuperIoDeviceMessage request, ServerCallContext context)
        {
            var device = _state.Device(request.Id);
            var wasOpen = device.Open;
            device.Open = false;
            device.Status = ProtoSuperIoPaymentStatus.Disabled;
            return Task.FromResult(Bool(wasOpen));
        }

        public override Task<SuperIoBoolMessage> Resume(SuperIoAmountMessage request, ServerCallContext context) => Open(request, context);

        public override Task<SuperIoMinMaxMessage> GetMinMaxAmount(SuperIoDeviceMessage request, ServerCallContext context)
            => Task.FromResult(new SuperIoMinMaxMessage { Min = _state.SuperIoMin, Max = _state.SuperIoMax });

        public override Task<SuperIoStatusMessage> GetStatus(SuperIoDeviceMessage request, ServerCallContext context)
            => Task.FromResult(new SuperIoStatusMessage { Status = _state.Device(request.Id).Status });

        public override async Task<SuperIoAmountMessage> WaitMoneyInserted(Empty request, ServerCallContext context)
        {
            // The Wait calls carry no device id: the next event of any device answers.
            while (true)
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                foreach (var pair in _state.Devices)
                {
                    if (pair.Value.Money.Reader.TryRead(out var amount)) return new SuperIoAmountMessage { Id = pair.Key, Amount = amount };
                }
                await Task.Delay(50, context.CancellationToken);
            }
        }

        public override async Task<SuperIoRefusedMessage> WaitPaymentRefused(Empty request, ServerCallContext context)
        {
            while (true)
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                foreach (var pair in _state.Devices)
                {
                    if (pair.Value.Refused.Reader.TryRead(out var status)) return new SuperIoRefusedMessage { Status = status };
                }
                await Task.Delay(50, context.CancellationToken);
            }
        }

        public override Task<SuperIoBoolMessage> IncrementCashCounter(SuperIoCounterMessage request, ServerCallContext context)
        {
            _state.AddCounterUnits(request.Units);
            return Task.FromResult(Bool(true));
        }
    }
}
