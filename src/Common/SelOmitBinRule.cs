namespace CYRIVO.DataGate.Common
{
    using System;
    using System.Xml;

    /// <summary>
    /// A binary select/omit rule: the bytes to test, kept base64 encoded in the binary attribute.
    /// </summary>
    internal class SelOmitBinRule : SelOmitRuleBase
    {
        byte[] m_bytes;

        public SelOmitBinRule(XmlNode container)
            : base(container, s_name)
        {
        }

        /// <summary>
        /// Without an element and without a value the rule has no bytes.
        /// </summary>
        public byte[] Bytes
        {
            get
            {
                if (m_bytes == null)
                {
                    if (this.Element == null)
                        return new byte[0];
                    m_bytes = Convert.FromBase64String(GetAttribute(SelOmitBinRuleElement.BinAtt));
                }
                return m_bytes;
            }
            protected set { m_bytes = value; }
        }

        public override int Length
        {
            get { return Bytes.Length; }
        }

        public override XmlElement CreateElement(XmlElementConverter parent)
        {
            byte[] bytes = Bytes;
            this.Parent = parent.Element;
            this.CreateElement(false);
            SetAttribute(SelOmitBinRuleElement.BinAtt, Convert.ToBase64String(bytes));
            return this.Element;
        }

        private static readonly SelOmitBinRuleElement s_name = new SelOmitBinRuleElement();
    }
}
