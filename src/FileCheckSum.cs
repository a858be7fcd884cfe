namespace Autoupdate
{
    /// <summary>
    /// One file of the update list.
    /// </summary>
    public class FileCheckSum
    {
        #region Fields.
        private string n_Path;
        private string n_Link;
        #endregion

        #region Properties.
        /// <summary>
        /// Where the file lands, relative to the folder autoupdate.
        /// </summary>
        public string Path
        {
            get { return n_Path; }
            set { n_Path = value; }
        }
        /// <summary>
        /// Appended to the server address to make the download address.
        /// </summary>
        public string Link
        {
            get { return n_Link; }
            set { n_Link = value; }
        }
        #endregion
    }
}
