/*
 * Holds the module catalogue parsed from ModuleData.xml, fetched through FileManager when a
 * ModuleData is constructed. Each Module carries an ID, description, optional bootloader file name
 * and its firmware updates as FirmwareRev entries. GetByID looks modules up, and Load can be
 * called again to re-read the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateVan
{
    public class FirmwareRev
    {
        public int rev;
        public string FileName;
        public string Description;
        public override string ToString()
        {
            return Description;
        }
    }

    class Module
    {
        public int ID;
        public string Description;
        public List<FirmwareRev> FirmwareRevisions = new List<FirmwareRev>();
        public string Bootloader;
        public override string ToString()
        {
            return String.Format("{0} : {1} updates:{2}", this.ID, this.Description, this.FirmwareRevisions.Count);
        }
    }



    class ModuleData
    {
        public string UpdateUrl;
        public string DateStamp;

        List<Module> _Modules = new List<Module>(); public List<Module> Modules { get { return _Modules; } }
        FileManager _FM;

        /// <summary>
        /// Returns the first match; an unknown ID gets a fresh placeholder not added to Modules, so
        /// 7 gives "Unknown module :7".
        /// </summary>
        public Module GetByID(int id)
        {
            var data = from x in _Modules where x.ID == id select x;
            if (data.Count() > 0)
                return data.First();
            else
            {
                Module m = new Module() { ID = id, Description = "Unknown module :" + id.ToString() };
                return m;
            }        

        }

        public ModuleData(FileManager FM)
        {
            this._FM = FM;

            this.Load();



        }

        /// <summary>
        /// A null file string leaves current data untouched. Missing elements or attributes throw
        /// NullReferenceException, and a non-numeric ID throws FormatException.
        /// </summary>
        public void Load()
        {
            string data = this._FM.GetFileString("ModuleData.xml");

            if (data != null)
            {

                System.Xml.XmlDocument xD = new System.Xml.XmlDocument();
                // With no resolver, external DTDs or entities are not fetched.
                xD.XmlResolver = null;
                xD.LoadXml(data);

                // Cleared only after the XML parsed, so malformed text keeps the old list, but a
                // later failure leaves it partly filled.
                this._Modules.Clear();

                var xRoot = xD.SelectSingleNode("ModuleList");
                this.UpdateUrl = xRoot.Attributes["UpdateURL"].Value;
                this.DateStamp = xRoot.Attributes["DateStamp"].Value;


                foreach (System.Xml.XmlNode node in xRoot.SelectNodes("Module"))
                {
                    Module m = new Module();

                    m.ID = int.Parse(node.SelectSingleNode("ID").InnerText);
                    m.Description = node.SelectSingleNode("Description").InnerText;
                    this._Modules.Add(m);

                    var xBootloader = node.SelectSingleNode("Bootloader");
                    if (xBootloader != null)
                    {
                        m.Bootloader = xBootloader.Attributes["File"].Value;
                    }
                    

                    // Matches Update elements at any depth below Available; rev is not set here.
                    foreach (System.Xml.XmlNode update in node.SelectNodes("Available//Update"))
                    {
                        FirmwareRev rev = new FirmwareRev();
                        rev.Description = update.Attributes["Description"].Value;
                        rev.FileName = update.Attributes["File"].Value;
                        m.FirmwareRevisions.Add(rev);



                    }


                }
            }

        }
    }
}
