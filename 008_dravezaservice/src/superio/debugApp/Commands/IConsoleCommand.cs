/*
 * Program.Run executes only parsed objects that meet this contract.
 */
using System.Threading;
using System.Threading.Tasks;

namespace draveza.service.superio.debugApp.commands
{
    public interface IConsoleCommand
    {
        Task Run(CancellationToken token = default);
    }
}
