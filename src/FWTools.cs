/*
 * Drives a device over one serial port to enter its bootloader and upload images with XMODEM-CRC
 * framing. The port opens at 115200 baud; StartBootloader briefly reopens it at the detected rate
 * to send a trigger, then returns to 115200 and classifies the first reply character.
 * UpdateBootloader uploads a loader with UploadXmodemBL101 and re-probes for the newer prompt,
 * while UploadXmodemBL102 sends firmware. All methods share the port and its timeouts, and Stop
 * closes it.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics;

namespace BrateVan
{
    internal class FWTools
    {
        /// <summary>
        /// XMODEM control bytes; C is the receiver's request for CRC-checked transfer.
        /// </summary>
        const byte SOH = 0x01;
        const byte EOT = 0x04;
        const byte ACK = 0x06;
        const byte NAK = 0x15;
        const byte CAN = 0x18;
        const byte C = 0x43;

        SerialPort sp;

        /// <summary>
        /// Written into the BL101 start sequence; BootloaderUpdateModuleID overwrites it with the
        /// value the device reports.
        /// </summary>
        public int ModuleID;
        /// <summary>
        /// Used only to send StartBootloader's trigger; other traffic runs at 115200.
        /// </summary>
        int _DetectedBaudRate;
        public event StatusUpdateDelegate OnStatusUpdate;

        /// <summary>
        /// Opens the port at once, so a missing or busy port throws here.
        /// </summary>
        public FWTools(string comport, int moduleID, int DetectedBaudRate)
        {
            this.ModuleID = moduleID;
            this._DetectedBaudRate = DetectedBaudRate;
            sp = new SerialPort(comport, 115200);
            sp.Open();
        }

        private void Status(string status)
        {
            if (OnStatusUpdate != null)
                this.OnStatusUpdate(status);

        }

        public void Stop()
        {
            sp.Close();
        }

        private void Write(byte[] data)
        {
            sp.Write(data, 0, data.Length);
        }
	    /// <summary>
	    /// CRC-16 with polynomial 0x1021 and initial value 0, as XMODEM-CRC expects. Each byte is
	    /// XORed into the high byte, then eight shifts apply the polynomial whenever bit 15 is set.
	    /// Bits above 15 pile up in the int and wrap off, but left shifts never carry them down,
	    /// and the final mask keeps the 16-bit result.
	    /// </summary>
	    private int CalcCRC(byte[] data)
        {
		    //calculate the CRC of the template
		    int i;
		    int crc=0;

		    for (i=0;i<data.Length;i++)
		    {

			    // Shift binds tighter than XOR, so this is crc ^ (data[i] << 8).
			    crc= crc ^ data[i] << 8;
			    for (int x= 0;x<8;x++)
				    if ((crc & 0x8000) != 0)
					    crc = (crc << 1) ^ 0x1021;
				    else
					    crc <<= 1;
		    }
		    return (crc & 0xffff);
	    }

  
        /// <summary>
        /// Sends one 133-byte frame: SOH, packet number, its complement, 128 bytes from
        /// data[index], then the CRC high byte first; packet 3 starts 01 03 FC. The multiple-of-128
        /// checks in both uploads keep index + 128 within data.
        /// </summary>
        void SendPacket(byte packet, byte[] data, int index)
        {

            Write(SOH);
            Write(packet);
            Write((byte)(0xff - packet));
            byte[] buff = new byte[128];
            Array.Copy(data, index, buff, 0, 128);
            Write(buff);
            int crc = CalcCRC(buff);
            Write((byte)((crc & 0xFF00) >> 8));
            Write((byte)(crc & 0x00FF ));

        }

        /// <summary>
        /// On silence past ReadTimeout this throws TimeoutException, which the upload loops treat
        /// as a retry.
        /// </summary>
        private byte Read()
        {
            byte[] buff = new byte[1];
            sp.Read(buff, 0, 1);
            return buff[0];
        }

        void Write(byte data)
        {
            byte[] buff = new byte[1];
            buff[0] = data;
            sp.Write(buff, 0, 1);

        }

        /// <summary>
        /// Sends a start sequence, then packets, then EOT. A length not a multiple of 128 throws
        /// ArgumentException before anything is written.
        /// </summary>
        public bool UploadXmodemBL101(byte[] Data)
        {




            byte packetNumber = 0x01;
            int index = 0;
            int tries = 0;
            if (Data.Length % 128 != 0)
            {
                throw new ArgumentException("Must be Multiple of 128 bytes");
            }

            byte[] StartSequence = { 0xfe, 0xdc, 0x00, 0x00, 0x85, 0x06, 0x30, 0x00, 0x00, 0x00, 0x00 };

            // Byte 3 carries the module ID, bytes 7 and 8 the low 16 bits of the length, low byte
            // first: 6784 bytes (0x1A80) gives 0x80 then 0x1A.
            StartSequence[3] = (byte) this.ModuleID;
            StartSequence[7] = (byte)(Data.Length & 0xff);
            StartSequence[8] = (byte)((Data.Length & 0xff00)>>8);

            Write(StartSequence);
              
            

            sp.WriteTimeout = sp.ReadTimeout = 2000;
            // tries counts failures of the current packet and resets on each ACK, so the eleventh
            // failure in a row throws; a NAK, any other reply or a timeout resends the same
            // packet.
            while (index < Data.Length)
            {
                // Give up on a packet after 10 tries, as XModem does
                if (++tries > 10)
                    throw new TimeoutException("Packet " + packetNumber + " not acknowledged");
                try
                {


                    // Reported before each send, so 100% is never shown; 512 of 1024 bytes reads
                    // 50.00%.
                    string status = String.Format("Uploading bootloader : {0:0.00}%", ((double)index / Data.Length) * 100.0);
                    this.OnStatusUpdate(status);


                    SendPacket(packetNumber, Data, index);
                    int read = Read();
                    if (read == ACK)
                    {
                        Console.WriteLine("Packet {0} ACK! ({1})", packetNumber, read);
                        index += 128; //next block
                        packetNumber++;
                        tries = 0;
                    }
                    else
                    {
                        Console.WriteLine("Packet {0} NACK!, Resend! ({1})", packetNumber, read);
                    }

                }
                catch (TimeoutException )
                {
                    Console.WriteLine("Timeout! Retry");
                }
            }

            // Done, so send EOT
            int reply = -1;
            // tries is zero after the last ACK, giving EOT ten attempts; a read timeout here is
            // not caught and leaves the method.
            do
            {
                if (++tries > 10)
                    throw new TimeoutException("End of transfer not acknowledged");
                Write(EOT);
                reply = Read();
            } while (reply != ACK);

            return true;

        }

        /// <summary>
        /// Sends a two-byte command ending in carriage return and reads six reply bytes, keeping
        /// the third as ModuleID. Reads use whatever ReadTimeout the last operation left.
        /// </summary>
        public void BootloaderUpdateModuleID()
        {
            byte[] buff = { 0x56, 0x0D };
            Write( buff);
            Read();

            Read();
            this.ModuleID = Read(); 
            Read();
            Read();
            Read();

        }

        /// <summary>
        /// Sends the upload command, waits for C, transfers packets and EOT like UploadXmodemBL101,
        /// then drains the unit's output and sends one closing byte.
        /// </summary>
        public bool UploadXmodemBL102(byte[] Data)
        {
            byte packetNumber = 0x01;
            int index = 0;
            int tries = 0;
            if (Data.Length % 128 != 0)
            {
                throw new ArgumentException("Must be Multiple of 128 bytes");
            }

            sp.WriteTimeout = sp.ReadTimeout = 15000; 


            // write byte = 0x55, console = 0x0D 
            byte[] buff = {85,13  };

            sp.Write(buff, 0, buff.Length);

            Stopwatch sw = new Stopwatch();
            sw.Start();

            // Discards bytes until C; if none arrives in time the transfer starts anyway.
            try
            {
                while (true)
                {
                    byte b = (byte)sp.ReadByte();
                    if (b == C)
                    {
                        sw.Stop();
                        
                        Console.WriteLine("Time till 67 = {0}", sw.ElapsedMilliseconds); 

                        break;
                    }
                }
            }
            catch (TimeoutException)
            {

            }


            while (index < Data.Length)
            {
                // Give up on a packet after 10 tries, as XModem does
                if (++tries > 10)
                    throw new TimeoutException("Packet " + packetNumber + " not acknowledged");
                try
                {

                    string status = String.Format("Uploading firmware : {0:0.00}%", ((double)index / Data.Length) * 100.0);
                    this.OnStatusUpdate(status);

                    SendPacket(packetNumber, Data, index);
                    int read = Read();
                    if (read == ACK)
                    {
                        Console.WriteLine("Packet {0} ACK! ({1})", packetNumber, read);
                        index += 128; //next block
                        packetNumber++;
                        tries = 0;
                    }
                    else
                    {
                        Console.WriteLine("Packet {0} NACK!, Resend! ({1})", packetNumber, read);
                    }

                }
                catch (TimeoutException)
                {
                    Console.WriteLine("Timeout! Retry");
                }
            }

            this.OnStatusUpdate("Upload complete, restarting unit.");


            // Done, so send EOT
            int reply = -1;
            do
            {
                if (++tries > 10)
                    throw new TimeoutException("End of transfer not acknowledged");
                Write(EOT);
                reply = Read();
            } while (reply != ACK);


            // Prints every byte until two seconds of silence, then writes the closing byte.
            sp.ReadTimeout = 2000;
            try
            {
                while (true)
                {
                    

                    byte b = (byte)sp.ReadByte();
                    Console.WriteLine(b);

                }
            }
            catch (TimeoutException)
            {

            }


            buff = new byte[] { 0x53 };

            sp.Write(buff, 0, buff.Length);

                        return true;

        }

        

        /// <summary>
        /// Optionally sends a carriage return, skips one leading CR and one LF, then classifies the
        /// next character. Any exception, including no byte within ten seconds, gives BL_Err.
        /// </summary>
        public BootLoaderVer WaitForBootloader(bool sendEnter=false)
        {

            try
            {
                byte[] cmd = { 0x0D };
                if (sendEnter)
                    sp.Write(cmd, 0,cmd.Length); 

                sp.ReadTimeout = 10000;

                char c = (char)sp.ReadByte();
                if (c == '\r')
                    c = (char)sp.ReadByte();
                if (c == '\n')
                    c = (char)sp.ReadByte();



                if (c == '>')
                    return BootLoaderVer.BL_New;

                if (c == 'B')
                    return BootLoaderVer.BL_Old;

                return BootLoaderVer.BL_Unk;
            }
            catch
            {

                return BootLoaderVer.BL_Err;

            }

        }

        /// <summary>
        /// Up to three times clears pending console output and probes; returns the last result,
        /// which may not be BL_New. Upload exceptions propagate.
        /// </summary>
        public BootLoaderVer UpdateBootloader(byte[] loader)
        {
            this.UploadXmodemBL101(loader);

            this.Status("Upload Complete, waiting for bootloader start...");

            BootLoaderVer bl = BootLoaderVer.BL_Unk;
            int i = 0;

            while (bl != BootLoaderVer.BL_New)
            {

                this.syncConsole();
                bl = this.WaitForBootloader(true);
                i++;
                if (i == 3)
                    break;
            }

            return bl;
            

        }


        /// <summary>
        /// Reads one character without skipping CR or LF; the five-second timeout set before
        /// reopening still applies. Any failure, including a port that will not open, returns
        /// BL_Err.
        /// </summary>
        public BootLoaderVer StartBootloader()
        {
            try
            {
                // eXtended Trigger
                byte[] buff = { 0xFE, 0xFC, 0x4D, 0x4F, 0x75, 0x6E };

                sp.Close();
                sp.BaudRate = _DetectedBaudRate;
                sp.ReadTimeout = 5000;
                sp.Open();

                sp.Write(buff, 0, buff.Length);

                sp.Close();
                sp.BaudRate = 115200;
                sp.Open();

                char c = (char)sp.ReadByte();



                if (c == '>')
                    return BootLoaderVer.BL_New;

                if (c == 'B')
                    return BootLoaderVer.BL_Old;

                return BootLoaderVer.BL_Unk;
            }
            catch
            {

                return BootLoaderVer.BL_Err;

            }

        }

        /// <summary>
        /// Reads and discards bytes until one second passes without any, emptying input before a
        /// probe; it always ends through the swallowed timeout.
        /// </summary>
        internal void syncConsole()
        {
            byte[] cmd = {0x0D};
            sp.Write(cmd,0,cmd.Length);
            sp.ReadTimeout = 1000;
            int count = 0;
            try
            {


                while (true)
                {
                    Read();
                    count++;
                }
            }
            catch { }

            Console.WriteLine("loops : {0}", count);

        }


    }
}
