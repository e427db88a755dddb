/*
 * Wraps a ReliableSerialPort set to 8 data bits, no parity and one stop bit, and hides whether a
 * port exists yet. Open attaches OnDataReceived to the port's ComDataReceived before opening it.
 * Each chunk the read loop delivers is then passed on as a List<byte> through
 * OnSerialDataReceivedEvent. Close detaches that handler and drops the port, and IsOpen and Write
 * check for a missing or closed port.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Timers;

namespace Draveza.Board
{
    public delegate void OnSerialDataReceivedHandler(List<byte> buffer);

    public interface IDravezaSerialPort
    {
        event OnSerialDataReceivedHandler OnSerialDataReceivedEvent;
        event ProtocolLogHandler OnLogEvent;

        bool Open(string comPort, int speed);

        void Close();

        bool IsOpen();

        bool Write(byte[] buffer);

        void Listen();
        void StopListening();
    }

    public class DravezaSerialPort : IDravezaSerialPort
    {
        ReliableSerialPort _serialPort;

        public event OnSerialDataReceivedHandler OnSerialDataReceivedEvent;
        public event ProtocolLogHandler OnLogEvent;

        public bool Open(string comPort, int speed)
        {
            try
            {
                // Reopening the same open port name returns true without changes. Another name
                // closes the current port first. The same name on a closed port gets a new port
                // object.
                if(_serialPort != null)
                {
                    if (_serialPort.PortName == comPort)
                    {
                        if (_serialPort.IsOpen) return true;
                    }
                    else
                    {
                        if (_serialPort.IsOpen) Close();
                    }
                }

                _serialPort = new ReliableSerialPort(comPort, speed, Parity.None, 8, StopBits.One);

                // Subscribing before Open matters because Open starts the read loop at once, and
                // the first chunk would otherwise have no listener.
                Listen();

                _serialPort.Open();

                return _serialPort.IsOpen;
            }
            catch (Exception)
            {
            }

            // Any exception from creating or opening the port ends up here as false.
            return false;
        }

        public void Close()
        {
            if (_serialPort != null && _serialPort.IsOpen)
            {
                StopListening();

                _serialPort.Close();

                // Clearing the field makes IsOpen return false, and the next Open builds a new
                // port.
                _serialPort = null;

                onLog($"[draveza-board-protocol] -Close() serial port closed");
            }
        }
        private void onLog(string message)
        {
            OnLogEvent?.Invoke(message);
        }
        public bool IsOpen()
        {
            if (_serialPort == null) return false;

            return _serialPort.IsOpen;
        }

        public bool Write(byte[] buffer)
        {
            if (_serialPort != null)
            {
                // A closed port reports false instead of throwing. A write exception is also
                // turned into false below.
                if (!_serialPort.IsOpen) return false;
            }

            try
            {
                _serialPort?.Write(buffer, 0, buffer.Length);

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception: {ex}");
                return false;
            }
        }

        public void Listen()
        {
            if (_serialPort != null)
                _serialPort.ComDataReceived += OnDataReceived;
        }

        public void StopListening()
        {
            if (_serialPort != null)
                _serialPort.ComDataReceived -= OnDataReceived;
        }

        private void OnDataReceived(byte[] data)
        {
            // Each chunk is converted to a new List<byte> before it is passed to subscribers.
            OnSerialDataReceivedEvent?.Invoke(data.ToList());
        }


    }
}
