/*
 * Turns the rule elements under a selectOmit element into SelOmitRuleInfo objects and writes them
 * back out. RuleInfoList loads the child elements the first time it is read. CreateElement then
 * builds a new element only when that list has entries, and asks each rule in turn to write itself
 * beneath it.
 */
namespace CYRIVO.DataGate.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    /// <summary>
    /// The selectOmit element of a format and the rules read from it, in order.
    /// </summary>
    internal class SelOmitCollection : XmlElementConverter
    {
        List<SelOmitRuleInfo> m_rules;

        public SelOmitCollection(XmlNode container)
            : base(container, s_name)
        {
        }

        /// <summary>
        /// Derived classes can override this to build a different rule object for each child
        /// element. The default passes the collection's element as the container.
        /// </summary>
        protected virtual Func<XmlElement, SelOmitRuleInfo> RuleGen
        {
            get { return x => new SelOmitRuleInfo(this.Element, x); }
        }

        public List<SelOmitRuleInfo> RuleInfoList
        {
            get
            {
                // The list is loaded once and returned by reference, so changes a caller makes to
                // it are what CreateElement writes.
                if (m_rules == null)
                {
                    var list = GetChildren(SelOmitRuleElement.ElemName, FormatNamespace.NSpace);
                    // A null result caches an empty list, so the lookup isn't repeated.
                    if (list == null)
                        m_rules = new List<SelOmitRuleInfo>();
                    else
                        m_rules = list.OfType<XmlElement>()
                            .Select(x => RuleGen(x))
                            .ToList();
                }
                return m_rules;
            }
            protected set { m_rules = value; }
        }

        public XmlElement CreateElement(XmlElementConverter parent)
        {
            this.Parent = parent.Element;
            // Without rules no selectOmit element is written.
            if (this.RuleInfoList.Any())
            {
                this.CreateElement(false);
                foreach (var rule in this.RuleInfoList)
                    rule.CreateElement(this);
            }
            return this.Element;
        }

        private static readonly SelOmitElement s_name = new SelOmitElement();
    }
}
