/*
 * Converts a binary select/omit rule, kept as base64 in the "binary" attribute. On the stream it
 * is a length short, then '<', the byte count as decimal digits, '|', and the raw bytes.
 */
using System;
using System.Xml;

using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink {

	internal class SelOmitBinRule : XmlElementConverter {
		int cBytes;

		public SelOmitBinRule(XmlNode container, int cBytes) : base(container, name) { this.cBytes = cBytes; }

		#region FileDefinition member functions

		public override void Write(DataLink dl) {
			byte[] ruleBytes = Convert.FromBase64String(GetAttribute("binary"));		// Any white space embedded in string
			string sCBytes = ruleBytes.Length.ToString();											// gets stripped (per convert docs).
			// Example: 3 bytes give the digit string "3", so the length is 2 + 1 + 3 = 6, covering
			// '<', '3', '|' and the 3 bytes.
			dl.PutShort(2 + sCBytes.Length + ruleBytes.Length);
			dl.PutChar('<');
			dl.PutChars(sCBytes.ToCharArray(), 0, sCBytes.Length);
			dl.PutChar('|');
			dl.PutBytes(ruleBytes, 0, ruleBytes.Length);
		}

		public override void Read(DataLink dl) {
			CreateElement();

			// The length and '<' have already been read by SelOmitRuleInfo, so cBytes starts at
			// the remaining count. For example, 5 leaves 3 after reading '3' and '|', with nCBytes
			// equal to 3.
			int nCBytes = 0;
			char nextChar = (char)dl.GetChar();
			--cBytes;
			while (nextChar != '|' && 0 < cBytes) {
				nCBytes = (nCBytes * 10) + (nextChar - '0');
				nextChar = (char)dl.GetChar();
				--cBytes;
			}
			byte[] ruleData = new Byte[cBytes];

			dl.GetBytes(ruleData, 0, ruleData.Length);
			// At most nCBytes of the bytes read are stored.
			SetAttribute("binary", Convert.ToBase64String(ruleData, 0, Math.Min(ruleData.Length, nCBytes)));
		}

		#endregion

		static DataGate.Common.SelOmitBinRuleElement name = new SelOmitBinRuleElement();
	}
}
