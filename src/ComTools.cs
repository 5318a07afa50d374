/*
 * Detects a module on a serial port by trying a fixed list of baud rates, sending a two-byte
 * request and treating any one-byte reply as a find. Each rate gets a fresh port that is closed
 * after its reads, and the first rate that answers fills the ScanResult; progress goes out as text
 * through OnStatusUpdate.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;

namespace BrateVan
{
    class ComTools
    {
        /// <summary>
        /// Rates are tried in this order, so the scan stops at the earliest one that answers.
        /// </summary>
        int[] BaudRates = { 115200, 19200, 38400, 9600, 2400, 1200 };
        public event StatusUpdateDelegate OnStatusUpdate;

        private void Status(string status)
        {
            OnStatusUpdate?.Invoke(status);
        }

        // Used to just find the module on the port, not set it, only looks up the Firmware & Module ID
        public ScanResult ScanBaudModule(string comport)
        {
            byte[] GetModuleInfo = { 0xfe, 0x37 };
            byte[] GetModuleFWRev = { 0xfe, 0x36 };

            ScanResult res = new ScanResult();
            res.success = false;

            try
            {
                foreach (int baud in BaudRates)
                {
                    Status("Trying " + baud + "bps");

                    SerialPort port = new SerialPort(comport, baud);
                    port.Handshake = Handshake.None;
                    port.Open();
                    port.ReadTimeout = 1000;
                    port.Write(GetModuleInfo, 0, GetModuleInfo.Length);

                    // Treat response of -1 as false
                    int modid = -1;
                    int modrev = -1;

                    bool TimedOut = false;
                    try
                    {

                        modid = port.ReadByte();

                        // If only this second read times out, the scan still succeeds with FWRev
                        // at -1.
                        port.Write(GetModuleFWRev, 0, GetModuleFWRev.Length);
                        modrev = port.ReadByte();

                    }
                    catch (TimeoutException)
                    {
                        TimedOut = true;
                    }

                    port.Close();

                    // A rate that timed out costs two extra seconds before the next port opens.
                    if (TimedOut) Thread.Sleep(2000);

                    if (modid != -1)
                    {
                        res.BaudRate = baud;

                        res.ModuleID = modid;
                        res.FWRev = modrev;

                        res.success = true;

                        break;
                    }
                }
                if (res.BaudRate == 0) Status("No Module found");
            }
            catch (Exception ex)
            {
                // Any other exception ends the scan and returns success false.
                Status("Error during detection");
                MessageBox.Show(ex.ToString());
            }

            return res;
        }

    }
}
