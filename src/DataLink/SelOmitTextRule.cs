/*
 * Converts a text select/omit rule. It is sent as a length of the character count plus one, the
 * characters, and a zero terminator; for "A=B" that is 4, 'A', '=', 'B', 0.
 */
using System.Xml;

using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink {

	internal class SelOmitTextRule : XmlElementConverter {
		char firstChar;
		int lRuleData;

		public SelOmitTextRule(XmlNode container, char firstChar, int cChars) : base(container, name) { this.firstChar = firstChar; lRuleData = cChars; }

		#region FileDefinition member functions

		public override void Write(DataLink dl) {
			string xml = GetAttribute("text");
			dl.PutShort(xml.Length + 1);
			dl.PutChars(xml.ToCharArray(), 0, xml.Length);
			dl.PutChar(0);
			NextElement();
		}

		public override void Read(DataLink dl) {
			CreateElement();
			// The first character was already read by SelOmitRuleInfo. The rest are read after it,
			// and the last one, the terminator, is dropped, so length 4 keeps 3 characters.
			char[] ruleData = new char[lRuleData];
			ruleData[0] = firstChar;
			dl.GetChars(ruleData, 1, ruleData.Length - 1);
			SetAttribute("text", new string(ruleData, 0, ruleData.Length - 1));
		}

		#endregion

		static DataGate.Common.SelOmitTextRuleElement name = new SelOmitTextRuleElement();
	}
}
