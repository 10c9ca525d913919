/*
 * Sets a width value on a device over a serial port. Main checks two command-line arguments: a
 * width from 400 to 1280 and a mode of "0" or "1". saveModeInSD410 then builds an 11-byte ASCII
 * message, picks a port name from the application settings by mode, opens the port and sends the
 * message while listening for a reply. serialPort is a shared static field, so the error paths
 * through ExitWithErrorMessage and ExitCleanly can close it before the process ends with code -1.
 */
using AdokSerialPort;
using System;
using System.Configuration;
using System.IO.Ports;
using System.Threading;

namespace saveModeSD410
{
    public class Program
    {
        /// <summary>
        /// Stays null until saveModeInSD410 builds it, so an exit that happens earlier finds
        /// nothing to close.
        /// </summary>
        public static AdokSerialPort.AdokSerialPort serialPort;

        /// <summary>
        /// Returns the setting for key; a missing key ends the process, so callers never receive
        /// null.
        /// </summary>
        public static String retrieveValueFromConfigFile(String key)
        {
            /* Retrieve settings from configuration file */
            if (ConfigurationManager.AppSettings[key] == null)
            {
                ExitWithErrorMessage("Could not find application configuration file \"" + key + "\" key", "Error");
            }
            return ConfigurationManager.AppSettings[key];
        }

        /// <summary>
        /// Closes the port and exits with code -1; it is reached only from error paths.
        /// </summary>
        public static void ExitCleanly()
        {
            // A NullReferenceException here means the port was never created, as when a settings
            // key is missing; it is ignored so that the exit still happens.
            try
            {
                serialPort.Close();
            }
            catch (NullReferenceException)
            {

            }
            Environment.Exit(-1);
        }

        public static void ExitWithErrorMessage(String errorMessage, String messageBoxTitle)
        {
            Console.WriteLine(errorMessage, messageBoxTitle);
            Program.ExitCleanly();
        }

        public static void saveModeInSD410(String widthStr,String comExpressMode)
        {
            // For widthStr "0800" the bytes spell "SMS0800-END": a three-letter prefix, the four
            // digits, then "-END".
            byte[] resolutionMessage = new byte[11];

            // Main hands widthStr on as four digits (800 as "0800"); each digit goes out as its
            // ASCII character, not as a number.
            byte widthThousandsByte = Convert.ToByte(widthStr[0]);
            byte widthHundredsByte = Convert.ToByte(widthStr[1]);
            byte widthTensByte = Convert.ToByte(widthStr[2]);
            byte widthUnitsByte = Convert.ToByte(widthStr[3]);

            resolutionMessage[0] = Convert.ToByte('S');
            resolutionMessage[1] = Convert.ToByte('M');
            resolutionMessage[2] = Convert.ToByte('S');
            resolutionMessage[3] = widthThousandsByte;
            resolutionMessage[4] = widthHundredsByte;
            resolutionMessage[5] = widthTensByte;
            resolutionMessage[6] = widthUnitsByte;
            resolutionMessage[7] = Convert.ToByte('-');
            resolutionMessage[8] = Convert.ToByte('E');
            resolutionMessage[9] = Convert.ToByte('N');
            resolutionMessage[10] = Convert.ToByte('D');

            String serialPortName;

            if (comExpressMode == "0")
            {
                serialPortName = retrieveValueFromConfigFile("serialPortNameAdvantech");
            }
            else if (comExpressMode == "1")
            {
                serialPortName = retrieveValueFromConfigFile("serialPortNameCongatec");
            }
            else
            {
                // Main already rejects other modes, so this runs only when the method is called
                // directly, and it exits with no message. The return lets the compiler treat
                // serialPortName as assigned, since it does not know that Exit never returns.
                Environment.Exit(-1);
                return;
            }

            String logFileName = "save_log.txt";

            /* Configure UART Communication */
            int baudRate = 115200;
            int dataBits = 8;
            Parity parity = Parity.None;
            StopBits stopBits = StopBits.One;
            Handshake serialPortHandshake = Handshake.None;
            int readTimeout = 500; //In milliseconds
            int writeTimeout = 500; //In milliseconds
            int bytesToRead = 3;

            serialPort = new AdokSerialPort.AdokSerialPort(serialPortName, baudRate, dataBits, parity, stopBits,
                                                    serialPortHandshake, readTimeout, writeTimeout, bytesToRead,
                                                    logFileName);

            /* Attempt to open Serial Port */
            if (!serialPort.StartUART())
            {
                Program.ExitWithErrorMessage("Error when trying to open the Serial Port " + serialPortName, "Error Save Settings File");
            }
            Thread.Sleep(500); //Extra delay needed
            /* Send save mode message while listening for response */
            try
            {
                // Listening starts before the write so the reply is not missed.
                serialPort.StartListeningForPayload();
                serialPort.WriteArrayToSerialPort(resolutionMessage);
                serialPort.StopListeningForPayload();
            }
            catch (Exception)
            {
                Program.ExitWithErrorMessage("Error when trying to send the save mode message on " + serialPortName, "Error Save Settings File");
            }
            return;
        }

        private static void Main(string[] args)
        {
            // Any count other than two, more as well as fewer, prints this message and waits for a
            // key before returning.
            if (args.Length != 2)
            {
                Console.WriteLine("Error : too few args");
                Console.ReadKey();
                return;
            }
            String widthStr = args[0];
            String comExpressMode = args[1];
            // Text that is not a whole number makes Convert.ToInt32 throw here, before the range
            // check.
            int width = Convert.ToInt32(widthStr);
            if(width >1280 || width < 400)
            {
                Console.WriteLine("Error : width incompatible");
                Console.ReadKey();
                return;
            }
            if(comExpressMode != "0" && comExpressMode != "1")
            {
                Console.WriteLine("Error : comExpressMode incompatible");
                Console.ReadKey();
                return;
            }
            // The range check keeps width to at most four digits, and "D4" pads it with leading
            // zeros, so 400 becomes "0400". saveModeInSD410 can therefore read exactly four
            // characters.
            saveModeInSD410(width.ToString("D4"), comExpressMode);
        }
    }
}
