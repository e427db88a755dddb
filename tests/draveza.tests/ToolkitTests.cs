/*
 * Tests toolkit helpers against a fresh temporary root: the folder layout under a project root,
 * keyword expansion in configuration paths, the payment configuration's accepted coins and bills,
 * the reboot request and confirmation files, the text encryption round trip, and launching a shell
 * script judged by its exit code. The assembly attribute turns off parallel test runs. That
 * matters because one test sets the process-wide DRAVEZA_ROOT variable.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using draveza.toolkit;
using draveza.toolkit.configuration;
using draveza.toolkit.dravezaLauncher;
using draveza.toolkit.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace draveza.tests
{
    public class ToolkitTests : IDisposable
    {
        private readonly string _root = Directory.CreateTempSubdirectory("draveza-toolkit-").FullName;

        public void Dispose() => Directory.Delete(_root, true);

        [Fact]
        public void ProjectInformationsPlacesFoldersUnderTheRoot()
        {
            var info = new ProjectInformations(new PathProvider(_root));

            // The service name supplies both the folder and, by default, the file name with .json;
            // a second argument replaces only the file name.
            Assert.Equal(Path.Combine(_root, "configuration", "services", "payment", "payment.json"), info.GetServiceConfigurationFile("payment"));
            Assert.Equal(Path.Combine(_root, "configuration", "services", "payment", "x.json"), info.GetServiceConfigurationFile("payment", "x.json"));
            Assert.Equal(Path.Combine(_root, "static", "logs"), info.GetLogFolder());
            Assert.Equal(Path.Combine(_root, "data"), info.GetDataFolder());
            Assert.Equal(Path.Combine(_root, "tools"), info.GetToolsPath());
        }

        [Fact]
        public void ParsePathExpandsServiceKeywordsOnlyWithAServiceName()
        {
            var info = new ProjectInformations(new PathProvider(_root));

            // Expansion swaps the keyword for the folder and keeps the rest of the text as
            // written, so the separator stays "/" rather than being joined by Path.Combine.
            Assert.Equal(Path.Combine(_root, "data") + "/c.dat", ConfigurationHelper.ParsePath("{DravezaData}/c.dat", info));
            // Without a service name, the service keyword is left untouched.
            Assert.Equal("{ServiceConfig}/a", ConfigurationHelper.ParsePath("{ServiceConfig}/a", info));
            Assert.Equal(info.GetServiceConfigurationFolder("payment") + "/a", ConfigurationHelper.ParsePath("{ServiceConfig}/a", info, "payment"));
        }

        [Fact]
        public void PaymentConfigurationReadsAcceptedMoneyUnderDravezaRoot()
        {
            // Instance is rooted at DRAVEZA_ROOT, read once per process.
            var root = Path.Combine(Path.GetTempPath(), "draveza-money-" + Environment.ProcessId);
            // The folder name includes the process id, so separate test processes do not share it.
            Environment.SetEnvironmentVariable("DRAVEZA_ROOT", root);
            var folder = Path.Combine(root, "configuration", "services", "payment");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "configurationMoney.json"), "{\"ListCoin\":[0.5,1,2],\"ListBill\":[5,10]}");

            // The money file was written before this construction, so both lists come from it.
            var configuration = new PaymentConfiguration();

            // JSON numbers come back as decimals in file order, with 0.5 kept exact.
            Assert.Equal(new[] { 0.5m, 1m, 2m }, configuration.GetCoinAcceptedList());
            Assert.Equal(new[] { 5m, 10m }, configuration.GetBillAcceptedList());
            Directory.Delete(root, true);
        }

        [Fact]
        public void ApplicationRebootKeepsTheFirstRequesterAndReadsTheConfirmation()
        {
            var reboot = new ApplicationReboot(_root);

            // A second Create still reports true but leaves the file holding the first requester.
            Assert.True(reboot.Create("first"));
            Assert.True(reboot.Create("second"));
            Assert.Equal("first", File.ReadAllText(reboot.GetFilePath()));
            Assert.False(reboot.IsRebooted(out _));

            // IsRebooted turns true only once the rebooted file exists, and it returns that file's
            // text as the requester.
            File.WriteAllText(reboot.GetRebootedFilePath(), "first");
            Assert.True(reboot.IsRebooted(out var requester));
            Assert.Equal("first", requester);
            Assert.True(reboot.Remove() && reboot.RemoveRebooted());
            Assert.False(reboot.Exists() || reboot.RebootedExist());
        }

        [Fact]
        public void EncryptionRoundTripsAndHidesTheText()
        {
            var text = "{\"Counters\":[{\"Type\":\"Coin\",\"Amount\":2.5}]}";
            var encrypted = Encryption.Encrypt(text);

            // This only shows that the plain key text is absent from the output; it says nothing
            // of the output's format.
            Assert.DoesNotContain("Counters", encrypted);
            Assert.Equal(text, Encryption.Decrypt(encrypted));
        }

        [Fact]
        public async Task LaunchScriptIsTrueOnlyForExitCodeZero()
        {
            var script = Path.Combine(_root, "script.sh");
            // The script writes its arguments to "args" beside itself and exits with its first
            // argument, so "0 17" exits 0 and "3" exits 3.
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args\"\nexit $1\n");
            // The script needs the execute bit to be run directly; SetUnixFileMode works only on
            // Unix.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            Assert.True(await FileUtils.LaunchScript(script, "0 17"));
            Assert.Equal("0 17", File.ReadAllText(Path.Combine(_root, "args")).Trim());
            Assert.False(await FileUtils.LaunchScript(script, "3"));
        }
    }
}
