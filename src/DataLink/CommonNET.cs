/*
 * Converts a file definition (file info, its formats, their fields and keys, and select/omit
 * rules) to and from a DataLink byte stream. Each Net class subclasses a common definition class
 * and overrides its generator delegates so that every child object it creates is also a Net class,
 * which the private cast properties then rely on. Every Write emits values in exactly the order
 * its Read consumes them. Counts read early in a parent's Read are kept in fields and handed to
 * children through generator lambdas, so in each Read the counts must be read before the children
 * are built.
 */
using System;
using System.Xml;
using System.Linq;
using System.Collections.Generic;

using CYRIVO.DataGate.Common;
using FileType = CYRIVO.DataGate.Common.FileDefElement.FileType;

namespace CYRIVO.DataGate.DataLink
{
	/// <summary>
	/// One field's stream record: header, version, attributes, a short offset, a usage byte, then
	/// the derivation. Read fills the same members in the same order.
	/// </summary>
	internal class NetFormatField : FormatField, Serializeable
	{
		public NetFormatField(XmlNode parent, XmlElement element, int offset, bool bRefFileDefined) 
            : base(parent, element, offset, bRefFileDefined)
		{
		}

        #region FormatField overrides
        protected override Func<FormatFieldAttr> FieldAttrGen
        {
            get
            {
                // The attribute object receives true when the field has a derivation element or
                // when no reference file is in use, and false otherwise.
                return new Func<FormatFieldAttr>(() => new NetFormatFieldAttr(this.Element, this.Derivation?.Element != null || !this.HasRefFile));
            }
        }
        protected override Func<FileDefVersion> VersionGen
        {
            get
            {
                return new Func<FileDefVersion>(() => new NetFileDefVersion(this.Element, s_ver));
            }
        }
        protected override Func<DerivationElementConverter> DerivationGen
        {
            get
            {
                return new Func<DerivationElementConverter>(() => new NetDerivationElement(this.Element));
            }
        }
        #endregion

        /// <summary>
        /// These casts hold because the generator overrides above only ever create the Net types; a
        /// different generator would make them throw InvalidCastException.
        /// </summary>
        NetFileDefVersion NetVersion
        {
            get
            {
                return (NetFileDefVersion) Version;
            }
        }

        NetFormatFieldAttr NetFieldAttr
        {
            get
            {
                return (NetFormatFieldAttr)this.FieldAttr;
            }
        }

        NetDerivationElement NetDerivation
        {
            get
            {
                return (NetDerivationElement)Derivation;
            }
        }
        /// <summary>
        /// The order of steps here is the wire layout, and Read below depends on it step for step.
        /// </summary>
        public void Write(DataLink dl)
		{
			FileDefHeader fdh = new FileDefHeader();
            fdh.Write(dl);

			NetVersion.Write(dl);
			this.NetFieldAttr.Write(dl);

			dl.PutShort(Offset);

			dl.PutByte((int)FieldUsage);

			this.NetDerivation.Write(dl);
		}

		public void Read(DataLink dl)
		{
			FileDefHeader fdh = new FileDefHeader();
            fdh.Read(dl);

			NetVersion.Read(dl);
            this.NetFieldAttr.Read(dl);

			this.Offset = dl.GetShort();

            this.FieldUsage = (FieldUsages) dl.GetByte();

			this.NetDerivation.Read(dl);
		}
	}

	/// <summary>
	/// A key is one usage byte, optionally followed by a name string. The name is sent only when
	/// bit 128 of the usage is clear: usage 0x01 is followed by a name, while usage 0x81 is not.
	/// </summary>
	internal class NetFormatKeyInfo : FormatKeyInfo, Serializeable
	{
		public NetFormatKeyInfo(XmlNode container, XmlElement element) : base (container, element)
		{ }

		public void Write(DataLink dl)
		{
			dl.PutByte((int)this.KeyUsage);
			if((128 & (int)this.KeyUsage) == 0)
			{
				PersistStrWrap pStr_FieldName = new PersistStrWrap(Name);
				pStr_FieldName.Write(dl);
			}
		}

