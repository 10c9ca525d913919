// Replacement for the AdokSerialPort serial-port library, which no registry serves: only the
// members that Program calls, doing the work over System.IO.Ports.SerialPort.
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;

namespace AdokSerialPort
{
    public class AdokSerialPort
    {
        private readonly SerialPort port;
        private readonly int bytesToRead;
        private readonly String logFileName;
        private Task<String> listening;

        public AdokSerialPort(String portName, int baudRate, int dataBits, Parity parity, StopBits stopBits,
                              Handshake handshake, int readTimeout, int writeTimeout, int bytesToRead,
                              String logFileName)
        {
            port = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
            port.Handshake = handshake;
            port.ReadTimeout = readTimeout;
            port.WriteTimeout = writeTimeout;
            this.bytesToRead = bytesToRead;
            this.logFileName = logFileName;
        }

        /// <summary>
        /// Opens the port; false when it could not be opened.
        /// </summary>
        public bool StartUART()
        {
            try
            {
                port.Open();
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads up to bytesToRead bytes in the background, each read bounded by ReadTimeout.
        /// </summary>
        public void StartListeningForPayload()
        {
            listening = Task.Run(() =>
            {
                byte[] payload = new byte[bytesToRead];
                int received = 0;
                try
                {
                    while (received < bytesToRead)
                    {
                        received += port.Read(payload, received, bytesToRead - received);
                    }
                }
                catch (TimeoutException)
                {

                }
                return Encoding.ASCII.GetString(payload, 0, received);
            });
        }

        public void WriteArrayToSerialPort(byte[] data)
        {
            port.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Waits for the background read, then appends what it received as one line of logFileName.
        /// </summary>
        public void StopListeningForPayload()
        {
            File.AppendAllText(logFileName, listening.Result + Environment.NewLine);
        }

        public void Close()
        {
            port.Close();
        }
    }
}
