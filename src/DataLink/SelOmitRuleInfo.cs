/*
 * Converts one select/omit rule: a type short (1 select, 2 omit) followed by a text or binary
 * body. Read reads the first body character: '<' means binary, which receives the length minus
 * that character; any other character is passed to the text rule with the full length.
 */
using System.Xml;

namespace CYRIVO.DataGate.DataLink
{
	internal class SelOmitRuleInfo : XmlElementConverter
	{
		public SelOmitRuleInfo(XmlNode container) : base(container, name) { }

		public override void Write(DataLink dl)
		{
			string strSelectType = GetAttribute("ruleType");
			// Any ruleType other than "omit", including a missing one, is sent as select.
			SelectType selectType = strSelectType == "omit" ? SelectType.omit : SelectType.select;
			dl.PutShort((short)selectType);

			XmlElementConverter selOmitRule;
			// Only the first child's local name decides whether the rule is text or binary.
			if (Element.FirstChild.LocalName == "textRule") {
				selOmitRule = new SelOmitTextRule(Element, '\0', 0);
			} else {
				selOmitRule = new SelOmitBinRule(Element, 0);
			}
			selOmitRule.Write(dl);

			NextElement();
		}

		public override void Read(DataLink dl)
		{
			CreateElement();
			var selectType = (SelectType)dl.GetShort();
			var strSelectType = selectType == SelectType.omit ? "omit" : "select";
			SetAttribute("ruleType", strSelectType);
			var cRuleData = dl.GetShort();
			// A zero-length body leaves only the ruleType attribute set.
			if (cRuleData == 0) return;
			var ruleChar = (char)dl.GetChar();
			XmlElementConverter selomitRule;
			if (ruleChar == '<') {
				selomitRule = new SelOmitBinRule(Element, cRuleData - 1);
			}
			else {
				selomitRule = new SelOmitTextRule(Element, ruleChar, cRuleData);
			}
			selomitRule.Read(dl);
		}

		private static DataGate.Common.SelOmitRuleElement name = new DataGate.Common.SelOmitRuleElement();

		private enum SelectType {
			select = 1,
			omit   = 2
		}
	}
}
