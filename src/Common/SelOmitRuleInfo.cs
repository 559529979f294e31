namespace CYRIVO.DataGate.Common
{
    using System;
    using System.Xml;

    /// <summary>
    /// One rule of a format's select/omit list: select or omit, and a binary or a text rule.
    /// </summary>
    internal class SelOmitRuleInfo : XmlElementConverter
    {
        /// <summary>
        /// The values go on the wire as a short.
        /// </summary>
        public enum SelectType
        {
            select = 1,
            omit = 2
        }

        SelectType? m_type;
        bool? m_isTextRule;
        SelOmitRuleBase m_rule;

        public SelOmitRuleInfo(XmlNode container, XmlElement element)
            : base(container, element, s_name)
        {
        }

        protected virtual Func<SelOmitRuleBase> BinRuleGen
        {
            get { return () => new SelOmitBinRule(this.Element); }
        }

        protected virtual Func<SelOmitRuleBase> TextRuleGen
        {
            get { return () => new SelOmitTextRule(this.Element); }
        }

        /// <summary>
        /// A missing or unknown ruleType reads as select.
        /// </summary>
        public SelectType Type
        {
            get
            {
                if (m_type == null)
                {
                    if (this.Element == null)
                        return SelectType.select;
                    m_type = GetAttribute(SelOmitRuleElement.RtAtt) == SelOmitRuleElement.RtAttOmit
                        ? SelectType.omit
                        : SelectType.select;
                }
                return m_type.Value;
            }
            protected set { m_type = value; }
        }

        /// <summary>
        /// True when the rule element holds a textRule child; otherwise the rule is binary.
        /// </summary>
        public bool IsTextRule
        {
            get
            {
                if (m_isTextRule == null)
                {
                    if (this.Element == null)
                        return false;
                    m_isTextRule = this.Element.GetChildElements(s_textRuleName).GetEnumerator().MoveNext();
                }
                return m_isTextRule.Value;
            }
            protected set { m_isTextRule = value; }
        }

        /// <summary>
        /// Built on first use by the generator that matches IsTextRule, so IsTextRule must be known
        /// (read or set) before the rule is asked for.
        /// </summary>
        public SelOmitRuleBase Rule
        {
            get
            {
                if (m_rule == null)
                    m_rule = IsTextRule ? TextRuleGen() : BinRuleGen();
                return m_rule;
            }
        }

        public XmlElement CreateElement(XmlElementConverter parent)
        {
            SelectType type = this.Type;
            SelOmitRuleBase rule = this.Rule;
            this.Parent = parent.Element;
            this.CreateElement(false);
            SetAttribute(SelOmitRuleElement.RtAtt, type == SelectType.omit ? SelOmitRuleElement.RtAttOmit : SelOmitRuleElement.RtAttSelect);
            rule.CreateElement(this);
            return this.Element;
        }

        private static readonly SelOmitRuleElement s_name = new SelOmitRuleElement();
        private static readonly SelOmitTextRuleElement s_textRuleName = new SelOmitTextRuleElement();
    }
}