		public void Read(DataLink dl)
		{
			KeyUsage = (KeyUsages) dl.GetByte();
			// Uses the same bit 128 test as Write, so the name is read only when the writer sent
			// one.
			if((128 & (int)KeyUsage) == 0)
			{
				PersistStrWrap pStr_KeyName = new PersistStrWrap();
                pStr_KeyName.Read(dl);
				Name = pStr_KeyName.ToString();
			}
		}
	}

	/// <summary>
	/// No key count is written here. The count comes from the owning NetFormatDef header and
	/// arrives through the constructor.
	/// </summary>
	internal class NetFormatKeysCollection : FormatKeysCollection, Serializeable
    {
        private NetFormatDef ParentFormat { get; }
        private int KeysToRead { get; }

        public NetFormatKeysCollection(XmlNode container, NetFormatDef parentFormat, int cKeysToRead) 
            : base(container)
        {
            KeysToRead = cKeysToRead;
            this.ParentFormat = parentFormat;
        }

        /// <summary>
        /// Adds up the lengths of the parent format's fields that the keys name. Two keys over
        /// fields of length 6 and 4 give 10.
        /// </summary>
        protected override int QueryLength()
        {
            int iKeyLen = 0;

            foreach (FormatKeyInfo keyInfo in Keys)
            {
                FormatField field = ParentFormat.FieldCollection.GetFieldByName(keyInfo.Name);
                iKeyLen += field.Length;
            }

            return iKeyLen;
        }

        #region FormatKeyColleciton overrides
        protected override Func<XmlElement, FormatKeyInfo> KeyGen
        {
            get
            {
                return new Func<XmlElement, FormatKeyInfo>((x) => new NetFormatKeyInfo(this.Element, x));
            }
        }
        #endregion

        /// <summary>
        /// Writes the keys with no count in front, because the reader takes the count from the
        /// format header.
        /// </summary>
        public void Write(DataLink dl)
        {
            foreach (NetFormatKeyInfo key in Keys.Cast<NetFormatKeyInfo>())
                key.Write(dl);
        }

        public void Read(DataLink dl)
        {
            // A count of zero or less gives an empty key list and a length of 0, and nothing is
            // read from the stream.
            if (KeysToRead < 1)
            {
                Keys = new List<FormatKeyInfo>();
                Length = 0;
                return;
            }

            List<FormatKeyInfo> keysList = new List<FormatKeyInfo>(KeysToRead);

            for (int i = 0; i < KeysToRead; i++)
            {
                // The key is built with no XML element; its usage and name then come only from the
                // stream.
                NetFormatKeyInfo keyInfo = KeyGen(null) as NetFormatKeyInfo;
               
                keyInfo.Read(dl);    // this will give me the field name read off the wire

                keysList.Add(keyInfo);
            }
            
            Keys = keysList;
            
            // need to do this now, because I know key info
            Length = 0;
            // The total is computed by looking up field names, so the parent's field collection
            // must already be read. NetFormatDef.Read reads fields before keys for this reason.
            foreach (FormatKeyInfo keyInfo in Keys)
            {
                FormatField field = ParentFormat.FieldCollection.GetFieldByName(keyInfo.Name);
                if (field == null)
                {
                    // A key name that matches no field in the format means the stream is rejected
                    // with dgErBADSRC.
                    throw new dgException(dgErrorNumber.dgErBADSRC, new ArgumentOutOfRangeException("Name", keyInfo.Name, null));
                }
                Length += field.Length;
            }
        }
    }
    
	/// <summary>
	/// The field count is not written by this collection; NetFormatDef sends it in its header and
	/// passes it to the constructor.
	/// </summary>
	internal class NetFormatFieldsCollection : FormatFieldsCollection, Serializeable
	{
        private int FieldsToReadCount { get; }

        public NetFormatFieldsCollection(XmlNode container, int cFieldsToRead, bool bRefFileDefined) 
            : base(container, bRefFileDefined)
		{
            this.FieldsToReadCount = cFieldsToRead;
		}

