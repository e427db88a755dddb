using draveza.service.superio.debugApp.commands;

namespace draveza.service.superio.debugApp.Commands
{
    /// <summary>
    /// A verb of the coin acceptor menu that CoinSuperIoMenuCommand loads.
    /// </summary>
    public interface ICoinSuperIoCommand : IConsoleCommand
    {
    }
}
