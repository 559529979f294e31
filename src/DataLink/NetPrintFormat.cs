using System;
using System.Linq;
using System.Collections;

using CYRIVO.DataGate.Providers;
using CYRIVO.DataGate.Common;
using System.Xml.Schema;
using System.Drawing.Printing;

namespace CYRIVO.DataGate.DataLink
{
	// Internal implementation of IPrintProperties to our print framework.  It's not strictly an internal
	// thing, we use the Net in its name just to distinguish it from the DB2i report format name (internal
	// implementation details... you know)
	class NetPrintFormat : IPrintProperties
	{
		public readonly string Name;
		public readonly string formatLevelData;

		NetPrintField[] aPrintFields;				// same length as number of fields in our containing printfile
		Hashtable printFieldTable;					// maps field name (string) to index (NetPrintField)
		int iNextField;

		public NetPrintFormat(string name, int cPrintFields, string formatLevelData)
		{
			Name = name;
			aPrintFields = new NetPrintField[cPrintFields];
			printFieldTable = new Hashtable(cPrintFields);
			iNextField = 0;
			this.formatLevelData = formatLevelData;
		}

		public void AddField(NetPrintField netPrintField)
		{
			aPrintFields[iNextField++] = netPrintField;
			printFieldTable.Add(netPrintField.Name.Trim().ToUpper(), netPrintField);
		}

		public NetPrintField[] GetPrintFields()
		{
			return aPrintFields;
		}

		public object GetValue(string fieldName, string propName)
		{
			fieldName = fieldName.Trim().ToUpper();
			if (!printFieldTable.ContainsKey(fieldName))
				return null;
			return ((NetPrintField)printFieldTable[fieldName]).GetValue(propName);
		}

		public void SetValue(string fieldName, string propName, Object val)
		{
			fieldName = fieldName.Trim().ToUpper();
			if (!printFieldTable.ContainsKey(fieldName))
				return;
			((NetPrintField)printFieldTable[fieldName]).SetValue(propName, val);
		}

		public Type GetBoundType(string fieldName)
		{
			return null;
		}

		public object GetTypedObject(string fieldName)
		{
			return null;
		}
	}
}
