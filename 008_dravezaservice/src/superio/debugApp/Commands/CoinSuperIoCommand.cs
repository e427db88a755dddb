/*
 * Supplies the coin acceptor menu's verbs, each a thin console wrapper around one call on the coin
 * acceptor device. The shared base finds that device through the payment service. Each verb
 * resolves it in its constructor from Program.Provider, which happens when the parser creates the
 * verb. Run then forwards to the device and prints the result. Verbs that take an amount bind it
 * from a required option, so their device call is never made without one.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using CommandLine;
using draveza.service.payment.device;
using draveza.service.payment.devices.coinAcceptor.superIo;
using draveza.service.superio.debugApp.commands;
using Services;
using Microsoft.Extensions.DependencyInjection;
using Program = draveza.service.payment.tools.debugApp.Program;

namespace draveza.service.superio.debugApp.Commands
{
    /// <summary>
    /// Implementing ICoinSuperIoCommand is what lets the coin menu's LoadVerbs filter pick these
    /// verbs up.
    /// </summary>
    public abstract class CoinSuperIoCommand : ICoinSuperIoCommand
    {
        /// <summary>
        /// Resolves the payment service and returns its first plugin of this device type.
        /// GetRequiredService throws if the service is not registered, and First throws
        /// InvalidOperationException if no such plugin exists. Either failure aborts the verb's
        /// construction and surfaces as an exception from ProcessOnce.
        /// </summary>
        public static CoinAccepterSuperIoDevice GetDevice(IServiceProvider provider)
        {
            var service = provider.GetRequiredService<IPaymentService>();
            var device = (CoinAccepterSuperIoDevice)service.PaymentDevicePlugins.First(p => p is CoinAccepterSuperIoDevice);
            return device;
        }
        public abstract Task Run(System.Threading.CancellationToken token = default);
    }

    [Verb("available", false, HelpText = "Is payment available")]
    public class CoinSuperIoAvailableCommands : CoinSuperIoCommand
    {
        private readonly CoinAccepterSuperIoDevice _coinSuperIoDevice;
        /// <summary>
        /// This runs during parsing, so Provider must already be built.
        /// </summary>
        public CoinSuperIoAvailableCommands()
        {
            var provider = Program.Provider;
            _coinSuperIoDevice = GetDevice(provider);
        }

        public override async Task Run(System.Threading.CancellationToken token)
        {
            var result = await _coinSuperIoDevice.IsAvailable();
            Program.WriteMessageToUser($"Result : {result}");
        }
    }

    [Verb("minMax", false, HelpText = "Get min max amount")]
    public class CoinSuperIoMinMaxCommands : CoinSuperIoCommand
    {
        private readonly CoinAccepterSuperIoDevice _coinSuperIoDevice;
        public CoinSuperIoMinMaxCommands()
        {
            var provider = Program.Provider;
            _coinSuperIoDevice = GetDevice(provider);
        }

        public override Task Run(System.Threading.CancellationToken token)
        {
            // Both limits come back through out parameters, so Run finishes synchronously and
            // returns a completed task.
            _coinSuperIoDevice.GetMinMaxAmount(out var min, out var max);
            Program.WriteMessageToUser($"Min {min} Max {max}");
            return Task.CompletedTask;
        }
    }

    [Verb("status", false, HelpText = "Get status")]
    public class CoinSuperIoGetStatusCommands : CoinSuperIoCommand
    {
        private readonly CoinAccepterSuperIoDevice _coinSuperIoDevice;
        public CoinSuperIoGetStatusCommands()
        {
            var provider = Program.Provider;
            _coinSuperIoDevice = GetDevice(provider);
        }

        public override Task Run(System.Threading.CancellationToken token)
        {
            // GetStatus is synchronous like GetMinMaxAmount, so nothing is awaited.
            var status = _coinSuperIoDevice.GetStatus();
            Program.WriteMessageToUser($"Status {status}");
            return Task.CompletedTask;
        }
    }

    [Verb("open", false, HelpText = "Open Payment session")]
    public class CoinSuperIoOpenCommands: CoinSuperIoCommand
    {
        private readonly CoinAccepterSuperIoDevice _coinSuperIoDevice;
        /// <summary>
        /// Because this is required, 'open' without -a fails to parse and OpenAsync is never
        /// called; 'open -a 2.50' binds 2.50.
        /// </summary>
        [Option('a', "amount", HelpText = "Amount for the payment session", Required = true)]
        public decimal Amount { get; set; }
        public CoinSuperIoOpenCommands()
        {
            var provider = Program.Provider;
            _coinSuperIoDevice = GetDevice(provider);
        }

        public override async Task Run(System.Threading.CancellationToken token)
        {
            var status = await _coinSuperIoDevice.OpenAsync(Amount);
            Program.WriteMessageToUser($"Result {status}");
        }
    }

    [Verb("close", false, HelpText = "Close Payment session")]
    public class CoinSuperIoCloseCommands : CoinSuperIoCommand
    {
        private readonly CoinAccepterSuperIoDevice _coinSuperIoDevice;
        public CoinSuperIoCloseCommands()
        {
            var provider = Program.Provider;
            _coinSuperIoDevice = GetDevice(provider);
        }

        public override async Task Run(System.Threading.CancellationToken token)
        {
            var result = await _coinSuperIoDevice.CloseAsync();
            Program.WriteMessageToUser($"Result {result}");
        }
    }

    [Verb("resume", false, HelpText = "Resume Payment session")]
    public class CoinSuperIoResumeCommands : CoinSuperIoCommand
    {
        private readonly CoinAccepterSuperIoDevice _coinSuperIoDevice;
        /// <summary>
        /// This is the same required option as open; its value is passed to ResumeAsync.
        /// </summary>
        [Option('a', "amount", HelpText = "Amount for the payment session", Required = true)]
        public decimal Amount { get; set; }

        public CoinSuperIoResumeCommands()
        {
            var provider = Program.Provider;
            _coinSuperIoDevice = GetDevice(provider);
        }

        public override async Task Run(System.Threading.CancellationToken token)
        {
            var status = await _coinSuperIoDevice.ResumeAsync(Amount);
            Program.WriteMessageToUser($"Status {status}");
        }
    }

    [Verb("suspend", false, HelpText = "Suspend Payment session")]
    public class CoinSuperIoSuspendCommands : CoinSuperIoCommand
    {
        private readonly CoinAccepterSuperIoDevice _coinSuperIoDevice;
        public CoinSuperIoSuspendCommands()
        {
            var provider = Program.Provider;
            _coinSuperIoDevice = GetDevice(provider);
        }

        public override async Task Run(System.Threading.CancellationToken token)
        {
            var result = await _coinSuperIoDevice.SuspendAsync();
            Program.WriteMessageToUser($"Result {result}");
        }
    }
}
