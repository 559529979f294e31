/*
 * The record format of a file on SQL Server, extracted from the server: the fields come from the
 * file's attributes (FileAttr, built from its columns by SqlFileObject), the keys from its access
 * path (the CYRIVO_AccessPath property, else its key index). A format read from a definition
 * document keeps the behaviour of FormatDef.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.ADO
{
    internal class SqlFormatDef : FormatDef, ISqlFileDef
    {
        private FormatAttr m_formatAttr;
        private List<FormatKeyInfo> m_keys;

        public SqlFormatDef(XmlNode container, XmlElement element, string name, bool flag)
            : base(container, element, name, flag)
        {
        }

        /// <summary>
        /// Set by Extract: the key of the file is unique.
        /// </summary>
        public bool IsUnique { get; private set; }

        protected override Func<FormatFieldsCollection> FieldsGen
        {
            get
            {
                if (m_formatAttr == null)
                    return base.FieldsGen;
                return () => new SqlFormatFieldsCollection(Element, HasRefFile, m_formatAttr);
            }
        }

        protected override Func<FormatKeysCollection> KeysGen
        {
            get
            {
                if (m_keys == null)
                    return base.KeysGen;
                return () => new SqlFormatKeysCollection(Element, this, m_keys);
            }
        }

        protected override Func<FileDefFormatID> FormatIDGen
        {
            get
            {
                if (m_formatAttr?.FormatID == null)
                    return base.FormatIDGen;
                return () => new FileDefFormatID(m_formatAttr.FormatID);
            }
        }

        public void Extract(SqlFileObject file, ISqlFileDef parent)
        {
            m_formatAttr = file.FileAttr.FormatAttrs[0];
            if (Name != FormatElement.Anonymous && !string.IsNullOrEmpty(m_formatAttr.Name))
                Name = m_formatAttr.Name;

            // A view's key index is on its first base.
            string basePath = file.IsTable ? null : file.BaseObjects.FirstOrDefault();
            bool isUnique;
            string primaryBase;
            m_keys = file.GetAccessPathFromFileOrMember(basePath, SqlObject.NewSqlKeyInfo, out isUnique, out primaryBase);
            IsUnique = isUnique;
        }
    }

    internal class SqlFormatKeysCollection : FormatKeysCollection
    {
        public SqlFormatKeysCollection(XmlNode container, FormatDef format, List<FormatKeyInfo> keys)
            : base(container)
        {
            Keys = keys;
            Length = keys.Sum(k => format.FieldCollection.GetFieldByName(k.Name)?.Length ?? 0);
        }
    }

    internal class SqlFormatFieldsCollection : FormatFieldsCollection
    {
        public SqlFormatFieldsCollection(XmlNode container, bool bRefFileDefined, FormatAttr format)
            : base(container, bRefFileDefined)
        {
            Length = 0;
            // Each field's offset is the length of the fields before it.
            AddFields(format.Record.Fields.Select(f => (FormatField)new SqlFormatField(Element, f, Length)));
        }
    }

    internal class SqlFormatField : FormatField
    {
        private readonly FieldAttr m_field;

        public SqlFormatField(XmlNode container, FieldAttr field, int offset)
            : base(container, null, offset, false)
        {
            m_field = field;
            FieldUsage = (FieldUsages)field.fieldUsage.Data;
        }

        protected override Func<FormatFieldAttr> FieldAttrGen
        {
            get { return () => new SqlFormatFieldAttr(Element, m_field); }
        }
    }

    internal class SqlFormatFieldAttr : FormatFieldAttr
    {
        public SqlFormatFieldAttr(XmlNode container, FieldAttr field)
            : base(container, true)
        {
            Name = field.name;
            FieldType = new SqlFormatFieldType(null, field.fieldType);
        }
    }

    internal class SqlFormatFieldType : FormatFieldType
    {
        public SqlFormatFieldType(XmlNode container, FieldType fieldType)
            : base(container)
        {
            Child = new SqlFormatFieldTypeChild(null, fieldType);
        }
    }

    internal class SqlFormatFieldTypeChild : FormatFieldTypeChild
    {
        public SqlFormatFieldTypeChild(XmlNode container, FieldType fieldType)
            : base(container)
        {
            FieldType = fieldType.DataType;
            FieldLength = fieldType.ByteLength;
            Precision = fieldType.Precision;
            Scale = fieldType.Scale;
            DtFormat = fieldType.DateTime;
            DbcsFormat = fieldType.Dbcs;
            // Numbers on SQL Server are kept in the client's representation.
            ZpRep = FormatDef.ZPRep.ASCII;
            BiRep = FormatDef.BIRep.SIGNED;
        }
    }
}
