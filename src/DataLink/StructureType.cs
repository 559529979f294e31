/*
 * Builds a structured parameter type from a name, an element count and a member array. Each nested
 * StructureType or ProgParmType adds its representation in array order.
 */
namespace CYRIVO.DataGate.DataLink {
	using System;
	using System.Diagnostics.CodeAnalysis;
    using DataTypes = CYRIVO.DataGate.Common.DataTypes;
    using CYRIVO.DataGate.Client.Properties;

    public sealed class StructureType {
        internal ParmTypeRep m_ptr;

        public StructureType(string name, int cElems, object[] mbrs) {
            if (mbrs == null) {
                throw new ArgumentNullException("mbrs");
            } 
            var tt = new CYRIVO.DataGate.Common.FieldType { DataType = DataTypes.Structured };
            m_ptr = ParmTypeRep.New(name, cElems, tt);
            // Entries of any other type, nulls included, fail both casts and are skipped.
            foreach (object mbr in mbrs) {
                var st = mbr as StructureType;
                if (st != null) {
                    m_ptr.AppendMember(st.m_ptr);
                    continue;
                }
                var pt = mbr as ProgParmType;
                if (pt != null) {
                    m_ptr.AppendMember(pt.m_ptr);
                    continue;
                }
            }
            // Checked after the loop, so an array holding only unusable entries still throws.
            if (m_ptr.GetMembers().Length < 1) {
                throw new ArgumentException(MiscMessages.StructureType_ArgExcNoMembers);
            }
        }
    }
}
