/*
 * Carries a field's reference to another field as a flags byte followed by the referenced field's
 * name. FieldHasRef marks that a reference exists, and the other flags mirror the overridden XSD
 * boolean attributes. Write sends zero flags and an empty name when there is no reference element
 * or skipRefInfo is set. Read always consumes both parts and creates the element only when
 * FieldHasRef is set.
 */
using System;
using System.Collections.Specialized;
using System.Xml;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
    internal class ReferenceNode : XmlElementConverter
    {
        private static CYRIVO.DataGate.Common.ReferenceElement name = new CYRIVO.DataGate.Common.ReferenceElement();
        private bool skipRefInfo;

        /// <summary>
        /// Each value is a single bit used directly as a BitVector32 mask; a reference with an
        /// overridden type is 1 | 4 = 5.
        /// </summary>
        [Flags]
        private enum FieldRefFlags
        {
            FieldHasRef = 1,
            RefName = 2,
            RefType = 4,
            RefDefaultValue = 8,
            RefText = 16,
            RefHeadings = 32
        }

        public ReferenceNode(XmlNode container, bool skipRefInfo) : base (container, name)
        {
            this.skipRefInfo = skipRefInfo;
        }

        //----------------------------------------------------------------
        //  Persistance handling
        //----------------------------------------------------------------
        public override void Write(DataLink dl)
        {
            BitVector32 refFlags = new BitVector32(0);
            string refTo = string.Empty;
            // When skipRefInfo is true, an existing reference element is not sent.
            if (Element != null && !skipRefInfo)
            {
                refTo = GetAttribute("fieldName");

                refFlags[(int)FieldRefFlags.FieldHasRef] = true;
                refFlags[(int)FieldRefFlags.RefName] = GetXsdBooleanAttribute("overriddenName", false);
                refFlags[(int)FieldRefFlags.RefType] = GetXsdBooleanAttribute("overriddenType", false);
                refFlags[(int)FieldRefFlags.RefDefaultValue] = GetXsdBooleanAttribute("overriddenDefaultValue", false);
                refFlags[(int)FieldRefFlags.RefText] = GetXsdBooleanAttribute("overriddenText", false);
                refFlags[(int)FieldRefFlags.RefHeadings] = GetXsdBooleanAttribute("overriddenHeadings", false);
            }
            // The largest flag combination is 63, so Data fits in the byte.
            dl.PutByte(refFlags.Data);
            PersistStrWrap psw = new PersistStrWrap(refTo);
            psw.Write(dl);
        }

        public override void Read(DataLink dl)
        {
            BitVector32 refFlags = new BitVector32(dl.GetByte());
            PersistStrWrap refTo = new PersistStrWrap();
            // The name is read even when there is no reference, so the next part starts at the
            // right place.
            refTo.Read(dl);
            if (refFlags[(int)FieldRefFlags.FieldHasRef] == true)
            {
                CreateElement();
                SetAttribute("fieldName", refTo);
                SetAttribute("overriddenName", refFlags[(int)FieldRefFlags.RefName] ? XsdTrue : XsdFalse);
                SetAttribute("overriddenType", refFlags[(int)FieldRefFlags.RefType] ? XsdTrue : XsdFalse);
                SetAttribute("overriddenDefaultValue", refFlags[(int)FieldRefFlags.RefDefaultValue] ? XsdTrue : XsdFalse);
                SetAttribute("overriddenText", refFlags[(int)FieldRefFlags.RefText] ? XsdTrue : XsdFalse);
                SetAttribute("overriddenHeadings", refFlags[(int)FieldRefFlags.RefHeadings] ? XsdTrue : XsdFalse);
            }
        }
    }
}
