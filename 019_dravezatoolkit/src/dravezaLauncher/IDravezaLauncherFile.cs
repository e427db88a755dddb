namespace draveza.toolkit.dravezaLauncher
{
    /// <summary>
    /// One marker file at a fixed path. In ApplicationReboot, Create and Remove succeed when the
    /// file is already in the wanted state.
    /// </summary>
    public interface IDravezaLauncherFile
    {
        /// <summary>
        /// Check if the file exist.
        /// </summary>
        bool Exists();
        /// <summary>
        /// Create the file.
        /// </summary>
        bool Create();
        /// <summary>
        /// Remove the file
        /// </summary>
        bool Remove();
        
        /// <summary>
        /// Return the file path.
        /// </summary>
        string GetFilePath();
    }
}
