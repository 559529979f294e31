/*
 * Converts a format's select/omit rules as a rule-count short followed by each rule. Read creates
 * the element only when the count is positive.
 */
using System.Xml;

namespace CYRIVO.DataGate.DataLink {
	internal class SelOmitCollection : XmlElementConverter {

		public SelOmitCollection(XmlNode container) : base(container, name) { }

		public override void Write(DataLink dl) {
			dl.PutShort(GetChildCount("rule", "http://schema.example/DataGate/Format"));
			SelOmitRuleInfo selOmitRule = new SelOmitRuleInfo(Element);
			// SelOmitRuleInfo.Write advances to the next rule, which ends this loop.
			while (selOmitRule.Element != null)
				selOmitRule.Write(dl);
		}

		public override void Read(DataLink dl) {
			int ruleCount = dl.GetShort();
			if (ruleCount > 0) {
				CreateElement();
				SelOmitRuleInfo selOmitRule = new SelOmitRuleInfo(Element);
				for (int i = 0; i < ruleCount; i++)
					selOmitRule.Read(dl);
			}
		}

		static DataGate.Common.SelOmitElement name = new DataGate.Common.SelOmitElement();
	}
}