        public NetFormatFieldsCollection(XmlNode container, int cFieldsToRead) : this(container, cFieldsToRead, false)
		{ }

        protected override Func<XmlElement, int, bool, FormatField> FieldGenerator
        {
            get
            {
                // Each generated field receives the offset chosen by the caller, which lets fields
                // be placed one after another.
                return new Func<XmlElement, int, bool, FormatField>((x, o, b) => new NetFormatField(this.Element, x, o, b));
            }
        }


        public void Write(DataLink dl)
		{
            foreach (NetFormatField field in Fields.Cast<NetFormatField>())
                field.Write(dl);
            
        }
		
		/// <summary>
		/// This is an iterator, so nothing is read until AddFields enumerates it. Each field is
		/// built with the collection's Length at the moment it is pulled, which makes that Length
		/// the field's starting offset.
		/// </summary>
		private IEnumerable<FormatField> ReadFields(DataLink dl)
		{
			for (int i = 0; i < FieldsToReadCount; i++) 
			{
                var field = FieldGenerator(this.Element, Length, HasRefFile) as NetFormatField;
				field.Read(dl);			
				yield return field;
			}
		}

		public void Read(DataLink dl)
		{
			Length = 0;   // AddFields() will create a new length for us so we need this here.
            // The fields are read from the stream while AddFields consumes the sequence.
            AddFields(ReadFields(dl));
		}

	}

	/// <summary>
	/// Binary rule layout: a short total length, then '&lt;', the byte count as invariant decimal
	/// digits, '|', and the bytes. For 3 bytes the short is 2 + 1 + 3 = 6, followed by '&lt;', '3',
	/// '|' and the 3 bytes.
	/// </summary>
	internal class NetSelOmitBinRule: SelOmitBinRule, Serializeable
	{
        int BytesToReadCount { get; }

        /// <summary>
        /// cBytes is the rule length from NetSelOmitRuleInfo.Read, already reduced by one for the
        /// '&lt;' that method consumed.
        /// </summary>
        public NetSelOmitBinRule(XmlNode container, int cBytes) : base(container)
        {
            BytesToReadCount = cBytes;
        }
		public void Write(DataLink dl)
		{
			byte[] _bytes = this.Bytes;
			string byteLenAsStr = _bytes.Length.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
			dl.PutShort( 2 + byteLenAsStr.Length + _bytes.Length);
			dl.PutChar('<');
			dl.PutChars(byteLenAsStr.ToCharArray(), 0, byteLenAsStr.Length);
			dl.PutChar('|');
			dl.PutBytes(_bytes, 0, _bytes.Length);		
		}

		public void Read(DataLink dl)
		{
            int declaredLength = 0;    //the bytes the client says that the rule is to test
            // A remaining length below 1 gives an empty rule, and nothing more is read.
            if (BytesToReadCount < 1)
            {
                this.Bytes = new byte[0];
                return;
            }
            char c = (char)dl.GetChar();
            int declarationLength = BytesToReadCount;
            declarationLength--; //account for the bar not be read off the wire.

            // Parses the decimal digits until '|' is reached or the budget runs out. Each
            // character read reduces declarationLength, so whatever is left afterwards is the
            // number of payload bytes. Example: budget 5, so declarationLength starts at 4;
            // reading '3' makes declaredLength 3 and declarationLength 3; the next character is
            // '|', which stops the loop.
            for (; c != '|' && declarationLength > 0; c = (char)dl.GetChar(), declarationLength--)
                declaredLength = declaredLength * 10 + (c - '0');

            // Reads every remaining byte of the rule, even bytes beyond the declared count, so the
            // stream stays aligned for the next rule.
            byte[] ruleBytes = new byte[declarationLength];       //this is the rule the client sent to us
            dl.GetBytes(ruleBytes, 0, ruleBytes.Length);

            // Keeps no more than the declared count. If 3 bytes arrive but 2 were declared, only
            // the first 2 are used as the rule.
            int bytesForRule = Math.Min(ruleBytes.Length, declaredLength);    //the bytes we use to test

            this.Bytes = (from x in ruleBytes select x).Take(bytesForRule).ToArray();
		}
	}

