/*
 * Maps a rectangle element with left, top, right and bottom integer attributes to and from a
 * Rectangle value. The value is parsed and cached on first access, and it can be replaced before
 * writing.
 */
namespace CYRIVO.DataGate.Common
{
    using System.Xml;

    internal class RectangleDef : XmlElementConverter
    {
        Rectangle? m_rectangle;
        public RectangleDef(XmlNode container)
            : base(container, s_name)
        {
        }

        public Rectangle Rectangle
        {
            get
            {
                if (m_rectangle == null)
                {
                    Rectangle rect = new Rectangle();
                    // The default rectangle is returned but not cached, so each read without an
                    // element yields a fresh default.
                    if (Element == null)
                        return rect;

                    // Each coordinate goes through XmlConvert.ToInt32, which throws on a value
                    // that is not an integer.
                    rect.Bottom = XmlConvert.ToInt32(GetAttribute("bottom"));

                    rect.Left = XmlConvert.ToInt32(GetAttribute("left"));

                    rect.Right = XmlConvert.ToInt32(GetAttribute("right"));

                    rect.Top = XmlConvert.ToInt32(GetAttribute("top"));

                    m_rectangle = rect;
                }
                return m_rectangle.Value;
            }
            set { m_rectangle = value; }
        }

        #region CreateElement

        public XmlElement CreateElement(XmlElementConverter parent)
        {
            this.Parent = parent.Element;
            this.CreateElement(false);
            // The getter is read four times. After the first read of an element the cached value
            // is reused, so the coordinates come from one parse.
            SetAttribute("left", this.Rectangle.Left);
            SetAttribute("top", this.Rectangle.Top);
            SetAttribute("right", this.Rectangle.Right);
            SetAttribute("bottom", this.Rectangle.Bottom);
            return this.Element;
        }
        #endregion

        static readonly RectangleElement s_name = new RectangleElement();
    }
}
