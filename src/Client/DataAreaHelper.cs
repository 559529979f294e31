/*
 * Reads and writes the value of a typed data area, which may be character, packed decimal or
 * one-character logical. Each Change or Retrieve builds a one-member structure parameter named S,
 * with a member named value. That member's field type comes from the area's subtype and the Length
 * and Decimals held here, and the parameter is handed to the helped object. XML import takes the
 * element name and attributes into Length, Decimals, InitialValue and XmlStrValue and then runs
 * creation. PreCreationValidation supplies defaults and range-checks those settings, and
 * ProcPostCreation writes the imported value. A private list holds named parameters, matched by
 * name without regard to case.
 */
using System;
using System.Collections;
using System.Xml;
using System.Security;
using System.Security.Permissions;
using System.Globalization;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.DataLink;

#pragma warning disable 1591

namespace CYRIVO.DataGate.Client
{
    /// <summary>
    /// The constraint makes T both an AdgObject and an IDataArea, so HelpedObject offers the
    /// subtype, Length and Decimals as well as the Change, Retrieve and parameter members used
    /// below.
    /// </summary>
    internal class DataAreaHelper<T> : AdgObjectHelper<T> where T : AdgObject, IDataArea
    {
        /// <summary>
        /// Named-parameter list. ClearParms creates it the first time it is needed and replaces it
        /// with a new list on each later clear.
        /// </summary>
        private ArrayList m_aParms;

        #region Construction
        public DataAreaHelper(T dataArea)
            : base(dataArea)
        {
            // -1 marks Length and Decimals as unset. PreCreationValidation treats any Length below
            // 1 as unset and supplies a default for the subtype.
            Length = -1;
            Decimals = -1;
            InitialValue = null;
            XmlStrValue = null;
        }
        #endregion

        #region CodeObject Member Overrides

        public override AdgObjectElement SchemaID
        {
            get { return DataAreaElement.Default; }
        }
        #endregion

        public int Length { get; set; }
        public int Decimals { get; set; }
        public string InitialValue { get; set; }
        public string XmlStrValue { get; set; }

        // ------------------- ACCESS

        // --- CHANGE

        public void Change(bool Value)
        {
            // A logical is stored as a one-character field holding "1" for true and "0" for false.
            // RetrieveObject reverses this.
            FieldType ft = FieldType.NewChar(1);
            string strValue = Value ? "1" : "0";
            ChangeWithObject(strValue, ft, -1, -1);
        }

        public void Change(decimal Value)
        {
            // The packed field is sized from the current Length (the precision read from XML) and
            // Decimals (the scale), passed on unchanged.
            FieldType ft = FieldType.NewPacked(Length, Decimals);
            ChangeWithObject(Value, ft, -1, -1);
        }

        public void Change(string Value)
        {
            // -1 for both offset and length means the whole area. RetrieveObject shows this by
            // sizing its field to Length when SubstringLength is negative.
            this.HelpedObject.Change(Value, -1, -1);
        }

        public void Change(ProgParm Value, int StartingOffset, int SubstringLength)
        {
            this.HelpedObject.Change(Value, StartingOffset, SubstringLength);
        }

        public void Change(string Value, int StartingOffset, int SubstringLength)
        {
            // The character field is exactly SubstringLength long, so Value is converted into a
            // field the size of the substring rather than the whole area.
            FieldType ft = FieldType.NewChar(SubstringLength);
            ChangeWithObject(Value, ft, StartingOffset, SubstringLength);
        }

        public void ChangeWithObject(object Value, FieldType FT, int StartingOffset, int SubstringLength)
        {
            // Resets this helper's named-parameter list before the temporary S structure is built
            // and appended.
            ClearParms();
            object[] s = { new ProgParmType("value", 0, FT) };
            // The InputOutput direction lets the same structure shape carry a value in for Change
            // and back out for Retrieve.
            var p = new ProgParm(new StructureType("S", 0, s), DataDirection.InputOutput);
            this.HelpedObject.AppendParm(p);
            // The dotted name S.value addresses the only member of the structure built just above.
            // These names must stay in step with that structure and with RetrieveObject.
            this.HelpedObject.ObjectToParm(Value, "S.value");
            this.HelpedObject.Change(p, StartingOffset, SubstringLength);
        }

