using draveza.toolkit.dravezaLauncher;

namespace draveza.toolkit
{
    /// <summary>
    /// The launcher's lock marker file.
    /// </summary>
    public interface IApplicationLock : IDravezaLauncherFile
    {
    }
}
