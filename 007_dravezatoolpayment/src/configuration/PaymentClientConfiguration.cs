namespace draveza.tool.payment.configuration
{
    /// <summary>
    /// Address of the payment service (appsettings section Grpc:Payment).
    /// </summary>
    public class PaymentClientConfiguration
    {
        public string Host { get; set; } = string.Empty;
        public int Port { get; set; }
    }
}
