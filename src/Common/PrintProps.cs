/*
 * Maps a print-properties element whose attributes are named after the PropsBits members. Page
 * start and end are booleans, while height, width and the two skip values are integers. The
 * dictionary is filled lazily and holds only the attributes present on the element. CreateElement
 * writes back exactly the dictionary's entries, so a property absent on reading stays absent on
 * writing.
 */
namespace CYRIVO.DataGate.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    internal class PrintProps : XmlElementConverter
    {
        /// <summary>
        /// The member names double as XML attribute names, both when reading and when writing, so
        /// renaming a member changes the attribute it maps to.
        /// </summary>
        [Flags]
        public enum PropsBits
        {
            startPage = 0x1,
            endPage = 0x2,
            height = 0x4,
            width = 0x8,
            skipToBefore = 0x10,
            skipToAfter = 0x20
        }

        public PrintProps(XmlNode container)
            : base(container, s_name)
        {
        }

        IDictionary<PropsBits, object> m_props;
        public IDictionary<PropsBits, object> Props
        {
            get
            {
                if (m_props == null)
                {
                    var props = new Dictionary<PrintProps.PropsBits, object>();
                    // With no element, the dictionary stays empty but is still cached.
                    if (this.Element != null)
                    {
                        foreach (PropsBits p in Enum.GetValues(typeof(PropsBits)).Cast<PropsBits>())
                        {
                            string s = p.ToString();
                            // An absent attribute gets no entry rather than a default value.
                            if (!Element.HasAttribute(s))
                                continue;
                            object val = null;
                            switch (p)
                            {
                                case PropsBits.startPage:
                                case PropsBits.endPage:
                                    val = GetXsdBooleanAttribute(s, false);
                                    break;
                                case PropsBits.height:
                                case PropsBits.width:
                                case PropsBits.skipToBefore:
                                case PropsBits.skipToAfter:
                                    // The fallback of 0 is passed for height, width and both skip
                                    // values.
                                    val = GetAttribute(s, 0);
                                    break;
                            }
                            // Guards against any member without a case in the switch, which leaves
                            // val null.
                            if (val != null)
                                props[p] = val;
                        }
                    }
                    m_props = props;
                }
                return m_props;
            }
            protected set { m_props = value; }
        }

        #region CreateElement

        public XmlElement CreateElement(XmlElementConverter parent)
        {
            this.Parent = parent.Element;
            // An empty dictionary means no element is created.
            if (this.Props.Any())
            {
                this.CreateElement(false);
                foreach (var p in this.Props.Keys)
                    SetAttribute(p.ToString(), this.Props[p]);
            }
            return this.Element;
        }
        #endregion

        private static readonly PrintPropertiesElement s_name = new PrintPropertiesElement();
    }
}
