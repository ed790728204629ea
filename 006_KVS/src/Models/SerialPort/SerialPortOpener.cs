/*
 * Wraps one serial port that can be reopened under another name and turns each incoming text line
 * into a CommandReceived event.
 */
using System;
using System.IO.Ports;

namespace KVS.Models.SerialPort
{
    public class SerialPortOpener: ISerialPortOpener
    {
        private readonly System.IO.Ports.SerialPort serialPort;

        public SerialPortOpener()
        {
            serialPort = new System.IO.Ports.SerialPort();
            // Runs on the port's event thread and reads whole lines while data is waiting.
            // ReadLine blocks until a newline arrives, and each line is trimmed before it is
            // raised.
            serialPort.DataReceived += (sender, e) =>
            {
                while (serialPort.IsOpen && serialPort.BytesToRead > 0)
                {
                    CommandReceived?.Invoke(serialPort.ReadLine().Trim());
                }
            };
        }

        /// <summary>
        /// Each line the bump bar sends, e.g. "Com3".
        /// </summary>
        public event Action<string> CommandReceived;

        public bool IsOpen => serialPort.IsOpen;

        public void Close() => serialPort.Close();

        public string OpenCOMPort(string portName)
        {
            // Any open port is closed first, and failures come back as a message rather than being
            // thrown.
            if (serialPort.IsOpen)
            {
                serialPort.Close();
            }

            try
            {
                serialPort.PortName = portName;
                serialPort.Open();
                return $"{portName} Port Connected";
            }
            catch (Exception)
            {
                return $"{portName} Port need to be re-connected";
            }
        }
    }
}
