/*
 * Starts the device script for each test and drives ComTools and FWTools against the serial port
 * it opens. The tests cover scanning, updating through the new and old bootloaders, refused
 * packets, and recovery from the bootloader. The script writes each uploaded image to the _Saved
 * file, so a test compares that file with the image it sent. Status messages from the classes are
 * collected in _Status for tests that check them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace BrateVan.Tests
{
    // Runs the program's serial classes against the module stand-in, stubs/device.py
    public class SerialTests : IDisposable
    {
        Process _Device;
        string _Saved = Path.GetTempFileName();
        FileManager _FM = new FileManager(ConnectionMode.Offline, ModuleDataTests.ServerFolder);
        List<string> _Status = new List<string>();

        string StartDevice(string args)
        {
            string script = Path.Combine(ModuleDataTests.ServerFolder, "../../device.py");
            ProcessStartInfo start = new ProcessStartInfo("python3", script + " --save " + this._Saved + " " + args);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            this._Device = Process.Start(start);
            // The script's first output line is taken as the port name to connect to.
            return this._Device.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // Kills the device process after each test and deletes the saved image file.
            this._Device.Kill();
            File.Delete(this._Saved);
        }

        FWTools Connect(string port, int moduleID, int baudRate)
        {
            FWTools fw = new FWTools(port, moduleID, baudRate);
            fw.OnStatusUpdate += this._Status.Add;
            return fw;
        }

        [Fact]
        public void ScanFindsTheModule()
        {
            ScanResult res = new ComTools().ScanBaudModule(StartDevice("--id 67 --rev 3 --baud 38400"));

            Assert.True(res.success);
            Assert.Equal(67, res.ModuleID);
            Assert.Equal(3, res.FWRev);
            Assert.Equal(38400, res.BaudRate);
        }

        [Fact]
        public void ScanOfASilentPortFindsNoModule()
        {
            ComTools ct = new ComTools();
            ct.OnStatusUpdate += this._Status.Add;

            // The device started with only --baud 4800 gives no scan match, and the last status
            // message reports it.
            Assert.False(ct.ScanBaudModule(StartDevice("--baud 4800")).success);
            Assert.Equal("No Module found", this._Status[this._Status.Count - 1]);
        }

        [Fact]
        public void UpdateThroughTheNewBootloader()
        {
            string port = StartDevice("--id 66 --rev 5 --baud 19200");
            byte[] image = this._FM.GetFile("m66r6.bin");

            FWTools fw = Connect(port, 66, 19200);
            Assert.Equal(BootLoaderVer.BL_New, fw.StartBootloader());
            Assert.True(fw.UploadXmodemBL102(image));
            fw.Stop();

            Assert.Equal(image, File.ReadAllBytes(this._Saved));
            // A scan after the upload reports revision 6, the revision of the image just sent.
            Assert.Equal(6, new ComTools().ScanBaudModule(port).FWRev);
        }

        [Fact]
        public void UpdateThroughTheOldBootloader()
        {
            string port = StartDevice("--id 66 --rev 5 --baud 9600 --old-bootloader");
            byte[] image = this._FM.GetFile("m66r6.bin");

            FWTools fw = Connect(port, 66, 9600);
            Assert.Equal(BootLoaderVer.BL_Old, fw.StartBootloader());
            // The old bootloader must be replaced with bl66.bin, and report BL_New, before the
            // XMODEM upload.
            Assert.Equal(BootLoaderVer.BL_New, fw.UpdateBootloader(this._FM.GetFile("bl66.bin")));
            fw.UploadXmodemBL102(image);
            fw.Stop();

            Assert.Equal(image, File.ReadAllBytes(this._Saved));
        }

        [Theory]
        [InlineData("")]
        [InlineData(" --old-bootloader")]
        public void UpdateStopsWhenTheModuleRefusesEveryPacket(string bootloader)
        {
            FWTools fw = Connect(StartDevice("--id 66 --baud 19200 --nak" + bootloader), 66, 19200);
            // Runs on a task so a hang ends after 30 seconds. A throw surfaces from Wait wrapped
            // in AggregateException, while a timeout returns false and fails Assert.Throws.
            Task upload = Task.Run(delegate ()
            {
                if (fw.StartBootloader() == BootLoaderVer.BL_Old)
                    fw.UpdateBootloader(this._FM.GetFile("bl66.bin"));
                fw.UploadXmodemBL102(this._FM.GetFile("m66r6.bin"));
            });

            Exception ex = Assert.Throws<AggregateException>(() => upload.Wait(30000)).InnerException;
            // With every packet refused, the upload gives up on packet 1 for both bootloader
            // kinds.
            Assert.Equal("Packet 1 not acknowledged", ex.Message);
            fw.Stop();
        }

        [Fact]
        public void RecoveryOfAModuleLeftInItsBootloader()
        {
            // Connects the way the recovery window does, with ID 0 and 115200 baud, and learns ID
            // 67 from the bootloader.
            FWTools fw = Connect(StartDevice("--id 67 --in-bootloader"), 0, 115200);

            Assert.Equal(BootLoaderVer.BL_New, fw.WaitForBootloader(true));
            fw.BootloaderUpdateModuleID();
            Assert.Equal(67, fw.ModuleID);
            fw.UploadXmodemBL102(this._FM.GetFile("m67r3.bin"));
            fw.Stop();

            Assert.Equal(this._FM.GetFile("m67r3.bin"), File.ReadAllBytes(this._Saved));
        }
    }
}
