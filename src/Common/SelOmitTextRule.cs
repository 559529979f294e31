/*
 * Holds the expression text of one text rule. The text is read lazily from its element's text
 * attribute, and CreateElement writes it back to a new element. Length is the number of characters
 * in the text.
 */
namespace CYRIVO.DataGate.Common
{
    using System.Xml;

    /// <summary>
    /// A select/omit rule given as an expression text (see <see cref="Expression"/>), kept in the
    /// text attribute.
    /// </summary>
    internal class SelOmitTextRule : SelOmitRuleBase
    {
        string m_text;

        public SelOmitTextRule(XmlNode container)
            : base(container, s_name)
        {
        }

        public string Text
        {
            get
            {
                if (m_text == null)
                {
                    // Without an element the empty string is returned but not cached, so this
                    // check runs again on each read.
                    if (this.Element == null)
                        return string.Empty;
                    m_text = GetAttribute(SelOmitTextRuleElement.TxtAtt);
                }
                return m_text;
            }
            protected set { m_text = value; }
        }

        public override int Length
        {
            get { return Text.Length; }
        }

        public override XmlElement CreateElement(XmlElementConverter parent)
        {
            // Text is fetched first, while Element still refers to the element it was read from;
            // the new element then gets that value.
            string text = Text;
            this.Parent = parent.Element;
            this.CreateElement(false);
            SetAttribute(SelOmitTextRuleElement.TxtAtt, text);
            return this.Element;
        }

        private static readonly SelOmitTextRuleElement s_name = new SelOmitTextRuleElement();
    }
}
