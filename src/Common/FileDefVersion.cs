/*
 * Writes a version-info element from a System.Version and tells whether that version is new enough
 * for SQL statements.
 */
namespace CYRIVO.DataGate.Common
{
    using System;
    using System.Xml;

    internal class FileDefVersion : XmlElementConverter
    {
        public FileDefVersion(XmlNode node, Version ver)
            : base(node, s_name)
        {
            this.Version = ver;
        }

        public bool doSqlStatement
        {
            // True from version 1.0.3 upward: 1.0.2 gives false, while 1.0.3 and 1.1.0 give true.
            // A two-part version such as 1.0 has Build -1 and gives false.
            get { return Version.Major > 1 || (Version.Major == 1 && (Version.Minor > 0 || Version.Build >= 3)); }
        }

        /// <summary>
        /// Hides the base class's Version member with this constructor-supplied value.
        /// </summary>
        public new Version Version { get; protected set; }

        public XmlElement CreateElement(XmlElementConverter parent)
        {
            this.Parent = parent.Element;
            this.CreateElement(true);
            // The four parts go to separate attributes. Build and Revision are -1 for a version
            // given with fewer parts.
            SetAttribute("version", Version.Major);
            SetAttribute("release", Version.Minor);
            SetAttribute("modification", Version.Build);
            SetAttribute("update", Version.Revision);
            return this.Element;
        }

        private static readonly VersionInfoElement s_name = new VersionInfoElement();
    }
}