	/// <summary>
	/// A text rule is sent as a short length equal to text length plus one, then the characters,
	/// then a '\0' terminator.
	/// </summary>
	internal class NetSelOmitTextRule: SelOmitTextRule, Serializeable
	{
        private readonly char m_firstChar;
        private readonly int m_lRuleData;

        public NetSelOmitTextRule(XmlNode container, char firstChar, int cChars) 
            : base(container)
        {
            // The first character was already consumed by NetSelOmitRuleInfo.Read to decide the
            // rule type, so it is passed in here. cChars counts the whole payload including the
            // terminator.
            m_firstChar = firstChar;
            m_lRuleData = cChars;
        }

		public void Write(DataLink dl)
		{
            // Length + '\0'
			dl.PutShort(Text.Length + 1);
			dl.PutChars(Text.ToCharArray(), 0, Text.Length);
			dl.PutChar((char)'\0');		
		}

		/// <summary>
		/// Puts the first character in place, reads the rest, and drops the final character, which
		/// is the terminator. For "ABC" the short is 4; the reader gets 'A' plus 'B', 'C', '\0' and
		/// keeps "ABC". cChars is at least 1 here, because the rule info returns earlier when the
		/// length is below 1.
		/// </summary>
		public void Read(DataLink dl)
		{
			char[] text = new char[m_lRuleData];
			text[0] = m_firstChar;
			dl.GetChars(text, 1, text.Length - 1);

			Text = new string(text, 0, text.Length - 1);
		}
	}

	/// <summary>
	/// A rule record is a short select type, a short rule length, then the rule body. The first
	/// character of the body decides the rule kind: '&lt;' means a binary rule, and anything else
	/// starts a text rule.
	/// </summary>
	internal class NetSelOmitRuleInfo : SelOmitRuleInfo, Serializeable
	{
        private int m_ruleLen;
        private char m_firstChar;

        public NetSelOmitRuleInfo(XmlNode container, XmlElement element) : base(container, element)
        {
            m_firstChar = '\0';
            m_ruleLen = 0;
        }

        protected override Func<SelOmitRuleBase> BinRuleGen
        {
            get
            {
                // The lambda reads m_ruleLen and m_firstChar when it is invoked, so it sees the
                // values Read has set by then.
                return new Func<SelOmitRuleBase>(() => new NetSelOmitBinRule(this.Element, m_ruleLen));
            }
        }

        protected override Func<SelOmitRuleBase> TextRuleGen
        {
            get
            {
                return new Func<SelOmitRuleBase>(() => new NetSelOmitTextRule(this.Element, m_firstChar, m_ruleLen));
            }
        }

        private Serializeable NetRule
        {
            get
            {
                return (Serializeable)Rule;
            }
        }

		public void Write(DataLink dl)
		{
			// Only the type is written here. The rule body writes its own length short, which Read
			// picks up as m_ruleLen.
			dl.PutShort((int)Type);

			NetRule.Write(dl);
		}

		public void Read(DataLink dl)
        {
            Type = (SelectType)dl.GetShort();
            m_ruleLen = dl.GetShort();
            // With a length below 1 no body is read, and IsTextRule and the rule are left as they
            // were.
            if (m_ruleLen < 1) return;
            m_firstChar = (char)dl.GetChar();
            IsTextRule = (m_firstChar == '<') ? false : true;
            // For a binary rule the '<' is already consumed, so the remaining length drops by one.
            // For a text rule the first character belongs to the text, so the length is kept.
            if (!IsTextRule) m_ruleLen--;
            NetRule.Read(dl);
		}
	}

	/// <summary>
	/// Select/omit rules are sent as a short count followed by each rule in list order.
	/// </summary>
	internal class NetSelOmitCollection : SelOmitCollection, Serializeable
	{
        public NetSelOmitCollection(XmlNode container) : base(container)
        { }

