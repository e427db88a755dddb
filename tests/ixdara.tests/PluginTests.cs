/*
 * Starts the payment service with a single credit-card device on the Ixdara plug-in and no
 * signature fields. It then checks that the plug-in still loads and logs that no merchant account
 * is available. It also checks that the service neither lists the card type nor opens a card
 * session.
 */
using System;
using System.IO;
using System.Linq;
using draveza.testing;
using Draveza.Services;
using Google.Protobuf.WellKnownTypes;
using Xunit;

namespace ixdara.tests
{
    public class PluginTests
    {
        [Fact]
        public void WithoutAValidSignatureThePluginLoadsButStaysUnavailableAndSaysWhy()
        {
            using var host = new PaymentServiceHost();
            host.SetDevices(("CreditCard", "Ixdara"));
            host.Start();

            // The device log is named by today's local date in yyyyMMdd form.
            var log = Path.Combine(host.Root, "static", "logs", $"payment-device-ixdara_{DateTime.Now:yyyyMMdd}.log");
            // Polls for up to 20 s and shows the host output if the check fails.
            Assert.True(PaymentServiceHost.Wait(() => File.Exists(log) && File.ReadAllText(log).Contains("no merchant account available"), 20000), host.Output);
            // The service's output is read on its own time, the library's stderr apart from its stdout.
            Assert.True(PaymentServiceHost.Wait(() => host.Output.Contains("CheckSignature() ERROR missing either NumIlot, InstallationDate, Signature")
                && host.Output.Contains("instance 1 opened")), host.Output);

            Assert.DoesNotContain(ProtoEPaymentType.CreditCard, host.Client.GetAvailablePaymentDevices(new Empty()).PaymentTypes);
            Assert.False(host.Client.OpenSession(new PaymentOpenResumeMessage { Amount = 5m, PaymentTypes = { ProtoEPaymentType.CreditCard } }).Data);
        }
    }
}
