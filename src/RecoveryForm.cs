/*
 * Updates a module that answers only as a bootloader. Connect waits on the chosen port at 115200
 * baud, reads the real module ID from the bootloader and shows that module's revisions, then
 * Update uploads the chosen image. The open FWTools connection is kept in _FW between the two
 * clicks, and whichever step takes it over is the one that stops it. Both jobs run through
 * Form1.Run, so errors end in the status line.
 */
using System;
using System.Windows.Forms;

namespace BrateVan
{
    // Recovery window: for a module left in its bootloader, e.g. after an interrupted update
    class RecoveryForm : Form
    {
        FileManager _FM;
        ModuleData _ModuleData;
        /// <summary>
        /// Non-null only after a successful connect, until an update takes it over or a new connect
        /// stops it.
        /// </summary>
        FWTools _FW;

        ComboBox _Port = new ComboBox();
        Label _ModuleInfo = new Label() { AutoSize = true };
        ListBox _Revisions = new ListBox() { Width = 300 };
        Label _Status = new Label() { AutoSize = true };

        public RecoveryForm()
        {
            this.Text = "Firmware Recovery";
            this._FM = new FileManager();
            this._ModuleData = new ModuleData(this._FM);

            Button connect = new Button() { Text = "Connect" };
            Button update = new Button() { Text = "Update" };
            connect.Click += Connect_Click;
            update.Click += Update_Click;

            Form1.AddControls(this, this._Port, this._Port, connect, this._ModuleInfo, this._Revisions, update, this._Status);
        }

        void Status(string status)
        {
            Form1.SetStatus(this._Status, status);
        }

        void Connect_Click(object sender, EventArgs e)
        {
            string port = this._Port.Text;
            // Connecting again releases the port of the last connect
            if (this._FW != null)
                this._FW.Stop();
            // Cleared before the job starts, so an Update click during the connect cannot pick up
            // the old, stopped connection.
            this._FW = null;
            Form1.Run(this._Status, delegate ()
            {
                // The ID passed here is replaced by BootloaderUpdateModuleID below; the tests read
                // 67 back this way.
                FWTools fw = new FWTools(port, 0, 115200);
                fw.OnStatusUpdate += Status;
                try
                {
                    if (fw.WaitForBootloader(true) != BootLoaderVer.BL_New)
                    {
                        fw.Stop();
                        Status("No bootloader answered");
                        return;
                    }

                    fw.BootloaderUpdateModuleID();
                    Module module = this._ModuleData.GetByID(fw.ModuleID);
                    this.Invoke(new MethodInvoker(delegate ()
                    {
                        this._ModuleInfo.Text = module.Description;
                        this._Revisions.DataSource = module.FirmwareRevisions;
                    }));
                    // Set only after the list is filled, so Update never gets a connection without
                    // matching revisions shown.
                    this._FW = fw;
                }
                catch
                {
                    // The failed connection is stopped before the exception goes on to Run, which
                    // shows its message.
                    fw.Stop();
                    throw;
                }
                Status("Bootloader connected");
            });
        }

        void Update_Click(object sender, EventArgs e)
        {
            FirmwareRev rev = this._Revisions.SelectedItem as FirmwareRev;
            FWTools fw = this._FW;
            if (rev == null || fw == null)
                return;

            // Taking the connection out of the field makes a second Update click return early
            // instead of reusing a port this job will stop.
            this._FW = null;
            Form1.Run(this._Status, delegate ()
            {
                try
                {
                    byte[] data = this._FM.GetFile(rev.FileName);
                    if (data == null)
                    {
                        Status("File not found: " + rev.FileName);
                        return;
                    }
                    fw.UploadXmodemBL102(data);
                    Status("Update done");
                }
                finally
                {
                    // Stopped even when the file is missing, so the user then has to connect
                    // again.
                    fw.Stop();
                }
            });
        }
    }
}
