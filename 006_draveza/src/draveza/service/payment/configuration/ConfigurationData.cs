/*
 * Plain settings types for the payment service: host and port pairs for three clients, plus a
 * payment section holding a device list, a log level name and a printer switch.
 */
using System.Collections.Generic;
using draveza.model.Payment;

namespace draveza.service.payment.configuration;

public class VelbetroClientConfiguration
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
}

public class ReceiptClientConfiguration
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
}

public class SuperIoClientConfiguration
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
}


public class PaymentConfigurationData
{
    /// <summary>
    /// The list is nullable and stays null unless something assigns it, so readers must handle a
    /// missing list as well as an empty one.
    /// </summary>
    public List<DeviceData>? Devices { get; set; }
    public string? LogLevel { get; set; }
    public bool DisablePrinter { get; set; }
}
