namespace RALSALIA.OPI.Message
{
    // Result words of a DeviceResponse (written as their names) and the printer status of a
    // ServiceRequest.
    public enum DeviceResponseOverallResult { Success, Failure }
    public enum DeviceResponseOutputResult { Success, Failure }
    public enum DeviceResponseInputResult { Success, Failure }
    public enum ServiceRequestPrinterStatus { Available }
}
