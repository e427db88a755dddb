namespace draveza.service.superio.debugApp.commands
{
    /// <summary>
    /// A verb of the top-level menu (Program.LoadVerbs(typeof(IMainCommand))).
    /// </summary>
    public interface IMainCommand : IConsoleCommand
    {
    }
}
