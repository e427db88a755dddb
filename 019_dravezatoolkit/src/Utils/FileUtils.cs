using System.Diagnostics;
using System.Threading.Tasks;

namespace draveza.toolkit.Utils
{
    public static class FileUtils
    {
        /// <summary>
        /// Runs a script with its arguments and waits for it; true when it exits with code 0.
        /// </summary>
        public static async Task<bool> LaunchScript(string scriptPath, string args)
        {
            using var process = Process.Start(new ProcessStartInfo(scriptPath, args) { UseShellExecute = false });
            await process.WaitForExitAsync();
            return process.ExitCode == 0;
        }
    }
}