        // --- RETRIEVE

        public object Retrieve()
        {
            // Yields a bool for logical areas. For character and packed areas it yields whatever
            // ParmToObject produces for the matching system type.
            return RetrieveObject(-1, -1);
        }
        public string Retrieve(int StartingOffset, int SubstringLength)
        {
            // The as cast gives null rather than throwing when the result is not a string, for
            // example the bool returned for a logical area.
            return RetrieveObject(StartingOffset, SubstringLength) as string;
        }

        public void Retrieve(ProgParm Value)
        {
            this.HelpedObject.Retrieve(Value, -1, -1);
        }

        public void Retrieve(ProgParm Value, int StartingOffset, int SubstringLength)
        {
            this.HelpedObject.Retrieve(Value, StartingOffset, SubstringLength);
        }

        public object RetrieveObject(int StartingOffset, int SubstringLength)
        {
            FieldType ft;
            DataTypes dt;
            // The field type follows the subtype. Example: a character area with Length 10
            // retrieved with SubstringLength -1 gets a 10-character field, while SubstringLength 4
            // gets a 4-character field. The packed and logical cases ignore the substring length
            // when sizing.
            switch (this.HelpedObject.AdgSubType)
            {
                case AdgSubTypes.DataAreaChr:
                    ft = FieldType.NewChar(SubstringLength < 0 ? Length : SubstringLength);
                    dt = DataTypes.Char;
                    break;

                case AdgSubTypes.DataAreaDec:
                    ft = FieldType.NewPacked(Length, Decimals);
                    dt = DataTypes.Packed;
                    break;

                case AdgSubTypes.DataAreaLgl:
                    ft = FieldType.NewChar(1);
                    dt = DataTypes.Char;
                    break;

                default:
                    // Any other subtype has no field type, so it is rejected before any parameter
                    // is appended.
                    throw new dgException(dgErrorNumber.dgEaINVTYPE);
            }

            ClearParms();
            object[] paramTypes = { new ProgParmType("value", 0, ft) };
            var p = new ProgParm(new StructureType("S", 0, paramTypes), DataDirection.InputOutput);
            this.HelpedObject.AppendParm(p);
            this.HelpedObject.Retrieve(p, StartingOffset, SubstringLength);

            object o = this.HelpedObject.ParmToObject(FieldType.GetSystemTypeOfType(dt, 0), "S.value");
            // Logical values come back as a one-character string. Anything other than "0",
            // including null, becomes true.
            if (this.HelpedObject.AdgSubType == AdgSubTypes.DataAreaLgl)
                o = ((o as string) != "0");

            return o;
        }
        // ---------------------------
        public override void ReadXmlCreate(XmlReader reader, ReadXmlContext ctx)
        {
            // The parent library is created first, then the base class performs its own read and
            // creation.
            try
            {
                this.CreateParentLib(ctx);
                base.ReadXmlCreate(reader, ctx);
            }
            catch (dgException ex)
            {
                // A creation failure is reported to the context. It is rethrown only when ErrorL2
                // returns true; otherwise the import carries on past this data area.
                if (ctx.ErrorL2(this.HelpedObject, ex, XmlInfoMsgType.DataAreaCreationFailure, this.HelpedObject.ToString()))
                    throw;
            }
        }

        /// <summary>
        /// Applies the value attribute kept by ReadXmlContent, parsed with XmlConvert so the text
        /// is read independently of culture, for example "12.50" for a decimal or "true" or "1" for
        /// a logical. Nothing is written when the attribute was missing or empty, or when the
        /// subtype matches no case.
        /// </summary>
        public void ProcPostCreation()
        {
            if (!String.IsNullOrEmpty(XmlStrValue))
            {
                switch (this.HelpedObject.AdgSubType)
                {
                    case AdgSubTypes.DataAreaChr:
                        this.HelpedObject.Change((string)XmlStrValue);
                        break;

                    case AdgSubTypes.DataAreaDec:
                        this.HelpedObject.Change(XmlConvert.ToDecimal(XmlStrValue));
                        break;

                    case AdgSubTypes.DataAreaLgl:
                        this.HelpedObject.Change(XmlConvert.ToBoolean(XmlStrValue));
                        break;
                }
            }
        }

