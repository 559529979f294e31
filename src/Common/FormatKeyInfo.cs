/*
 * Reads and writes one keyInfo element. Name and KeyUsage are read from the element on first
 * access and cached, and CreateElement writes them back as a new child of a parent converter.
 * KeyUsage starts from ASCEND and adds each flag whose boolean attribute is true. The s_flags
 * table pairs each flag with its attribute name and drives both reading and writing.
 */
namespace CYRIVO.DataGate.Common
{
    using System.Collections.Generic;
    using System.Xml;

    /// <summary>
    /// One keyInfo element of a format: the key field's name and its key usage flags, which are kept
    /// as one boolean attribute per flag.
    /// </summary>
    internal class FormatKeyInfo : XmlElementConverter
    {
        /// <summary>
        /// Null means the attribute has not been read yet; a set value takes the place of the
        /// element's value.
        /// </summary>
        string m_name;
        KeyUsages? m_keyUsage;

        public FormatKeyInfo(XmlNode container, XmlElement element)
            : base(container, element, s_name)
        {
        }

        /// <summary>
        /// A separator key has no field name.
        /// </summary>
        public string Name
        {
            get
            {
                if (m_name == null)
                {
                    // Returns without caching, so an element that is present later is still read.
                    if (this.Element == null)
                        return null;
                    m_name = GetAttribute(FormatKeyInfoElement.NmAttr);
                }
                return m_name;
            }
            protected set { m_name = value; }
        }

        public KeyUsages KeyUsage
        {
            get
            {
                if (m_keyUsage == null)
                {
                    if (this.Element == null)
                        return KeyUsages.ASCEND;
                    KeyUsages usage = KeyUsages.ASCEND;
                    // Example: DESCEND and SIGNED attributes true, all others false or absent,
                    // gives ASCEND | DESCEND | SIGNED.
                    foreach (var flag in s_flags)
                        if (GetXsdBooleanAttribute(flag.Value, false))
                            usage |= flag.Key;
                    m_keyUsage = usage;
                }
                return m_keyUsage.Value;
            }
            protected set { m_keyUsage = value; }
        }

        public XmlElement CreateElement(XmlElementConverter parent)
        {
            // Both values are read, and so cached, before Parent and the element change, so they
            // come from the element this object was built on.
            string name = this.Name;
            KeyUsages usage = this.KeyUsage;
            this.Parent = parent.Element;
            this.CreateElement(false);
            // A separator key writes no name attribute; any other key writes an empty name when it
            // has none.
            if ((usage & KeyUsages.SEPARATOR) == 0)
                SetAttribute(FormatKeyInfoElement.NmAttr, name ?? string.Empty);
            foreach (var flag in s_flags)
                SetAttribute(flag.Value, (usage & flag.Key) == flag.Key ? XsdTrue : XsdFalse);
            return this.Element;
        }

        private static readonly KeyValuePair<KeyUsages, string>[] s_flags = {
            new KeyValuePair<KeyUsages, string>(KeyUsages.DESCEND, FormatKeyInfoElement.DscAtt),
            new KeyValuePair<KeyUsages, string>(KeyUsages.ABSVALUE, FormatKeyInfoElement.AvAtt),
            new KeyValuePair<KeyUsages, string>(KeyUsages.SIGNED, FormatKeyInfoElement.SgnAtt),
            new KeyValuePair<KeyUsages, string>(KeyUsages.UNSIGNED, FormatKeyInfoElement.UnsAtt),
            new KeyValuePair<KeyUsages, string>(KeyUsages.DIGIT, FormatKeyInfoElement.DigAtt),
            new KeyValuePair<KeyUsages, string>(KeyUsages.ZONE, FormatKeyInfoElement.ZnAtt),
            new KeyValuePair<KeyUsages, string>(KeyUsages.ALTSEQ, FormatKeyInfoElement.AltAtt),
            new KeyValuePair<KeyUsages, string>(KeyUsages.SEPARATOR, FormatKeyInfoElement.SepAtt)
        };

        private static readonly FormatKeyInfoElement s_name = new FormatKeyInfoElement();
    }
}
