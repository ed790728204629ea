/*
 * The serial port contract: open by name, receive commands as strings, check whether open, close.
 */
namespace KVS.Models.SerialPort
{
    public interface ISerialPortOpener
    {
        event System.Action<string> CommandReceived;
        bool IsOpen { get; }
        string OpenCOMPort(string portName);
        void Close();
    }
}
