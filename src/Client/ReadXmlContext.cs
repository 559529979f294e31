/*
 * Records which parent libraries an XML import has already created, with every context copied from
 * another sharing that one record.
 */
using System.Collections.Generic;

namespace CYRIVO.DataGate.Client
{
    internal class ReadXmlContext : XmlContext
    {
        private readonly List<string> m_parentLibsCreated;

        public ReadXmlContext() : this(XmlOptions.Default, string.Empty, null)
        {
        }

        public ReadXmlContext(XmlOptions opts, string parent, XmlCancelEventHandler cb) : base(opts, parent, cb)
        {
            m_parentLibsCreated = new List<string>();
        }

        public ReadXmlContext(XmlOptions opts, ReadXmlContext copyee) : base(opts, copyee)
        {
            // Shares the copyee's list instead of copying it, so a library recorded through any
            // derived context is seen by all of them.
            m_parentLibsCreated = copyee.m_parentLibsCreated;
        }

        public ReadXmlContext(ReadXmlContext copyee) : base(copyee)
        {
            m_parentLibsCreated = copyee.m_parentLibsCreated;
        }

        public bool HasCreatedLib(string path)
        {
            // True when any recorded path begins with path, ignoring case; after recording
            // "A/B/C", asking for "a/b" also returns true.
            return m_parentLibsCreated.FindIndex(p => p.StartsWith(path, System.StringComparison.OrdinalIgnoreCase)) != -1;
        }

        public void LibCreated(string path)
        {
            m_parentLibsCreated.Add(path);
        }
    }
}
