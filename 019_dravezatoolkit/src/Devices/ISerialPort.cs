/*
 * Describes the subset of SerialPort members the toolkit uses, so device code can be given
 * ConcreteSerialPort or a test double.
 */
using System.IO.Ports;


namespace draveza.toolkit.Devices
{
    /// <summary>
    /// Adapter for <see cref="SerialPort"/>
    /// </summary>
    public interface ISerialPort
    {
        bool CDHolding { get; }
        string PortName { get; set; }
        bool IsOpen { get; }
        int BytesToRead { get; }
        int BaudRate { get; set; }
        Parity Parity { get; set; }
        StopBits StopBits { get; set; }
        int DataBits { get; set; }
        bool RtsEnable { get; set; }
        bool DtrEnable { get; set; }
        int ReadBufferSize { get; set; }
        int WriteBufferSize { get; set; }
        int ReadTimeout { get; set; }
        int WriteTimeout { get; set; }
        Handshake Handshake { get; set; }
        /// <summary>
        /// SerialPort raises this on a secondary thread when bytes arrive, so handlers should pull
        /// the data through Read or ReadByte.
        /// </summary>
        event SerialDataReceivedEventHandler DataReceived;
        int ReadByte();
        void Open();
        void Close();
        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);
    }
}
