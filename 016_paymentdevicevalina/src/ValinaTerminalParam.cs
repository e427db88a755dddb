namespace payment_device_valina
{
  /// <summary>
  /// Section under the JSON key "terminal". The constructor values apply to fields missing from the
  /// file.
  /// </summary>
  internal class ValinaTerminalParam
  {
    /// <summary>
    /// Serial port device name
    /// </summary>
    public string CommPortDevice { get; set; }

    /// <summary>
    /// Serial port speed WARNING: Must be 9600
    /// </summary>
    public int CommPortSpeed { get; set; }

    /// <summary>
    /// Is operation canceled if ELVOTOR isn't able to ask for ticket
    /// </summary>
    public bool CanSessionBeClosed { get; set; }

    public ValinaTerminalParam()
    {
      CommPortDevice = "/dev/ttyS0";
      // CBThread casts this value to uint for the serial setup.
      CommPortSpeed = 9600;
      CanSessionBeClosed = false;
    }
  }
}
