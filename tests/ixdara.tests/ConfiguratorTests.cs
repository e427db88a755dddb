/*
 * Tests the configurator page twice: rendered in memory with bUnit, and served by the real app
 * started through dotnet run. A static constructor copies the repository's root folder into a
 * per-process temporary folder and points DRAVEZA_ROOT at it before any test runs, so every test
 * reads the same parameter file. Parallel runs are disabled because the variable and the folder
 * are shared.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Bunit;
using draveza.testing;
using ConfiguratorPage = draveza.service.payment.ixdaraConfigurator.Pages.Index;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ixdara.tests
{
    public class ConfiguratorTests : IDisposable
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "ixdara-configurator-" + Environment.ProcessId);
        private readonly BunitContext _context = new BunitContext();

        static ConfiguratorTests()
        {
            // ProjectInformations.Instance takes DRAVEZA_ROOT once per process.
            CopyFolder(Path.Combine(RepoRoot(), "root"), Root);
            // The variable is set after copying, so the root already holds the files when it is
            // first read.
            Environment.SetEnvironmentVariable("DRAVEZA_ROOT", Root);
        }

        private static string ParameterFile => Path.Combine(Root, "configuration", "services", "payment", "payment-device-ixdara.json");

        public void Dispose() => _context.Dispose();

        [Fact]
        public void ThePageShowsTheParameterFile()
        {
            var page = _context.Render<ConfiguratorPage>();

            // The expected values come from the copied parameter file, matched through the ids of
            // the page's input elements.
            Assert.Equal("LAV001", page.Find("#ilotInput").GetAttribute("value"));
            Assert.Equal("01/02/24", page.Find("#dateInput").GetAttribute("value"));
            Assert.Equal("127.0.0.1", page.Find("#primaryIpInput").GetAttribute("value"));
        }

        [Fact]
        public void ASaveWithABadSignatureAnswersInvalidSignatureAndWritesNothing()
        {
            var before = File.ReadAllText(ParameterFile);
            // Records calls to the JS alert so the page's answer can be read; the predicate
            // accepts any arguments.
            var alert = _context.JSInterop.SetupVoid("alert", _ => true);
            var page = _context.Render<ConfiguratorPage>();

            // Change fires the field's bound change handler, as editing the field would.
            page.Find("#signatureInput").Change("ZZZZ");
            page.Find("#primaryPortInput").Change("6000");
            page.Find("form").Submit();

            // The answer can arrive after Submit returns, so the assertion is retried until it
            // holds or bUnit's wait times out.
            page.WaitForAssertion(() => Assert.Equal("Invalid signature", alert.VerifyInvoke("alert").Arguments[0]));
            // Comparing the whole file shows that the port change was not saved.
            Assert.Equal(before, File.ReadAllText(ParameterFile));
        }

        [Fact]
        public void StartedAsTheReadmeSaysThePageServesTheFrameworkScript()
        {
            // cd 003_IxdaraConfigurator && DRAVEZA_ROOT=... dotnet run (built already by this project).
            var start = new ProcessStartInfo("dotnet", "run --no-build") { WorkingDirectory = Path.Combine(RepoRoot(), "003_IxdaraConfigurator") };
            // The child process gets the same copied root as the in-process tests.
            start.Environment["DRAVEZA_ROOT"] = Root;
            using var process = Process.Start(start);
            try
            {
                using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:5100/") };
                string page = null;
                // Polls the page for up to 60 s until the app answers; failures from
                // GetStringAsync surface through Result as AggregateException.
                Assert.True(PaymentServiceHost.Wait(() =>
                {
                    try { page = http.GetStringAsync("").Result; return true; }
                    catch (AggregateException) { return false; }
                }, 60000));
                Assert.Contains("LAV001", page);
                // Without it the page is never interactive.
                Assert.NotEmpty(http.GetByteArrayAsync("_framework/blazor.web.js").Result);
            }
            finally
            {
                // Kill(true) ends the whole process tree, which includes the app that dotnet run
                // starts as a child.
                process.Kill(true);
            }
        }

        /// <summary>
        /// The path comes from an AssemblyMetadata attribute keyed RepoRoot, fixed when the
        /// assembly is built; First throws if the attribute is absent.
        /// </summary>
        internal static string RepoRoot() => typeof(ConfiguratorTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "RepoRoot").Value;

        internal static void CopyFolder(string from, string to)
        {
            // Copies every file recursively, keeping relative paths and overwriting existing
            // files; empty folders are not created.
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }
}
