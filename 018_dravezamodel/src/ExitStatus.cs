namespace draveza.model
{
    /// <summary>
    /// No string converter, so JSON stores the number; reordering members changes what saved data
    /// means.
    /// </summary>
    public enum ExitStatus
    {
        Success, // At the end of the cycle or returned at the right station after cancel . 
        Crash, // Anything that will produce a SW crash
        UserCancel, // Cancel the user has asked during the cycle
        Timeout // Some sort of timeout (could be cancel due to inactivity from the user, power off etc.)
    }
}
