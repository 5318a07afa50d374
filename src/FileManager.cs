/*
 * Supplies named files as bytes or text, either downloaded from an online base with a local cached
 * copy or read only from a local folder, depending on the current mode. GetFile and GetFileString
 * dispatch on that mode; the remote readers save each download into private storage and fall back
 * to that saved copy when anything in the download-and-save step throws. Every path returns null
 * when no data can be had.
 */
using System;
using System.Net;
using System.IO;

namespace BrateVan
{
    class FileManager
    {
        /// <summary>
        /// File names are appended to these bases as is, so any separator must already be in the
        /// base or the name.
        /// </summary>
        private string _PrivateStorage;
        private string _OnlineStorage;

        public string GetSettingsFolder()
        {

            // Try common AppData folder
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\GarleVio\\FWU";

            // Create it if it doesnt exist
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            return dir;

        }

        private ConnectionMode _ConnectionMode = ConnectionMode.Online;

        public void SetOnlineMode()
        {
            // Only the mode changes; both storage strings keep their earlier values.
            _ConnectionMode = ConnectionMode.Online;
        }

        public void SetOfflineMode(string FileDir)
        {
            _ConnectionMode = ConnectionMode.Offline;
            _PrivateStorage = FileDir;
        }

        /// <summary>
        /// Only the storage for the given mode is set and the other stays null; in online mode the
        /// cache path is then just FileName, because concatenating null yields the name, so copies
        /// land relative to the working directory.
        /// </summary>
        public FileManager(ConnectionMode mode, string DataBase)
        {
            _ConnectionMode = mode;
            switch (_ConnectionMode)
            {
                case ConnectionMode.Offline:
                    _PrivateStorage = DataBase;
                    break;

                case ConnectionMode.Online:
                    _OnlineStorage = DataBase;
                    break;
            }
        }

        public FileManager()
        {

            // The mode keeps its Online default, with the settings folder as cache.
            _PrivateStorage = GetSettingsFolder();
            _OnlineStorage = "http://updates.fwu.example/fwu/";

        }

        private byte[] ReadRemoteFile(string FileName)
        {
            try
            {
                string URL = _OnlineStorage + FileName;


                WebClient client = new WebClient();
                byte[] res = client.DownloadData(URL);

                // If this write throws, the catch returns the previously cached copy instead of
                // the fresh download.
                File.WriteAllBytes(_PrivateStorage + FileName, res);

                return res;
            }
            catch
            {
                // Fileserver probably not reachable, use a local file
                if (File.Exists(_PrivateStorage + FileName))
                    return File.ReadAllBytes(_PrivateStorage + FileName);

                return null;
            }
        }
        private string ReadRemoteString(string FileName)
        {
            try
            {
                string URL = _OnlineStorage + FileName;


                WebClient client = new WebClient();
                // Same flow as ReadRemoteFile, but the response is decoded as text and cached with
                // WriteAllText.
                string res = client.DownloadString(URL);

                File.WriteAllText(_PrivateStorage + FileName, res);

                return res;
            }
            catch
            {
                // Fileserver probably not reachable, use a local file
                if (File.Exists(_PrivateStorage + FileName))
                    return File.ReadAllText(_PrivateStorage + FileName);

                return null;
            }

        }
        private byte[] ReadLocalFile(string FileName)
        {
            try
            {
                string file = _PrivateStorage + FileName;

                // A missing file and a read error both give null, so callers can't tell them
                // apart.
                if (File.Exists(file))
                    return File.ReadAllBytes(file);

                return null;
            }
            catch
            {
                return null;
            }
        }
        private string ReadLocalString(string FileName)
        {

            try
            {
                string file = _PrivateStorage + FileName;

                if (File.Exists(file))
                    return File.ReadAllText(file);

                return null;
            }
            catch
            {
                return null;
            }


        }

        public string GetFileString(string FileName)
        {
            switch (_ConnectionMode)
            {
                case ConnectionMode.Online:
                    return ReadRemoteString(FileName);

                case ConnectionMode.Offline:
                    return ReadLocalString(FileName);

                // Default case
                default:
                    return null;
            }
        }

        public byte[] GetFile(string FileName)
        {
            switch (this._ConnectionMode)
            {
                case ConnectionMode.Online:
                    return ReadRemoteFile(FileName);

                case ConnectionMode.Offline:
                    return ReadLocalFile(FileName);

                // Defaults
                default:
                    return null;
            }
        }

    }
}