        /// <summary>
        /// Fills in defaults and enforces bounds for each subtype. It throws for a setting out of
        /// range or for an unknown subtype.
        /// </summary>
        public void PreCreationValidation()
        {
            switch (this.HelpedObject.AdgSubType)
            {
                case AdgSubTypes.DataAreaChr:
                    // Example: Length -1 with InitialValue "ABC" gives Length 3. With no initial
                    // value, Length becomes 32 and the initial value becomes a single blank.
                    if (Length < 1)
                        Length = InitialValue == null ? 32 : InitialValue.Length;

                    if (InitialValue == null)
                        InitialValue = " ";

                    // Truncation keeps the initial value within Length. For example, Length 2 with
                    // "ABC" gives "AB".
                    if (Length < InitialValue.Length)
                        InitialValue = InitialValue.Substring(0, Length);

                    // This check runs after the defaults are applied, so a derived length is also
                    // held to 2000.
                    if (Length > 2000)
                        throw new dgException(dgErrorNumber.dgEmINVOTYPE);
                    break;

                case AdgSubTypes.DataAreaDec:
                    // Only Length is tested. A positive precision given with Decimals still at -1
                    // keeps that -1 and fails the scale check below. With Length unset, the
                    // defaults are 15 and 5.
                    if (Length < 1)
                    {
                        Length = 15;
                        Decimals = 5;
                    }

                    if (String.IsNullOrWhiteSpace(InitialValue))
                        InitialValue = "0";

                    // The accepted precision is at most 24 and the accepted scale is 0 to 9.
                    if ((Length > 24) || (Decimals < 0) || (Decimals > 9))
                        throw new dgException(dgErrorNumber.dgEmINVOTYPE);
                    break;

                case AdgSubTypes.DataAreaLgl:
                    // A logical area is one character long. Any larger Length is rejected below.
                    if (Length < 1)
                        Length = 1;

                    if (String.IsNullOrWhiteSpace(InitialValue))
                        InitialValue = "0";

                    if (Length > 1)
                        throw new dgException(dgErrorNumber.dgEmINVOTYPE);
                    break;

                default:
                    throw new dgException(dgErrorNumber.dgEmINVOTYPE);
            }
        }

        /// <summary>
        /// subType is set to the subtype named by the element, with character as the starting
        /// value, so the caller learns which kind of area the XML describes.
        /// </summary>
        public void ReadXmlContent(XmlReader reader, ReadXmlContext ctx, ref AdgSubTypes subType)
        {
            subType = AdgSubTypes.DataAreaChr;  // default

            ctx.InfoDbg(this.HelpedObject, XmlInfoMsgType.BeginReadDataAreaDef);

            // Read content
            reader.MoveToContent();

            // The current element must be in the data area schema namespace and be named
            // character, decimal or logical. Otherwise an XmlException is thrown with the reader's
            // line and position if it can supply them, or 0 and 0 if not.
            if ((reader.NodeType != XmlNodeType.Element) || (reader.NamespaceURI != HelpedObject.SchemaID.NamespaceURI)
                || ((reader.LocalName != "character") && (reader.LocalName != "decimal") && (reader.LocalName != "logical")))
            {
                ctx.InfoDbg(this.HelpedObject, XmlInfoMsgType.InvalidDataArea);
                int iLineNumber = 0, iLinePos = 0;
                IXmlLineInfo xli = reader as IXmlLineInfo;
                if ((xli != null) && xli.HasLineInfo())
                {
                    iLineNumber = xli.LineNumber;
                    iLinePos = xli.LinePosition;
                }

                throw new XmlException(Properties.MiscMessages.DataAreaHelper_ImportFail, (Exception)null, iLineNumber, iLinePos);
            }

            if (reader.LocalName == "character")
            {
                subType = AdgSubTypes.DataAreaChr;
                // XmlConvert.ToInt32 throws if the attribute is missing or not an integer. So
                // character elements need length, and decimal elements need precision and scale.
                Length = XmlConvert.ToInt32(reader["length"]);
            }
            else if (reader.LocalName == "decimal")
            {
                subType = AdgSubTypes.DataAreaDec;
                Length = XmlConvert.ToInt32(reader["precision"]);
                Decimals = XmlConvert.ToInt32(reader["scale"]);
            }
            else if (reader.LocalName == "logical")
            {
                subType = AdgSubTypes.DataAreaLgl;
            }

            // The indexer and GetAttribute both return null for an absent attribute. That leaves
            // InitialValue or XmlStrValue null, and PreCreationValidation and ProcPostCreation
            // treat null as unset.
            InitialValue = reader["initialValue"];
            XmlStrValue = reader.GetAttribute("value");

            ctx.InfoDbg(this.HelpedObject, XmlInfoMsgType.EndReadDataAreaDef);
            // The attributes are all read while the reader is still on the element. After
            // creation, Skip moves past the whole element.
            ReadXmlCreate(reader, ctx);
            reader.Skip();
            ctx.InfoDbg(this.HelpedObject, XmlInfoMsgType.EndReadDataAreaContent);
        }