        protected override Func<XmlElement, SelOmitRuleInfo> RuleGen
        {
            get
            {
                return new Func<XmlElement, SelOmitRuleInfo>((x) => new NetSelOmitRuleInfo(this.Element, x));
            }
        }

        public void Write(DataLink dl)
		{
            dl.PutShort(RuleInfoList.Count);
            foreach (NetSelOmitRuleInfo ruleInfo in this.RuleInfoList.Cast<NetSelOmitRuleInfo>())
                ruleInfo.Write(dl);
		}

		public void Read(DataLink dl)
		{
            int selectRuleCount = dl.GetShort();

            // Math.Max keeps the capacity from going negative, which would make the List
            // constructor throw. With a negative count the loop below simply does not run.
            RuleInfoList = new List<SelOmitRuleInfo>(Math.Max(selectRuleCount, 0));
            for (int iRule = 0; iRule < selectRuleCount; iRule++)
            {
                // The rule is created with no XML element and is filled entirely from the stream.
                NetSelOmitRuleInfo ruleInfo = RuleGen(null) as NetSelOmitRuleInfo;
                ruleInfo.Read(dl);
                this.RuleInfoList.Add(ruleInfo);
            }
        }
	}

	/// <summary>
	/// m_fieldsToRead and m_keysToRead are set from the header in Read and reach the field and key
	/// collections through FieldsGen and KeysGen.
	/// </summary>
	internal class NetFormatDef: FormatDef, Serializeable
	{
        private int m_fieldsToRead;
        private int m_keysToRead;

        public NetFormatDef(XmlNode container, XmlElement element, string formatName, bool bRefFileDefined)
            : base(container, element, formatName, bRefFileDefined)
        {
            m_fieldsToRead = 0;
            m_keysToRead = 0;
        }

        #region FormatDef overrides
        protected override Func<FileDefVersion> VersionGen
        {
            get
            {
                return new Func<FileDefVersion>(() => new NetFileDefVersion(this.Element, s_formatVer));
            }
        }
        protected override Func<FormatFieldsCollection> FieldsGen
        {
            get
            {
                return new Func<FormatFieldsCollection>(() => new NetFormatFieldsCollection(this.Element, m_fieldsToRead, HasRefFile));
            }
        }
        protected override Func<FormatKeysCollection> KeysGen
        {
            get
            {
                return new Func<FormatKeysCollection>(() => new NetFormatKeysCollection(this.Element, this, m_keysToRead));
            }
        }
        protected override Func<FileDefFormatID> FormatIDGen
        {
            get
            {
                return new Func<FileDefFormatID>(() => new NetFileDefFormatID());
            }
        }
        protected override Func<FileDefText> TextGen
        {
            get
            {
                return new Func<FileDefText>(() => new NetFileDefText(this.Element, s_txtElemName));
            }
        }
        protected override Func<PrintProps> PrintPropsGen
        {
            get
            {
                return new Func<PrintProps>(() => new NetPrintProps(this.Element));
            }
        }
        protected override Func<SelOmitCollection> SelectOmitGen
        {
            get
            {
                return new Func<SelOmitCollection>(() => new NetSelOmitCollection(this.Element));
            }
        }
        #endregion

        NetFileDefVersion NetVersion
        {
            get
            {
                return (NetFileDefVersion) Version;
            }
        }

        NetFileDefFormatID NetFormatID
        {
            get
            {
                return (NetFileDefFormatID)FormatID;
            }
        }

        NetFileDefText NetText
        {
            get
            {
                return (NetFileDefText) Text;
            }
        }

        NetPrintProps NetPrintProps
        {
            get
            {
                return (NetPrintProps)PrintProps;
            }
        }

        NetSelOmitCollection NetSelectOmit
        {
            get
            {
                return (NetSelOmitCollection)SelectOmit;
            }
        }

        NetFormatFieldsCollection NetFieldCollection
        {
            get
            {
                return (NetFormatFieldsCollection)FieldCollection;
            }
        }

        NetFormatKeysCollection NetKeyCollection
        {
            get
            {
                return (NetFormatKeysCollection)KeyCollection;
            }
        }

