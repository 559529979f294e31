/*
 * FormatInfo ties converters to the format element. FormatDef sends a full definition: header,
 * version, field and key counts, lengths, inheritance base, format ID, text, an optional
 * representation block, printer properties, fields, keys and select/omit rules, then advances.
 * FormatName sends only the name. The counts sent before the bodies are what Read hands to the
 * collections to size their loops.
 */
using System;
using System.Xml;
using System.Collections.Specialized;

using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink {
	abstract class FormatInfo : XmlElementConverter {
		protected static DataGate.Common.FormatElement name = new FormatElement();

		public FormatInfo(XmlNode container) : base(container, name) { }

		/// <summary>
		/// Appends a new format element carrying the given name to the container, apart from any
		/// current element of an instance.
		/// </summary>
		public static void CreateElement(XmlElement container, string nameAttr) {
			XmlDocument doc = container.OwnerDocument;
			XmlElement format = doc.CreateElement( name.LocalName, name.NamespaceURI);
			container.AppendChild(format);
			format.SetAttribute("name", nameAttr);
		}
	}

	class FormatDef : FormatInfo {
		int fmtLength;
		bool bRefFileDefined;
		int keyLength;

		public FormatDef(XmlNode container) : this(container, false) { }
		public FormatDef(XmlNode container, bool bRefFileDefined) : base(container) { this.bRefFileDefined = bRefFileDefined; }

		#region Properties & Enums
		[Flags]
		public enum BIRep {
			MSBF   = 0x00000001,
			SIGNED = 0x00000002
		}

		/// <summary>
		/// Sent as a 32-bit value; on read, any value other than as400 is mapped to ascii.
		/// </summary>
		public enum ZPRep : uint {
			as400 = 0x2800FDFD,
			ascii = 0x2880CD37
		}

		/// <summary>
		/// Computed once and cached, but because zero counts as not yet computed, a zero-length
		/// format is recomputed on every access.
		/// </summary>
		public int FormatLength {
			get {
				if (fmtLength == 0 && Element != null) {
					FormatFieldsCollection fmtFields = new FormatFieldsCollection(Element, 0);
					fmtLength = fmtFields.Length;
				}
				return fmtLength;
			}
		}
		public int KeyLength   {
			get {
				if (keyLength == 0 && Element != null) {
					FormatKeysCollection fmtKeys = new FormatKeysCollection(Element, 0);
					keyLength = fmtKeys.Length;
				}
				return keyLength;
			}
		}
		#endregion

		#region FileDefinition member functions

		public override void Write(DataLink dl) {
			FileDefHeader fileDefHeader = new FileDefHeader(); fileDefHeader.Write(dl);
			FileDefVersion fileDefVersion = new FileDefVersion(Element,1,0,2,0); fileDefVersion.Write(dl);
			FormatFieldsCollection fmtFields = new FormatFieldsCollection(Element, 0, bRefFileDefined);
			FormatKeysCollection fmtKeys = new FormatKeysCollection(Element, 0);
			dl.PutShort(fmtFields.Count);
			dl.PutShort(fmtKeys.Count);
			// Both lengths are summed from the XML here; Read reads them into locals only.
			dl.PutShort(fmtFields.Length);dl.PutShort(fmtKeys.Length);
			// fieldInheritenceBase defaults to -1, and Read restores the attribute only when the
			// value is above -1.
			dl.PutShort(short.Parse(GetAttribute("fieldInheritenceBase", "-1")));
			FileDefFormatID fmtId = new FileDefFormatID(GetAttribute("formatID", FileDefFormatID.DftFmtID));
			fmtId.Write(dl);
			FileDefText text = new FileDefText(Element, txtElemName);
			text.Write(dl);
			// The representation block is sent only if one of its four attributes is non-empty;
			// otherwise a single 0 byte stands in its place.
			bool moreInfo = GetAttribute("defaultBlank") != String.Empty || GetAttribute("biRepMSBF") != String.Empty || GetAttribute("biRepSigned") != String.Empty || GetAttribute("zpRep") != String.Empty;
			dl.PutByte(moreInfo ? 1 : 0);
			if (moreInfo) {
				// Missing values default to ascii, false, false and 32. For example, biRepMSBF
				// true with biRepSigned false gives a byte of 0x01.
				string xmlZPRep = GetAttribute("zpRep", "ascii");
				ZPRep zprep = (ZPRep)(xmlZPRep == "as400" ? ZPRep.as400 : ZPRep.ascii);
				dl.PutLong((int)zprep);
				BitVector32 biRep = new BitVector32(0);
				biRep[(int)BIRep.MSBF] = GetXsdBooleanAttribute("biRepMSBF", false);
				biRep[(int)BIRep.SIGNED] = GetXsdBooleanAttribute("biRepSigned", false);
				dl.PutByte(biRep.Data);
				dl.PutByte(byte.Parse(GetAttribute("defaultBlank", "32")));
			}
			PrintProps printerProps = new PrintProps(Element); printerProps.Write(dl);
			fmtFields.Write(dl);
			fmtKeys.Write(dl);
			SelOmitCollection selectrAndOmit = new SelOmitCollection(Element);
			selectrAndOmit.Write(dl);								 	// finally	the select and omit rules.
			NextElement();
		}

		public override void Read(DataLink dl) {
			FileDefHeader fileDefHeader = new FileDefHeader(); fileDefHeader.Read(dl);
			FileDefVersion fileDefVersion = new FileDefVersion(Element); fileDefVersion.Read(dl);
			FormatFieldsCollection fmtFields = new FormatFieldsCollection(Element, dl.GetShort(), bRefFileDefined);
			FormatKeysCollection   fmtKeys   = new FormatKeysCollection(Element, dl.GetShort());
			int fmtLength = dl.GetShort();
			int keyLength = dl.GetShort();
			short fieldInheritenceBase = (short) dl.GetShort();
			if (fieldInheritenceBase > -1) SetAttribute("fieldInheritenceBase", fieldInheritenceBase);
			FileDefFormatID fmtId = new FileDefFormatID(); fmtId.Read(dl);
			// The "*basefmt" format does not get a formatID attribute.
			if (Element.GetAttribute("name") != "*basefmt") SetAttribute("formatID", fmtId);
			FileDefText text = new FileDefText(Element, txtElemName);
			text.Read(dl);
			if (dl.GetByte() != 0) {
				ZPRep zprep = (ZPRep)dl.GetLong();
				string xmlZPRep = zprep == ZPRep.as400 ? "as400" : "ascii";
				SetAttribute("zpRep", xmlZPRep);
				BitVector32 biRep = new BitVector32(dl.GetByte());
				SetAttribute("biRepMSBF", biRep[(int)BIRep.MSBF] ? XsdTrue : XsdFalse);
				SetAttribute("biRepSigned", biRep[(int)BIRep.SIGNED] ? XsdTrue : XsdFalse);
				SetAttribute("defaultBlank", dl.GetByte());
			}
			PrintProps printerProps = new PrintProps(Element); printerProps.Read(dl);
			// This order must match Write: fields, then keys, then rules.
			fmtFields.Read(dl);		// then the field offsets
			fmtKeys.Read(dl);		// then the key defs.
			SelOmitCollection selectrAndOmit = new SelOmitCollection(Element);
			selectrAndOmit.Read(dl);	// finally the select and omit rules.
			NextElement();
		}
		#endregion

		static DataGate.Common.TextElement txtElemName = new DataGate.Common.TextElement(FormatInfo.name.NamespaceURI);
	}

	/// <summary>
	/// Converts only a format's name. Write advances to the next format and Read creates a new
	/// element on each call.
	/// </summary>
	class FormatName : FormatInfo {

		public FormatName(XmlNode container) : base(container) { }

		#region FileDefinition member functions

		public override void Write(DataLink dl) {
			PersistStrWrap fmtName = new PersistStrWrap(GetAttribute("name"));
			fmtName.Write(dl);
			NextElement();
		}

		public override void Read(DataLink dl) {
			CreateElement();
			PersistStrWrap fmtName = new PersistStrWrap(); fmtName.Read(dl);
			SetAttribute("name", fmtName);
		}
		#endregion
	}
}
