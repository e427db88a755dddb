/*
 * Wraps a System.IO.Ports.SerialPort behind ISerialPort so callers can depend on the interface
 * instead of the concrete port. Every property, the DataReceived event and every method forwards
 * straight to the SerialPortImpl instance, so settings, buffered data and open state all live in
 * that one object. Each constructor builds the wrapped port through the matching SerialPort
 * overload. PortName can only be changed while the port is closed, because SerialPort throws
 * otherwise.
 */
using System.ComponentModel;
using System.IO.Ports;

namespace draveza.toolkit.Devices
{
    public class ConcreteSerialPort : ISerialPort
    {
        /// <summary>
        /// CDHolding and BytesToRead are read live from the wrapped port on every access, and
        /// SerialPort requires the port to be open for both.
        /// </summary>
        public bool CDHolding => SerialPortImpl.CDHolding;

        public string PortName
        {
            get => SerialPortImpl.PortName;
            set => SerialPortImpl.PortName = value;
        }

        public bool IsOpen => SerialPortImpl.IsOpen;

        public int BytesToRead => SerialPortImpl.BytesToRead;

        public int BaudRate
        {
            get => SerialPortImpl.BaudRate;
            set => SerialPortImpl.BaudRate = value;
        }

        public Parity Parity
        {
            get => SerialPortImpl.Parity;
            set => SerialPortImpl.Parity = value;
        }

        public StopBits StopBits
        {
            get => SerialPortImpl.StopBits;
            set => SerialPortImpl.StopBits = value;
        }

        public int DataBits
        {
            get => SerialPortImpl.DataBits;
            set => SerialPortImpl.DataBits = value;
        }

        public bool RtsEnable
        {
            get => SerialPortImpl.RtsEnable;
            set => SerialPortImpl.RtsEnable = value;
        }

        public bool DtrEnable
        {
            get => SerialPortImpl.DtrEnable;
            set => SerialPortImpl.DtrEnable = value;
        }

        public int ReadBufferSize
        {
            get => SerialPortImpl.ReadBufferSize;
            set => SerialPortImpl.ReadBufferSize = value;
        }

        public int WriteBufferSize
        {
            get => SerialPortImpl.WriteBufferSize;
            set => SerialPortImpl.WriteBufferSize = value;
        }

        public int ReadTimeout
        {
            get => SerialPortImpl.ReadTimeout;
            set => SerialPortImpl.ReadTimeout = value;
        }

        public int WriteTimeout
        {
            get => SerialPortImpl.WriteTimeout;
            set => SerialPortImpl.WriteTimeout = value;
        }

        public Handshake Handshake
        {
            get => SerialPortImpl.Handshake;
            set => SerialPortImpl.Handshake = value;
        }
 
        /// <summary>
        /// Handlers attach to whatever SerialPortImpl holds at the moment of += or -=; if that
        /// property is later replaced, the handlers stay on the old port, so remove them before the
        /// swap.
        /// </summary>
        public event SerialDataReceivedEventHandler DataReceived
        {
            add => SerialPortImpl.DataReceived += value;
            remove => SerialPortImpl.DataReceived -= value;
        }

        /// <summary>
        /// Public and settable, so a caller can swap in another SerialPort; every member reads this
        /// property on each call, so a null here makes them throw NullReferenceException.
        /// </summary>
        public SerialPort SerialPortImpl { get; set; }

        public ConcreteSerialPort()
        {
            SerialPortImpl = new SerialPort();
        }
        
        public ConcreteSerialPort(IContainer container)
        {
            SerialPortImpl = new SerialPort(container);
        }
        public ConcreteSerialPort(string portName)
        {
            SerialPortImpl = new SerialPort(portName);
        }
        public ConcreteSerialPort(string portName, int baudRate)
        {
            SerialPortImpl = new SerialPort(portName, baudRate);
        }
        public ConcreteSerialPort(string portName, int baudRate, Parity parity)
        {
            SerialPortImpl = new SerialPort(portName, baudRate, parity);
        }
        public ConcreteSerialPort(string portName, int baudRate, Parity parity, int dataBits)
        {
            SerialPortImpl = new SerialPort(portName, baudRate,parity , dataBits);
        }
        public ConcreteSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            SerialPortImpl = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
        }
        
        /// <summary>
        /// Blocks until a byte arrives or ReadTimeout elapses, and returns the byte widened to int.
        /// </summary>
        public int ReadByte()
        {
            return SerialPortImpl.ReadByte();
        }

        public void Open()
        {
            SerialPortImpl.Open();
        }

        public void Close()
        {
            SerialPortImpl.Close();
        }

        /// <summary>
        /// Returns how many bytes were actually read, which can be fewer than count; callers
        /// needing exactly count bytes must loop.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            return SerialPortImpl.Read(buffer, offset, count);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            SerialPortImpl.Write(buffer, offset, count);
        }
    }
}
