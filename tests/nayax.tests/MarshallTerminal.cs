using System.IO;
using System.Linq;
using System.Reflection;
using draveza.testing;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace nayax.tests
{
    /// <summary>
    /// Runs stubs/marshall/marshall_terminal.py (the card terminal stand-in) on a pty pair and
    /// collects the events it prints.
    /// </summary>
    public sealed class MarshallTerminal : ScriptStandIn
    {
        public static readonly string RepoRoot = typeof(MarshallTerminal).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "RepoRoot").Value;

        public string Port { get; }

        public MarshallTerminal(string folder, string mode = "approve")
            : base(Path.Combine(RepoRoot, "stubs", "marshall", "marshall_terminal.py"), new[] { "--link", Path.Combine(folder, "marshall"), "--mode", mode }, 20000)
        {
            Port = Path.Combine(folder, "marshall");
        }
    }
}
