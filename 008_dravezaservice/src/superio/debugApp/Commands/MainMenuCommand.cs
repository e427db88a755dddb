/*
 * Handles moving from the main menu into a device submenu. Entering a submenu replaces the
 * parser's verb set with that submenu's verbs plus menu and exit, then prints help to show the new
 * choices. The coin acceptor menu also subscribes once to the device's events, so every later
 * event is echoed to the console.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommandLine;
using draveza.service.payment.device;
using Services;
using Microsoft.Extensions.DependencyInjection;
using Program = draveza.service.payment.tools.debugApp.Program;

namespace draveza.service.superio.debugApp.commands
{
    public abstract class MainMenuCommand : IMainCommand
    {
        /// <summary>
        /// Verb sets are swapped whole, so MenuCommand and ExitCommand are passed explicitly to
        /// keep returning and exiting available in every submenu.
        /// </summary>
        public static async Task LoadMainMenuVerb(Type commandType)
        {
            Program.LoadVerbs(new[] {commandType, typeof(MenuCommand), typeof(ExitCommand)});
            await Program.ProcessOnce(new[] {"help"});
        }

        public abstract Task Run(CancellationToken token);
    }


    [Verb("coinSuperIo", false, HelpText = "Go to coin acceptor super io menu")]
    public class CoinSuperIoMenuCommand : MainMenuCommand
    {
        /// <summary>
        /// This is static because the parser builds a new instance on each visit. The flag stops
        /// handlers being added again, so each event prints once, not once per visit.
        /// </summary>
        private static bool ListenSet;
        private readonly payment.devices.coinAcceptor.superIo.CoinAccepterSuperIoDevice _device;

        public CoinSuperIoMenuCommand()
        {
            var provider = Program.Provider;
            _device = Commands.CoinSuperIoCommand.GetDevice(provider);
        }

        public override async Task Run(CancellationToken token)
        {
            if (!ListenSet)
            {
                _device.StatusChangedEvent += Device_StatusChangedEvent;
                _device.MessageReceivedEvent += Device_MessageReceivedEvent;
                _device.MoneyInsertedEvent += Device_MoneyInsertedEvent;

                _device.PaymentRefusedEvent += Device_PaymentRefusedEvent;
                _device.PrintReceiptEvent += Device_PrintReceiptEvent;

                ListenSet = true;
            }
            // This runs after subscribing, so events are echoed while the submenu commands are in
            // use.
            await LoadMainMenuVerb(typeof(Commands.ICoinSuperIoCommand));
        }

        private void Device_PrintReceiptEvent(IPaymentDevice sender, string receiptText)
        {
            Program.WriteMessageToUser("Device " + sender.GetId() + " print receipt : " + Environment.NewLine +
                                       receiptText);
        }

        private void Device_PaymentRefusedEvent(IPaymentDevice sender, int status)
        {
            Program.WriteMessageToUser($"Device {sender.GetId()} payment refused : status {status}");
        }

        private void Device_MoneyInsertedEvent(IPaymentDevice sender, decimal amount)
        {
            Program.WriteMessageToUser($"Device {sender.GetId()} money inserted : {amount}");
        }

        private void Device_MessageReceivedEvent(IPaymentDevice sender, string message)
        {
            Program.WriteMessageToUser("Device " + sender.GetId() + " message received : " + Environment.NewLine + message);
        }

        private void Device_StatusChangedEvent(IPaymentDevice sender, PaymentDeviceStatus status)
        {
            Program.WriteMessageToUser($"Device {sender.GetId()} status changed : new status {status}");
        }

    }
}
