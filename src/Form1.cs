/*
 * Drives a two-step firmware update over a serial port. A scan on a background thread finds the
 * module's ID, firmware revision and baud rate, then an update sends a chosen revision image
 * through the module's bootloader. The scan stores its result and the matching module entry in
 * fields that the update reads later, so an update relies on an earlier successful scan. Serial
 * work runs through Run on background threads, and results reach the window through Invoke or
 * BeginInvoke. The Offline box switches where FileManager reads files and reloads the module list.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace BrateVan
{
    // Main window: scan a port for a module and update its firmware
    class Form1 : Form
    {
        FileManager _FM;
        ModuleData _ModuleData;
        /// <summary>
        /// Set only by a successful scan, on the worker thread. Update_Click copies it and _Module
        /// before starting its own job.
        /// </summary>
        ScanResult _Scan;
        Module _Module;

        ComboBox _Port = new ComboBox();
        CheckBox _Offline = new CheckBox() { Text = "Offline" };
        Label _ListInfo = new Label() { AutoSize = true };
        ListBox _ModuleList = new ListBox() { Width = 300 };
        Label _ModuleInfo = new Label() { AutoSize = true };
        ListBox _Revisions = new ListBox() { Width = 300 };
        Label _Status = new Label() { AutoSize = true };

        public Form1()
        {
            this.Text = "Firmware Update";
            this._FM = new FileManager();
            this._ModuleData = new ModuleData(this._FM);

            Button scan = new Button() { Text = "Scan" };
            Button update = new Button() { Text = "Update" };
            scan.Click += Scan_Click;
            update.Click += Update_Click;
            this._Offline.CheckedChanged += Offline_CheckedChanged;

            AddControls(this, this._Port, this._ListInfo, this._ModuleList, this._Offline, this._Port, scan, this._ModuleInfo, this._Revisions, update, this._Status);
            // Shows whatever ModuleData loaded when it was built. DateStamp is null when no list
            // was found.
            ShowList();
        }

        // Shared with the recovery window: fills the port list, lays the controls out top down
        internal static void AddControls(Form form, ComboBox port, params Control[] controls)
        {
            // Port names are read once, when the window is built, so a port that appears later
            // needs a new window.
            port.Items.AddRange(SerialPort.GetPortNames());
            if (port.Items.Count > 0)
                port.SelectedIndex = 0;

            FlowLayoutPanel panel = new FlowLayoutPanel() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            panel.Controls.AddRange(controls);
            form.Controls.Add(panel);
            form.Size = new System.Drawing.Size(360, 520);
        }

        internal static void SetStatus(Label label, string status)
        {
            // BeginInvoke posts the change to the UI thread and returns at once, so a worker
            // reporting progress never waits for the window. The label's handle must already
            // exist.
            label.BeginInvoke(new MethodInvoker(delegate { label.Text = status; }));
        }

        // Runs a job off the UI thread, an error ends in the status line
        internal static void Run(Label status, ThreadStart job)
        {
            // An exception thrown by the job is shown as its message instead of ending the
            // process.
            Thread t = new Thread(delegate ()
            {
                try
                {
                    job();
                }
                catch (Exception ex)
                {
                    SetStatus(status, ex.Message);
                }
            });
            // A background thread does not keep the process alive once the windows close.
            t.IsBackground = true;
            t.Start();
        }

        void Status(string status)
        {
            SetStatus(this._Status, status);
        }

        void ShowList()
        {
            if (this._ModuleData.DateStamp != null)
                this._ListInfo.Text = "Module list of " + this._ModuleData.DateStamp;
            else
                this._ListInfo.Text = "No module list loaded";
            // Clearing first keeps a reload from Offline_CheckedChanged from duplicating entries.
            this._ModuleList.Items.Clear();
            this._ModuleList.Items.AddRange(this._ModuleData.Modules.ToArray());
        }

        void Offline_CheckedChanged(object sender, EventArgs e)
        {
            if (this._Offline.Checked)
            {
                FolderBrowserDialog dialog = new FolderBrowserDialog();
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    // Unchecking here raises CheckedChanged again. That nested call takes the else
                    // branch, switches back to online mode and reloads the list before this
                    // return.
                    this._Offline.Checked = false;
                    return;
                }
                // The chosen folder is passed with a trailing separator, the same form as the
                // tests' server folder path.
                this._FM.SetOfflineMode(dialog.SelectedPath + Path.DirectorySeparatorChar);
            }
            else
                this._FM.SetOnlineMode();

            this._ModuleData.Load();
            ShowList();
        }

        void Scan_Click(object sender, EventArgs e)
        {
            // The port name is read here on the UI thread, because the job below must not touch
            // the combo box.
            string port = this._Port.Text;
            Run(this._Status, delegate ()
            {
                ComTools ct = new ComTools();
                ct.OnStatusUpdate += Status;
                ScanResult res = ct.ScanBaudModule(port);
                // On failure ComTools has already posted its own status, such as "No Module
                // found". The previous scan result stays in place.
                if (!res.success)
                    return;

                this._Scan = res;
                // For an unknown ID, GetByID gives a module with an empty revision list rather
                // than null, as the tests show.
                this._Module = this._ModuleData.GetByID(res.ModuleID);
                // Invoke waits for the UI thread, so the controls are filled before "Module found"
                // is posted.
                this.Invoke(new MethodInvoker(delegate ()
                {
                    this._ModuleInfo.Text = String.Format("{0}\nFirmware revision {1} at {2}bps", this._Module.Description, res.FWRev, res.BaudRate);
                    this._Revisions.DataSource = this._Module.FirmwareRevisions;
                }));
                Status("Module found");
            });
        }

        void Update_Click(object sender, EventArgs e)
        {
            string port = this._Port.Text;
            // Everything the job needs is copied here on the UI thread, so a later scan cannot
            // alter an update already running.
            FirmwareRev rev = this._Revisions.SelectedItem as FirmwareRev;
            Module module = this._Module;
            ScanResult scan = this._Scan;
            if (rev == null)
                return;

            Run(this._Status, delegate ()
            {
                byte[] data = this._FM.GetFile(rev.FileName);
                if (data == null)
                {
                    Status("File not found: " + rev.FileName);
                    return;
                }

                // The module ID and baud rate come from the last scan.
                FWTools fw = new FWTools(port, scan.ModuleID, scan.BaudRate);
                fw.OnStatusUpdate += Status;
                try
                {
                    BootLoaderVer bl = fw.StartBootloader();
                    // An old bootloader is first replaced with the module's bootloader image.
                    // Modules without one, like 67 in the test data, stop here.
                    if (bl == BootLoaderVer.BL_Old)
                    {
                        byte[] loader = module.Bootloader == null ? null : this._FM.GetFile(module.Bootloader);
                        if (loader == null)
                        {
                            Status("No bootloader file for this module");
                            return;
                        }
                        bl = fw.UpdateBootloader(loader);
                    }

                    // The upload goes ahead only when the bootloader reports BL_New, either at
                    // once or after the replacement. Any other answer is shown and the job ends.
                    if (bl != BootLoaderVer.BL_New)
                    {
                        Status("Bootloader answer: " + bl);
                        return;
                    }
                    fw.UploadXmodemBL102(data);
                    Status("Update done");
                }
                finally
                {
                    // Stop runs on every exit, including early returns and exceptions.
                    fw.Stop();
                }
            });
        }
    }
}
