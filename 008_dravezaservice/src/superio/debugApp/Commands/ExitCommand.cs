/*
 * Ends the app: cancelling the shared MainToken stops the input loop once this command returns and
 * fires the initializer's stop callback.
 */
using System.Threading;
using System.Threading.Tasks;
using CommandLine;
using Program = draveza.service.payment.tools.debugApp.Program;
namespace draveza.service.superio.debugApp.commands
{
    [Verb("exit", false, HelpText = "Exit application")]
    public class ExitCommand : IMainCommand
    {
        public Task Run(CancellationToken token)
        {
            Program.MainToken.Cancel();
            return Task.CompletedTask;
        }
    }
}
