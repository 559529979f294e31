/*
 * Holds the layout and usage attributes of one record field and converts them to and from an
 * ADO.NET DataColumn. Usage flags live in a BitVector32 under four bit masks. The output and key
 * bits travel through the column's "direction" extended property as a number, and variable length
 * through a "varlen" entry, while type details are delegated to FieldType.
 */
using System.Data;
using System.Collections.Specialized;
using System.Globalization;

namespace CYRIVO.DataGate.Common {

internal class FieldAttr {

	#region Class/enum data

	/// <summary>
	/// These are masks, not bit indexes, for BitVector32's int indexer. The output and key masks
	/// equal the bits used in direction values, so those two can be copied without translation.
	/// </summary>
	private const int UsedInOutput = 0x02;
	private const int UsedInKey = 0x04;
	private const int AllowDBNull = 0x08;
	private const int IsVariableLen = 0x10;

	public DecNumZPRep zpNumericFormat;
	public FieldType fieldType;
	public int fieldLength;
	public int dbLength;
	public int valOffset;
	public int statusOffset;
	public int varlenOffset;
	public string name;
	public int ordinal;

	#endregion

	#region Construction

	public FieldAttr() {
	}

	#endregion

	#region FieldAttributes

	// **** Field Usage ****////////////////////////////////////
	public BitVector32 fieldUsage = new BitVector32(0);

	#endregion

	#region Public methods

	public FieldAttr Copy() {
		var newCopy = new FieldAttr();

		newCopy.fieldType = fieldType;
		newCopy.zpNumericFormat = zpNumericFormat;
		newCopy.dbLength = dbLength;
		newCopy.fieldLength = fieldLength;
		newCopy.valOffset = valOffset;
		newCopy.statusOffset = statusOffset;
		newCopy.varlenOffset = varlenOffset;
		// Rebuilt from the raw Data so that the copy carries the same flags.
		newCopy.fieldUsage = new BitVector32(fieldUsage.Data);
		newCopy.name = name;
		newCopy.ordinal = ordinal;

		return newCopy;
	}

	#endregion

	#region Type conversion methods

	public void FromColumn( DataColumn col, out PrintFieldAttr printAttr ) {
		name = col.ColumnName;
		fieldUsage[AllowDBNull] = col.AllowDBNull;                      // many may be set later 
		// Only the key's presence is checked; its value isn't read, and lengths and offsets are
		// not set here.
		fieldUsage[IsVariableLen] = col.ExtendedProperties.ContainsKey("varlen");
		// The "direction" property must be present and hold an integer string, or int.Parse
		// throws. Example: "6" sets both output (0x02) and key (0x04).
		int dir = int.Parse(col.ExtendedProperties["direction"] as string, CultureInfo.InvariantCulture);
		fieldUsage[UsedInOutput] = (dir & 0x02) != 0;
		fieldUsage[UsedInKey] = (dir & 0x04) != 0;
		zpNumericFormat = new DecNumZPRep(0);
		fieldType = new FieldType();
		fieldType.FromColumn(col, out printAttr);
	}

	public DataColumn ToNewColumn( DataColumnCollection clx, DataSetOptions opts, PrintFieldAttr printAttr ) {
		DataColumn col = clx.Add(name);
		col.ColumnMapping = ((opts & DataSetOptions.FieldsAsAttributes) != 0) ? MappingType.Attribute : MappingType.Element;
		col.AllowDBNull = fieldUsage[AllowDBNull];
		if ( fieldUsage[IsVariableLen] ) col.ExtendedProperties.Add("varlen", fieldLength.ToString(CultureInfo.InvariantCulture));
		// Keeps only the output and key bits; a field used in both writes "6", which FromColumn
		// reads back into the same two flags.
		int direction = fieldUsage.Data & (UsedInOutput | UsedInKey);
		col.ExtendedProperties.Add("direction", direction.ToString(CultureInfo.InvariantCulture));
		fieldType.ToColumn(col, printAttr);
		return col;
	}

	#endregion

}

}