        public void WriteXmlContent(XmlWriter writer, WriteXmlContext ctx)
        {
            ctx.InfoDbg(this.HelpedObject, XmlInfoMsgType.BeginWriteDataAreaDef);

            string val = string.Empty;

            // The element names and attributes mirror those ReadXmlContent accepts. The current
            // value comes from Retrieve on the helped object.
            switch(HelpedObject.AdgSubType)
            {
                case AdgSubTypes.DataAreaChr:
                    writer.WriteStartElement("character", HelpedObject.SchemaID.NamespaceURI);
                    // Invariant formatting keeps numbers in the XML independent of the current
                    // culture, so a value of 1234.5 is written "1234.5".
                    var nfi = NumberFormatInfo.InvariantInfo;
                    writer.WriteAttributeString("length", HelpedObject.Length.ToString(nfi));
                    val = HelpedObject.Retrieve().ToString();
                    break;

                case AdgSubTypes.DataAreaDec:
                    writer.WriteStartElement("decimal", HelpedObject.SchemaID.NamespaceURI);
                    var nfiDec = NumberFormatInfo.InvariantInfo;
                    writer.WriteAttributeString("precision", HelpedObject.Length.ToString(nfiDec));
                    writer.WriteAttributeString("scale", HelpedObject.Decimals.ToString(nfiDec));
                    val = Convert.ToString(HelpedObject.Retrieve(), CultureInfo.InvariantCulture);
                    break;

                case AdgSubTypes.DataAreaLgl:
                    writer.WriteStartElement("logical", HelpedObject.SchemaID.NamespaceURI);
                    // The cast relies on Retrieve returning a bool for logical areas, as
                    // RetrieveObject does.
                    val = XmlConvert.ToString((bool)HelpedObject.Retrieve());
                    break;
            }

            writer.WriteAttributeString("value", val);
            // An empty or null initial value is written as a single blank.
            writer.WriteAttributeString("initialValue", (String.IsNullOrEmpty(InitialValue) ? " " : InitialValue));
            writer.WriteEndElement();
            ctx.InfoDbg(this.HelpedObject, XmlInfoMsgType.EndWriteDataAreaDef);
        }

        #region Named Parameters

        public void AppendParms(ProgParm[] Parameters, IDataLinkProps dl)
        {
            foreach (var p in Parameters)
                AppendParm(p, dl);
        }

        /// <summary>
        /// Append a program parameter by name. The name must be unique first by program parameter name and
        /// then by structure member names. That is it is legal to have a local field named "vendor-id" and
        /// a structure member by the same name.
        /// </summary>
        /// <param name="Parameter">Program parameter</param>
        /// <param name="dl">Transaction associated with parameter</param>
        public void AppendParm(ProgParm Parameter, IDataLinkProps dl)
        {
            // The list may still be null here if ClearParms has never run.
            if (m_aParms == null)
                ClearParms();

            AppendParm(Parameter, m_aParms);
            // The buffer is allocated only after the name check succeeds, so a rejected duplicate
            // gets no buffer.
            Parameter.NewBuffer(dl);
        }

        /// <summary>
        /// Clears all named parameters
        /// </summary>
        public void ClearParms()
        {
            m_aParms = new ArrayList();
        }

