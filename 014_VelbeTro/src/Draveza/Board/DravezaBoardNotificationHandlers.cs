namespace Draveza.Board
{
    /// <summary>
    /// Event called when a coin is inserted.
    /// </summary>
    /// <param name="channel">The coin channel number.</param>
    public delegate void OnCoinInsertionHandler(int channel);
    /// <summary>
    /// Event called when a bill is inserted.
    /// </summary>
    /// <param name="pulseNumber">The bill pulse number.</param>
    public delegate void OnBillInsertionHandler(int pulseNumber);
    /// <summary>
    /// Event called when a input auto update changed
    /// </summary>
    /// <param name="inputId">The input that changed.</param>
    /// <param name="state">The new state of the input.</param>
    public delegate void OnInputChangedHandler(int inputId, bool state);
    /// <summary>
    /// Event called when there is a response sent by the board
    /// </summary>
    /// <param name="notificationId">The notification ID.</param>
    /// <param name="data">The optional data received with the notification.</param>
    public delegate void OnVelbeTroNotificationHandler(string notificationId, byte[] data);
}
