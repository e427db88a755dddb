/*
 * Returns to the main menu by restoring the IMainCommand verb set and printing its help, passing
 * the loop's token to the parse.
 */
using System.Threading;
using System.Threading.Tasks;
using CommandLine;
using Program = draveza.service.payment.tools.debugApp.Program;
namespace draveza.service.superio.debugApp.commands
{
    [Verb("menu", false, HelpText = "Return to main menu")]
    public class MenuCommand : IConsoleCommand
    {
        public async Task Run(CancellationToken token)
        {
            Program.LoadVerbs(typeof(IMainCommand));
            await Program.ProcessOnce(new[]{"help"},token);
        }
    }
}