        private static void AppendParm(ProgParm Parameter, ArrayList aParms)
        {
            // Parameters with an empty name skip the duplicate check, so several unnamed ones may
            // be added. Names compare without regard to case, so "Vendor" collides with "vendor".
            if (Parameter.m_meta.name.Length > 0 && GetParmByName(Parameter.m_meta.name, aParms) != null)
                throw new ArgumentException(Properties.MiscMessages.DataAreaHelper_ParmCollision, "Parameter");

            aParms.Add(Parameter);
        }

        public ProgParm GetParmByName(string name)
        {
            if (m_aParms == null)
                ClearParms();

            return GetParmByName(name, m_aParms);
        }

        private static ProgParm GetParmByName(string name, ArrayList aParms)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            foreach (ProgParm parm in aParms)
            {
                // The first match in append order wins.
                if (name.Equals(parm.m_meta.name, StringComparison.OrdinalIgnoreCase))
                    return parm;
            }

            return null;
        }

        public void ObjectToParm(object value, string parameterName, int[] elementIndices, IDataLinkProps dl)
        {
            // CurrentName from SubParmName picks the top-level parameter. The result of
            // ConsumeName, carrying the element indices, is passed on to FromObject.
            SubParmName sParmName = new SubParmName(parameterName, elementIndices);

            ProgParm parameter = GetParmByName(sParmName.CurrentName);

            if (parameter == null)
                throw new ArgumentException(Properties.MiscMessages.DataAreaHelper_ParmNotFound, "parameterName");

            parameter.FromObject(dl, value, sParmName.ConsumeName());
        }

        public void ObjectToParm(object value, string parameterName, IDataLinkProps dl)
        {
            ObjectToParm(value, parameterName, new int[] { }, dl);
        }

        public static void ObjectToParm(ProgParm parameter, object value, int element, IDataLinkProps dl)
        {
            // These overloads address a single element by index with an empty member name, so
            // structured parameters are refused.
            if (parameter.m_meta.adgType == DataTypes.Structured)
                throw new ArgumentException(Properties.MiscMessages.DataAreaHelper_StructNotExpected, "parameter");

            parameter.FromObject(dl, value, new SubParmName(String.Empty, new int[] { element }));
        }

        public void ObjectToParm(ProgParm Parameter, object Value, IDataLinkProps dl)
        {
            // Uses element 0.
            ObjectToParm(Parameter, Value, 0, dl);
        }

        /// <summary>
        /// Return a value given a return type and an element within the parameter. Structured
        /// parameters are not accepted.
        /// </summary>
        /// <param name="parameter">The parameter to be converted.</param>
        /// <param name="returnType">The managed type to convert the parameter to.</param>
        /// <param name="element">The element within the parameter.</param>
        /// <param name="dl">The transaction associated with the parameter.</param>
        /// <returns>Converted value.</returns>
        public static object ParmToObject(ProgParm parameter, Type returnType, int element, IDataLinkProps dl)
        {
            if (parameter.m_meta.adgType == DataTypes.Structured)
                throw new ArgumentException(Properties.MiscMessages.DataAreaHelper_StructNotExpected, "parameter");

            // Uses an empty member name and the one element index, matching the static
            // ObjectToParm overload above.
            return parameter.ToObject(dl, returnType, new SubParmName(String.Empty, new int[] { element }));
        }

        public object ParmToObject(ProgParm parameter, Type returnType, IDataLinkProps dl)
        {
            return ParmToObject(parameter, returnType, 0, dl);
        }

        public object ParmToObject(Type returnType, string parameterName, int[] elementIndices, IDataLinkProps dl)
        {
            SubParmName sParmName = new SubParmName(parameterName, elementIndices);

            // The lookup works as in ObjectToParm: the top-level name finds the parameter and the
            // rest goes to ToObject.
            ProgParm parameter = GetParmByName(sParmName.CurrentName);

            if (parameter == null)
                throw new ArgumentException(Properties.MiscMessages.DataAreaHelper_ParmNotFound, "parameterName");

            return parameter.ToObject(dl, returnType, sParmName.ConsumeName());
        }

        public object ParmToObject(Type returnType, string parameterName, IDataLinkProps dl)
        {
            return ParmToObject(returnType, parameterName, new int[] { }, dl);
        }

        #endregion Named Parameters
    }
}
