/*
 * Converts key-info elements. Eight boolean attributes are packed into one flags byte, followed by
 * the key field name unless the separator bit is set. Write advances to the next sibling so a
 * caller can call it once per key, while Read creates a new element on each call.
 */
using System.Collections.Specialized;
using System.Xml;

using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink {
	internal class FormatKeyInfo : XmlElementConverter {

		public FormatKeyInfo(XmlNode container) : base(container, name) { }

		public override void Write(DataLink dl) {
			BitVector32 keyMisc = new BitVector32(0);

			// Each attribute sets one mask bit; for example, descending and signed true with the
			// rest false gives 0x05.
			keyMisc[keyDescending]	= GetXsdBooleanAttribute("descending",	 false);
			keyMisc[keyAbsvalue]	= GetXsdBooleanAttribute("absValue",	 false);
			keyMisc[keySigned]		= GetXsdBooleanAttribute("signed",		 false);
			keyMisc[keyUnsigned]	= GetXsdBooleanAttribute("unsigned",	 false);
			keyMisc[keyDigit]		= GetXsdBooleanAttribute("digit",		 false);
			keyMisc[keyZone]		= GetXsdBooleanAttribute("zone",		 false);
			keyMisc[keyAltSeq]		= GetXsdBooleanAttribute("altSeq",		 false);
			keyMisc[keySeparator]	= GetXsdBooleanAttribute("separator",	 false);

			dl.PutByte(keyMisc.Data);
			// Separator entries carry no name, and Read tests the same bit before it tries to read
			// one.
			if (!keyMisc[keySeparator]) {
				PersistStrWrap keyFieldName = new PersistStrWrap(GetAttribute("name"));
				keyFieldName.Write(dl);
			}

			NextElement();
		}

		public override void Read(DataLink dl) {
			CreateElement();
			BitVector32 keyMisc = new BitVector32(dl.GetByte());
			SetAttribute("descending",	keyMisc[keyDescending]	? XsdTrue : XsdFalse);
			SetAttribute("absValue",	keyMisc[keyAbsvalue]	? XsdTrue : XsdFalse);
			SetAttribute("signed",		keyMisc[keySigned]		? XsdTrue : XsdFalse);
			SetAttribute("unsigned",	keyMisc[keyUnsigned]	? XsdTrue : XsdFalse);
			SetAttribute("digit",		keyMisc[keyDigit]		? XsdTrue : XsdFalse);
			SetAttribute("zone",		keyMisc[keyZone]		? XsdTrue : XsdFalse);
			SetAttribute("altSeq",		keyMisc[keyAltSeq]		? XsdTrue : XsdFalse);
			SetAttribute("separator",	keyMisc[keySeparator]	? XsdTrue : XsdFalse);
			if (!keyMisc[keySeparator]) {
				PersistStrWrap keyFieldName = new PersistStrWrap();
				keyFieldName.Read(dl);
				SetAttribute("name", keyFieldName);
			}
		}

		/// <summary>
		/// One single-bit mask per attribute, filling all eight bits of the byte; separator is the
		/// high bit.
		/// </summary>
		const int keyDescending	= 0x01;
		const int keyAbsvalue	= 0x02;
		const int keySigned		= 0x04;
		const int keyUnsigned	= 0x08;
		const int keyDigit		= 0x10;
		const int keyZone		= 0x20;
		const int keyAltSeq		= 0x40;
		const int keySeparator	= 0x80;

		static DataGate.Common.FormatKeyInfoElement name = new FormatKeyInfoElement();
	}
}