        public void Write(DataLink dl)
        {
           
            FileDefHeader fdh = new FileDefHeader();
            fdh.Write(dl);

            this.NetVersion.Write(dl);

            NetFormatFieldsCollection fieldCollection = this.FieldCollection as NetFormatFieldsCollection;
            NetFormatKeysCollection keyCollection = this.KeyCollection as NetFormatKeysCollection;

            // The header carries the counts and the total lengths of fields and keys. Read keeps
            // the counts but skips the two lengths, because the field and key collections work
            // them out again as they read.
            dl.PutShort(fieldCollection.Count);
            dl.PutShort(keyCollection.Count);
            dl.PutShort(fieldCollection.Length);
            dl.PutShort(keyCollection.Length);

            dl.PutShort(FieldInheritanceBase);

            NetFormatID.Write(dl);

            NetText.Write(dl);

            // zonedPrintable related bytes
            bool haveZonedPrintableType = !String.IsNullOrEmpty(GetAttribute("defaultBlank")) || !String.IsNullOrEmpty(GetAttribute("biRepMSBF")) || !String.IsNullOrEmpty(GetAttribute("biRepSigned")) || !String.IsNullOrEmpty(GetAttribute("zpRep"));
            // The flag byte is 1 when any of the four zoned/printable attributes is non-empty.
            // When it is set, ZpRep (long), BiRep (byte) and DefaultBlank (byte) follow.
            dl.PutByte(haveZonedPrintableType ? (byte)1 : (byte)0);
            if (haveZonedPrintableType)
            {
                dl.PutLong((int)ZpRep);
                dl.PutByte((int)BiRep);
                dl.PutByte(DefaultBlank);
            }

            // print properties
            this.NetPrintProps.Write(dl);

            // field layout and keys
            fieldCollection.Write(dl);
            // Keys follow the fields, because key reading looks up the field lengths by name.
            keyCollection.Write(dl);

            // selection rule
            this.NetSelectOmit.Write(dl);
        }

        public void Read(DataLink dl)
        {
            FileDefHeader fdh = new FileDefHeader();
            fdh.Read(dl);

            this.NetVersion.Read(dl);

            // The counts must be stored before NetFieldCollection and NetKeyCollection build their
            // collections, because the generators pass these fields to the constructors.
            this.m_fieldsToRead = dl.GetShort();
            this.m_keysToRead = dl.GetShort();
            dl.GetShort();
            dl.GetShort();


            FieldInheritanceBase = (short)dl.GetShort();

            this.NetFormatID.Read(dl);

            this.NetText.Read(dl);

            // A non-zero flag means the three zoned/printable values follow, in the same order
            // Write puts them.
            if (dl.GetByte() != 0)    // Boolean int.
            {
                // ZP-Ztatus
                ZpRep = (ZPRep)dl.GetLong();

                BiRep = (BIRep)dl.GetByte();
                DefaultBlank = (byte)dl.GetByte();
            }

            this.NetPrintProps.Read(dl);

            this.NetFieldCollection.Read(dl);
            // The key collection is read after the fields, since its Read resolves each key name
            // against the field collection.
            this.NetKeyCollection.Read(dl);

            // Selection rule
            this.NetSelectOmit.Read(dl);
        }
	}

	/// <summary>
	/// File-level record. It holds counts, type, reference file name, text, code page, optional
	/// SQL, the base file paths, selectors, user tables, the format names and then the format
	/// bodies, an object ID, and base file format data.
	/// </summary>
	internal class NetFileDefInfo: FileDefInfo, Serializeable
	{
        private Version m_verno;
        private int m_cFormatsToRead;
        private int m_cBaseFilesRead;

        public NetFileDefInfo(XmlNode node) : base(node)
		{
            m_cBaseFilesRead = 0;
            m_cFormatsToRead = 0;
		}

