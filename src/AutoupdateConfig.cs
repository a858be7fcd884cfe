using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Autoupdate
{
    /// <summary>
    /// The update settings, read from the settings file AutoupdateConfig.xml.
    /// </summary>
    public class AutoupdateConfig
    {
        #region Fields.
        private string n_Server;
        private List<FileCheckSum> n_Files = new List<FileCheckSum>();
        #endregion

        #region Functions.
        /// <summary>
        /// Reads the settings file with XmlSerializer.
        /// </summary>
        public static AutoupdateConfig Load(string fileName)
        {
            using (FileStream stream = File.OpenRead(fileName))
            {
                return (AutoupdateConfig)new XmlSerializer(typeof(AutoupdateConfig)).Deserialize(stream);
            }
        }
        #endregion

        #region Properties.
        /// <summary>
        /// Base address of the update server, for example http://127.0.0.1:8000/.
        /// </summary>
        public string Server
        {
            get { return n_Server; }
            set { n_Server = value; }
        }
        /// <summary>
        /// The files to download, in order.
        /// </summary>
        public List<FileCheckSum> Files
        {
            get { return n_Files; }
            set { n_Files = value; }
        }
        #endregion
    }
}
