namespace draveza.toolkit.dravezaLauncher
{
    /// <summary>
    /// Adds the ".rebooted" confirmation file to the ".reboot" request file. In ApplicationReboot,
    /// failures come back as false, not exceptions.
    /// </summary>
    public interface IApplicationReboot : IDravezaLauncherFile
    {
        /// <summary>
        /// Write in the .reboot file to ask the shutdown
        /// </summary>
        bool Create(string requesterId);
        
        /// <summary>
        /// Verify if .rebooted file exists in data folder
        /// </summary>
        bool RebootedExist();

        /// <summary>
        /// Check if a .rebooted file was created, and get it content .rebooted file.
        /// </summary>
        bool IsRebooted(out string requesterId);

        /// <summary>
        /// Return the rebooted file path.
        /// </summary>
        string GetRebootedFilePath();
        
        /// <summary>
        /// Remove the rebooted file.
        /// </summary>
        bool RemoveRebooted();
    }
}