        #region FileDefInfo overrides
        protected override Func<FileDefVersion> VersionGen
        {
            get
            {
                // The version is built from m_verno, and Write assigns m_verno from the peer
                // version before it writes the version.
                return new Func<FileDefVersion>(() => new NetFileDefVersion(this.Element, m_verno));
            }
        }
        protected override Func<BaseFileCollection> BaseFilesGen
        {
            get
            {
                return new Func<BaseFileCollection>(() => new NetBaseFileCollection(this.Element, m_cBaseFilesRead));
            }
        }
        protected override Func<FileDefText> TextGen
        {
            get
            {
                return new Func<FileDefText>(() => new NetFileDefText(this.Element, s_txtElemName));
            }
        }
        protected override Func<XmlElement, string, FormatDef> FormatGen
        {
            get
            {
                return new Func<XmlElement, string, FormatDef>((x, p) => new NetFormatDef(this.Element, x, p, HasRefFieldsFile));
            }
        }
        protected override Func<SelectorCollection> SelectorsGen
        {
            get
            {
                return new Func<SelectorCollection>(() => new NetSelectorCollection(this.Element, BaseFiles.Count));
            }
        }
        protected override Func<FileDefUserDefTable> UserDataGen
        {
            get
            {
                return new Func<FileDefUserDefTable>(() => new NetFileDefUserDefTable(this.Element));
            }
        }
        protected override Func<FileDefUserRunTable> RunDataGen
        {
            get
            {
                return new Func<FileDefUserRunTable>(() => new NetFileDefUserRunTable(this.Element));
            }
        }
        #endregion

        NetFileDefVersion NetVersion
        {
            get
            {
                return (NetFileDefVersion) Version;
            }
        }

        NetFileDefText NetText
        {
            get
            {
                return (NetFileDefText) Text;
            }
        }

        NetBaseFileCollection NetBaseFiles
        {
            get
            {
                return (NetBaseFileCollection) this.BaseFiles;
            }
        }

        NetFileDefUserDefTable NetUserData
        {
            get
            {
                return (NetFileDefUserDefTable) UserData;
            }
        }

        NetFileDefUserRunTable NetRunData
        {
            get
            {
                return (NetFileDefUserRunTable)RunData;
            }
        }

        NetSelectorCollection NetSelectorsCollection
        {
            get
            {
                return (NetSelectorCollection) this.SelectorsCollection;
            }
        }
        
        public void Write(DataLink dl)
		{
            FileDefHeader fdh = new FileDefHeader();
            fdh.Write(dl);

            // In 1.0.3, CodePage and Sql_Statement moved from FD to FI.  However, if we have FixedRowAccessor we need to do a 1.0.2 FD
            bool isChoppedFixedRa = ((int)dl.PeerVersion < 0x05010005 || (0x06000000 <= (int)dl.PeerVersion && (int)dl.PeerVersion < 0x06020000));
            m_verno = isChoppedFixedRa ? new Version(1, 0, 2, 0) : new Version(1, 0, 3, 0);

			NetVersion.Write(dl);

            // The format and base file counts are read back into m_cFormatsToRead and
            // m_cBaseFilesRead, which the generators and the name loop in Read use.
            dl.PutShort(Formats.Count);
            dl.PutShort(BaseFiles.Count);

			dl.PutByte((byte)FileType);

            PersistStrWrap pStr_RefFieldsFileName = new PersistStrWrap(RefFieldsFile);
            pStr_RefFieldsFileName.Write(dl);

			NetText.Write(dl);

            // An empty UUID string is written; Read reads it and throws it away.
            PersistStrWrap pStr_UUID = new PersistStrWrap();
            pStr_UUID.Write(dl);

            dl.PutLong(CodePage);
            dl.PutShort(MaxRecordLength);
            dl.PutShort(MaxKeyLength);
            dl.PutByte((int)this.FileUsage);

            // The SQL string is present only when the version says so, and Read checks the same
            // flag after it has read the version.
            if (Version.doSqlStatement)
            {
                PersistStrWrap pStr_Sql = new PersistStrWrap(SqlStatement);
                pStr_Sql.Write(dl);
            }

            NetBaseFiles.PathSerializer.Write(dl);
            NetSelectorsCollection.Write(dl);
			NetUserData.Write(dl);
            NetRunData.Write(dl);

            // A list of format names ordered by their ordinal value.  This ordering makes reading the 
            // WriteStructure much easier for single format files (which is assumed to be most.)
            foreach (FormatDef format in Formats)
            {
                PersistStrWrap pStr_FormatName = new PersistStrWrap(format.Name);
                pStr_FormatName.Write(dl);
            }

            // The bodies follow in the same order as the names, so Read can match each body to the
            // placeholder it made from the name list.
            foreach (NetFormatDef format in Formats.Cast<NetFormatDef>())
            {
                format.Write(dl);
            }

            // The objectID attribute is parsed with invariant formatting and sent as a long; Read
            // reads it and discards it.
            dl.PutLong((int)int.Parse(this.GetAttribute("objectID",-1), System.Globalization.NumberFormatInfo.InvariantInfo));

            NetBaseFiles.FormatSerializer.Write(dl);
		}

