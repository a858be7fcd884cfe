/*
 * Parses a dotted three-part version string into major, minor and build integers and writes them
 * back out in the same dotted form.
 */
using System;

namespace Autoupdate
{
    internal class Version
    {
        private int n_MajorVersion = 0;
        private int n_MinorVersion;
        private int n_Build;

        internal Version(string versionString)
        {
            string[] versionNumber = versionString.Split('.');
            if (versionNumber.Length == 3)
            {
                // A part that TryParse rejects becomes zero, so "1.x.3" gives 1.0.3.
                int.TryParse(versionNumber[0], out n_MajorVersion);
                int.TryParse(versionNumber[1], out n_MinorVersion);
                int.TryParse(versionNumber[2], out n_Build);
            }
        }

        public override string ToString()
        {
            return n_MajorVersion + "." + n_MinorVersion + "." + n_Build;
        }

        #region Properties

        internal int MajorVersion
        {
            get { return n_MajorVersion; }
        }

        internal int MinorVersion
        {
            get { return n_MinorVersion; }
        }

        internal int Build
        {
            get { return n_Build; }
        }
        #endregion
    }
}
