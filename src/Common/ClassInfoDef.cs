/*
 * Maps a class-info element with four attributes (library type, class ID or type name, library
 * name and encoded property data) to and from XML. Each value is read lazily from the element and
 * cached. Without an element each getter gives a default and caches nothing. CreateElement writes
 * all four attributes back in one pass.
 */
namespace CYRIVO.DataGate.Common
{
    using System.Xml;

    internal class ClassInfoDef : XmlElementConverter
    {
        ApxLibraryTypes? m_libType;
        string m_clsidOrType;
        string m_libName;
        string m_propData;

        public ClassInfoDef(XmlNode container)
            : base(container, s_name)
        {
        }

        public ApxLibraryTypes LibraryType
        {
            get
            {
                if (m_libType == null)
                {
                    // The default is returned without caching, so a later read still parses the
                    // attribute if an element is present.
                    if (this.Element == null)
                        return ApxLibraryTypes.Undefined;
                    // XmlConvert.ToInt32 throws on a value that is not an integer. Values outside
                    // 0–255 keep only their low byte through the byte cast, so 257 is read as 1.
                    int val = XmlConvert.ToInt32(GetAttribute("libType"));
                    // The byte cast comes before the enum conversion, and CreateElement writes the
                    // value back through the same byte cast.
                    m_libType = (ApxLibraryTypes)(byte)val;
                }
                return m_libType.Value;
            }
            protected set { m_libType = value; }
        }

        public string ClsidOrType
        {
            get
            {
                if (m_clsidOrType == null)
                {
                    if (this.Element == null)
                        return string.Empty;
                    m_clsidOrType = GetAttribute("clsID");
                }
                return m_clsidOrType;
            }
            protected set { m_clsidOrType = value; }
        }

        public string LibName
        {
            get
            {
                if (m_libName == null)
                {
                    if (this.Element == null)
                        return string.Empty;
                    m_libName = GetAttribute("libName");
                }
                return m_libName;
            }
            protected set { m_libName = value; }
        }

        public string EncodedPropData
        {
            get
            {
                if (m_propData == null)
                {
                    if (this.Element == null)
                        return string.Empty;
                    m_propData = GetAttribute("propData");
                }
                return m_propData;
            }
            protected set { m_propData = value; }
        }

        #region CreateElement

        /// <summary>
        /// All four getters run here, so an element that was never read is still copied attribute
        /// by attribute into the new element.
        /// </summary>
        public XmlElement CreateElement(XmlElementConverter parent)
        {
            this.Parent = parent.Element;
            this.CreateElement(false);
            SetAttribute("libType", (int)(byte)this.LibraryType);
            SetAttribute("clsID", this.ClsidOrType);
            SetAttribute("libName", this.LibName);
            SetAttribute("propData", this.EncodedPropData);
            return this.Element;
        }
        #endregion

        static readonly ClassInfoElement s_name = new ClassInfoElement();
    }
}