		public void Read(DataLink dl)
		{
            FileDefHeader fdh = new FileDefHeader();
            fdh.Read(dl);

            this.NetVersion.Read(dl);

            this.m_cFormatsToRead = dl.GetShort();
            this.m_cBaseFilesRead = dl.GetShort();

            this.FileType = (FileType) (byte)dl.GetByte();

            // A base file count of zero or less is rejected only for the join, multiformat, simple
            // and sqlLogical file types.
            if (this.m_cBaseFilesRead < 1)
            {
                if (this.FileType == FileType.join
                    || this.FileType == FileType.multiformat
                    || this.FileType == FileType.simple
                    || this.FileType == FileType.sqlLogical
                    )
                {
                    throw new dgException(dgErrorNumber.dgErBADSRC, new ArgumentOutOfRangeException(CYRIVO.DataGate.Client.Properties.Resources.dgInnerExc_BaseFileParameter,
                                    this.m_cBaseFilesRead, CYRIVO.DataGate.Client.Properties.Resources.dgInnerExc_MissingBaseFiles));
                }
            }

            PersistStrWrap pStr_FieldDefPath = new PersistStrWrap();
			pStr_FieldDefPath.Read(dl);
            RefFieldsFile = pStr_FieldDefPath.Value;

            ((NetFileDefText)Text).Read(dl);

            // Skip over UUID.
            PersistStrWrap xxx = new PersistStrWrap();
            xxx.Read(dl);

            // The long is taken as an unsigned 32-bit value and then reinterpreted as int, so its
            // bit pattern is kept.
            CodePage = (int)(uint)dl.GetLong();

            // skip maxRecordLen
            dl.GetShort();
            // skip maxKeyLen
            dl.GetShort();
            // The skipped maximum lengths are not kept from the stream.
            FileUsage = (FileDefInfo.FileUsages) (byte)dl.GetByte();

            if (Version.doSqlStatement)
            {
                PersistStrWrap pStr_Sql = new PersistStrWrap();
                pStr_Sql.Read(dl);
                SqlStatement = pStr_Sql.Value;
            }

            NetBaseFiles.PathSerializer.Read(dl);

            NetSelectorsCollection.Read(dl);

            NetUserData.Read(dl);
            NetRunData.Read(dl);

            // Build a list of FormatDef objects that have no elements except a name.
            
            Formats = new List<FormatDef>(Math.Max(m_cFormatsToRead, 0));
            for (int i = 0; i < m_cFormatsToRead; i++)
            {
                PersistStrWrap formatName = new PersistStrWrap();
                formatName.Read(dl);
                // Each format starts out with only its name and no XML element; its contents come
                // from the body loop below.
                FormatDef newFormat = FormatGen(null, formatName.Value);
                Formats.Add(newFormat);
            }

            foreach (NetFormatDef format in Formats.Cast<NetFormatDef>())
            {
                format.Read(dl);
            }

            // The object ID is read and discarded.
            dl.GetLong();

            NetBaseFiles.FormatSerializer.Read(dl);

            // Runs only after every part of the definition has been read from the stream.
            CreateFileDef();

        }
	}
}
