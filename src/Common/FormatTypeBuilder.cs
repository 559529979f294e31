/*
 * Emits, through Reflection.Emit into a caller's ModuleBuilder, a typed DataSet class modeled on
 * an existing DataSet's tables. GetTypedDataSet defines the parent type, derived from AdgDataSet.
 * GenFormats then adds one nested class per table, derived from AdgTable, whose properties read
 * and write the current row by column ordinal and carry attributes taken from column extended
 * properties; a table with a "key" schema also gets a nested Key class. GenDataSet uses the
 * constructors GenFormats returns and embeds the whole schema, so Initialize can rebuild the
 * tables at run time. Nested builders are collected in m_nestedTypes and created only after the
 * parent, either on demand by the AppDomain TypeResolve handler or by the final pop loop.
 */
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Xml;

using CYRIVO.DataGate.Client;

namespace CYRIVO.DataGate.Common {
	/// <summary>
	/// Builds the types for one source DataSet. The type dictionary, module and DataSet are fixed
	/// at construction, and each call to GetTypedDataSet starts a fresh nested-type collection.
	/// </summary>
	class FormatTypeBuilder
	{
		readonly ModuleBuilder m_mb;
		readonly DataSet m_dataSet;
		/// <summary>
		/// Name-to-TypeBuilder collection of nested types still waiting for CreateType. It is
		/// replaced on every GetTypedDataSet call and shared with that call's NestedTypeResolver,
		/// so an entry the resolver removes is not created again by the pop loop.
		/// </summary>
		Hashstack m_nestedTypes;

		/// <summary>
		/// Every Type below comes from this dictionary by name rather than from typeof, so the
		/// emitted IL and attributes bind to whatever types the dictionary returns.
		/// </summary>
		readonly ITypeOf m_typeDictionary;

		readonly Type m_dataSetType;
		readonly Type m_dgDataSetType;
		readonly Type m_stringReaderType;
		readonly Type m_dataTableCollType;
		readonly Type m_dataTableType;
		readonly Type m_dataRowType;
		readonly Type m_booleanType;
		readonly Type m_intType;
		readonly Type m_objType;
		readonly Type m_txtRdrType;
		readonly Type m_strType;
		readonly Type m_voidType;

		readonly Type m_fieldTypeType;
		readonly Type m_dateTimeTimestampType;
		readonly Type m_dbcsFormatType;

		readonly Type m_adgTableType;
		readonly Type m_adgKeyTableType;

		readonly Type m_serializationInfoType;
		readonly Type m_streamingContextType;

		/// <summary>
		/// m_fieldTypeAttrCI and m_fieldSubTypeAttrCI are two overloads of the same attribute type,
		/// as are the print pair. GenPropAttributes picks the two-argument overload only when a
		/// column has a "subType" property.
		/// </summary>
		readonly ConstructorInfo m_dgDataSetCI;
		readonly ConstructorInfo m_stringReaderCI;
		readonly ConstructorInfo m_fixedDecimalAttrCI;
		readonly ConstructorInfo m_printTypeAttrCI;
		readonly ConstructorInfo m_fieldTypeAttrCI;
		readonly ConstructorInfo m_printSubTypeAttrCI;
		readonly ConstructorInfo m_fieldSubTypeAttrCI;
		readonly ConstructorInfo m_dateTimeAttrCI;
		readonly ConstructorInfo m_dbcsAttrCI;
		readonly ConstructorInfo m_vectorAttrCI;
		readonly ConstructorInfo m_varlenAttrCI;
		readonly ConstructorInfo m_allowNullAttrCI;
		readonly ConstructorInfo m_directionAttrCI;
		readonly ConstructorInfo m_adgKeyTableCI;
		readonly ConstructorInfo m_dataSetCI;

		/// <summary>
		/// Members the emitted IL calls: DataSet.ReadXmlSchema(TextReader), the Tables getter, the
		/// DataTableCollection indexers by position and by name, and the DataRow indexer and IsNull
		/// by ordinal.
		/// </summary>
		readonly MethodInfo m_base_ReadXmlSchema;
		readonly MethodInfo m_get_Tables;
		readonly MethodInfo m_get_Item;
		readonly MethodInfo m_get_ItemByStr;
		readonly MethodInfo m_row_set_Item;
		readonly MethodInfo m_row_get_Item;
		readonly MethodInfo m_row_isNull;

		readonly FieldInfo  m_dbNullFI;

		/// <summary>
		/// Resolves every type, constructor, method and field once, before any type is built, so
		/// later generation only reuses these handles.
		/// </summary>
		public FormatTypeBuilder(ModuleBuilder mb, DataSet ds, ITypeOf userTD)
		{
			m_mb      = mb;
			m_dataSet = ds;

			// wrap the user's type dictionary to validate their returned values and
			// in the event that they pass in a null type dictionary object, just use our default
			m_typeDictionary = new TypeDictionaryWrapper(userTD ?? new DefaultTypeDictionary());

			m_dataSetType        = m_typeDictionary.GetTypeOf("System.Data.DataSet");
			m_dgDataSetType      = m_typeDictionary.GetTypeOf("CYRIVO.DataGate.Client.AdgDataSet");
			m_stringReaderType   = m_typeDictionary.GetTypeOf("System.IO.StringReader");
			m_dataTableCollType  = m_typeDictionary.GetTypeOf("System.Data.DataTableCollection");
			m_dataTableType      = m_typeDictionary.GetTypeOf("System.Data.DataTable");
			m_dataRowType        = m_typeDictionary.GetTypeOf("System.Data.DataRow");
			m_booleanType        = m_typeDictionary.GetTypeOf("System.Boolean");
			m_intType            = m_typeDictionary.GetTypeOf("System.Int32");
			m_objType            = m_typeDictionary.GetTypeOf("System.Object");
			m_txtRdrType         = m_typeDictionary.GetTypeOf("System.IO.TextReader");
			m_strType            = m_typeDictionary.GetTypeOf("System.String");
			m_voidType           = m_typeDictionary.GetTypeOf("System.Void");
			m_fieldTypeType      = m_typeDictionary.GetTypeOf("CYRIVO.DataGate.Common.DataTypes");
			m_dateTimeTimestampType = m_typeDictionary.GetTypeOf("CYRIVO.DataGate.Common.DateTimeFormat");
			m_dbcsFormatType     = m_typeDictionary.GetTypeOf("CYRIVO.DataGate.Common.DbcsFormat");

			m_adgTableType       = m_typeDictionary.GetTypeOf("CYRIVO.DataGate.Client.AdgTable");
			m_adgKeyTableType    = m_typeDictionary.GetTypeOf("CYRIVO.DataGate.Client.AdgKeyTable");

			m_serializationInfoType    = m_typeDictionary.GetTypeOf("System.Runtime.Serialization.SerializationInfo");
			m_streamingContextType     = m_typeDictionary.GetTypeOf("System.Runtime.Serialization.StreamingContext");
			Type fixedDecimalAttrType  = m_typeDictionary.GetTypeOf("CYRIVO.DataGate.Client.FixedDecimalAttribute");
			Type dateTimeAttrType      = m_typeDictionary.GetTypeOf("CYRIVO.DataGate.Client.DateTimeFormatAttribute");
			Type fieldTypeAttrType     = m_typeDictionary.GetTypeOf("CYRIVO.DataGate.Client.FieldTypeAttribute");
			Type printTypeAttrType     = m_typeDictionary.GetTypeOf("CYRIVO.DataGate.Client.PrintTypeAttribute");
			Type dbcsFormatAttrType    = m_typeDictionary.GetTypeOf("CYRIVO.DataGate.Client.DbcsFormatAttribute");
			Type vectorAttrType        = m_typeDictionary.GetTypeOf("CYRIVO.DataGate.Client.VectorLengthAttribute");
			Type varlenAttrType        = m_typeDictionary.GetTypeOf("CYRIVO.DataGate.Client.VariableLengthAttribute");
			Type allowNullAttrType     = m_typeDictionary.GetTypeOf("CYRIVO.DataGate.Client.AllowNullAttribute");
			Type directionAttrType     = m_typeDictionary.GetTypeOf("CYRIVO.DataGate.Client.DirectionAttribute");

			m_dgDataSetCI          = m_dgDataSetType.GetConstructor(ILGenHelper.ParamList(new Type[] { m_strType }));
			m_stringReaderCI       = m_stringReaderType.GetConstructor(ILGenHelper.ParamList(new Type[] { m_strType }));
			m_fixedDecimalAttrCI   = fixedDecimalAttrType.GetConstructor(ILGenHelper.ParamList(new Type[] { m_intType, m_intType }));
			m_fieldSubTypeAttrCI   = fieldTypeAttrType.GetConstructor(ILGenHelper.ParamList(new Type[] { m_fieldTypeType, m_intType }));
			m_printSubTypeAttrCI   = printTypeAttrType.GetConstructor(ILGenHelper.ParamList(new Type[] { m_fieldTypeType, m_intType }));
			m_fieldTypeAttrCI      = fieldTypeAttrType.GetConstructor(ILGenHelper.ParamList(new Type[] { m_fieldTypeType }));
			m_printTypeAttrCI      = printTypeAttrType.GetConstructor(ILGenHelper.ParamList(new Type[] { m_fieldTypeType }));
			m_dateTimeAttrCI       = dateTimeAttrType.GetConstructor(ILGenHelper.ParamList(new Type[] { m_dateTimeTimestampType }));
			m_dbcsAttrCI           = dbcsFormatAttrType.GetConstructor(ILGenHelper.ParamList(new Type[] { m_dbcsFormatType }));
			m_vectorAttrCI         = vectorAttrType.GetConstructor(ILGenHelper.ParamList(new Type[] { m_intType }));
			m_varlenAttrCI         = varlenAttrType.GetConstructor(ILGenHelper.ParamList(new Type[] { m_intType }));
			m_allowNullAttrCI      = allowNullAttrType.GetConstructor(Type.EmptyTypes);
			m_directionAttrCI      = directionAttrType.GetConstructor(ILGenHelper.ParamList(new Type[] { m_intType }));
			m_adgKeyTableCI        = m_adgKeyTableType.GetConstructor(ILGenHelper.ParamList(new Type[] { m_dataTableType }));
			m_dataSetCI            = m_dataSetType.GetConstructor(ILGenHelper.ParamList(new Type[] { m_strType }));

			m_base_ReadXmlSchema   = m_dataSetType.GetMethod("ReadXmlSchema", ILGenHelper.ParamList(new Type[] { m_txtRdrType }));
			m_get_Tables           = m_dataSetType.GetMethod("get_Tables");
			m_get_Item             = m_dataTableCollType.GetMethod("get_Item", ILGenHelper.ParamList(new Type[] { m_intType }));
			m_get_ItemByStr        = m_dataTableCollType.GetMethod("get_Item", ILGenHelper.ParamList(new Type[] { m_strType }));
			m_row_set_Item         = m_dataRowType.GetMethod("set_Item", ILGenHelper.ParamList(new Type[] { m_intType, m_objType }));
			m_row_get_Item         = m_dataRowType.GetMethod("get_Item", ILGenHelper.ParamList(new Type[] { m_intType }));
			m_row_isNull           = m_dataRowType.GetMethod("IsNull", ILGenHelper.ParamList(new Type[] { m_intType }));

			// DBNull.Value, loaded by each generated SetNull method as the value written into the
			// row.
			m_dbNullFI             = m_typeDictionary.GetTypeOf("System.DBNull").GetField("Value");
		}

		/// <summary>
		/// Turns a lookup delegate into an ITypeOf. The main constructor then wraps it a second
		/// time in TypeDictionaryWrapper.
		/// </summary>
		public FormatTypeBuilder(ModuleBuilder mb, DataSet ds, GetTypeOf typeOfDelegate)
			: this(mb, ds, (ITypeOf)new TypeDictionaryWrapper(typeOfDelegate))
		{}

		/// <summary>
		/// Marks a built type with the given attribute through its parameterless constructor.
		/// Callers pass System.SerializableAttribute resolved through the dictionary.
		/// </summary>
		static void SetSerializableAttr(TypeBuilder tb, Type serializableAttrType) {
			CustomAttributeBuilder cab = new CustomAttributeBuilder(serializableAttrType.GetConstructor(Type.EmptyTypes), new object[] {});
			tb.SetCustomAttribute(cab);
		}

		/// <summary>
		/// Defines the parent type with NotPublic OR'd into the caller's attributes and generates
		/// the table classes before the parent. GenDataSet needs their constructors. It returns the
		/// created parent type after trying to create every pending nested type.
		/// </summary>
		public Type GetTypedDataSet(string typeName, TypeAttributes attr)
		{
			m_nestedTypes = new Hashstack();
			NestedTypeResolver typeResolver = new NestedTypeResolver(m_mb, m_nestedTypes);
			AppDomain currDomain = Thread.GetDomain();
			ResolveEventHandler reh =
				new ResolveEventHandler(typeResolver.ResolveNestedTypes);
			// While the parent's CreateType runs, the runtime may raise TypeResolve for nested
			// types that are not yet created; the handler creates them on demand.
			currDomain.TypeResolve += reh;
			try {

			// create the parent's type
			TypeBuilder dataSetTB = m_mb.DefineType(typeName,
				TypeAttributes.NotPublic | attr, m_dgDataSetType);

			// generate the format types
			ConstructorBuilder[] aFormatCtors = GenFormats(dataSetTB);

			// gen the data set type
			Type dataSetType = GenDataSet(dataSetTB, aFormatCtors);

			// create each of the nested types in the stack but not in order
			// this is an unfortunate hack but we have to do it since the VES
			// doesn't allow us to create a type that has ordered dependencies
			// so we have to pass through the stack popping a type off and calling
			// create on it (we have to skip the last type which is the main DataSet)
			// so we do have some order:
			//
			// CreateType type b               [type ==> status]
			// isExceptionThrown(A)            [b ==> throws]
			// isExceptionThrown(C)            [b ==> throws]
			// isExceptionThrown(D)            [b ==> throws]
			// CreateType(A), isExceptionThrown(B)
			//                                 [A ==> success]
			// CreateType(C), isExceptionThrown(B)
			//                                 [C ==> success]
			// CreateType(D), isExceptionThrown(B)
			//                                 [D ==> success]
			// CreateType(B), isExceptionThrown(B)
			//                                 [B ==> success]

			// NOTE: look ma no order! just pop and create
			// if we wanted to impl order we should just order at pushing!
			while (m_nestedTypes.Count > 0) {
				// CreateNestedType swallows InvalidOperationException, so a type that cannot be
				// created yet does not stop the loop. Any other exception leaves GetTypedDataSet
				// and still reaches the finally block.
				NestedTypeResolver.CreateNestedType(m_nestedTypes.Pop() as TypeBuilder);
			}

			return dataSetType;
			} finally {
				// done with the type resolver; removed on every path, including when generation throws
				currDomain.TypeResolve -= reh;
			}
		}

		/// <summary>
		/// Creates one nested class per table, in the DataSet's table order, so index j in the
		/// returned array matches that order. The class is named by the table's "format" extended
		/// property, not by the table's own name.
		/// </summary>
		ConstructorBuilder[] GenFormats(TypeBuilder tdsTB) {
			ConstructorBuilder[] aFormatCtors = new ConstructorBuilder[m_dataSet.Tables.Count];
			int j = 0;
			foreach (DataTable tbl in m_dataSet.Tables) {
				string tableName = tbl.ExtendedProperties["format"] as string;
				TypeBuilder tableTB = tdsTB.DefineNestedType(tableName,
					TypeAttributes.NestedPublic, m_adgTableType);

				// The Key class is nested inside the table class and pushed by GenKeyClass before
				// the table class itself is pushed.
				if (tbl.ExtendedProperties.ContainsKey("key"))
					GenKeyClass(tableTB, tbl);
				ConstructorBuilder ctor = GenFormatClass(tableTB, m_adgTableType, tbl);
				m_nestedTypes.Push(tableName, tableTB);
				aFormatCtors[j++] = ctor;
			}
			return aFormatCtors;
		}

		/// <summary>
		/// Adds AllowNull for nullable columns, then maps each recognized extended property to one
		/// attribute; keys with no case here are ignored. "subType" and "scale" have no case of
		/// their own and are only read alongside fieldType, printDataType and precision. If both
		/// fieldType and printDataType are set, both attributes get the same subType.
		/// </summary>
		void GenPropAttributes(DataColumn dc, PropertyBuilder pb) {
			PropertyCollection pc = dc.ExtendedProperties;
			CustomAttributeBuilder cab;

			if (dc.AllowDBNull) {
				cab = new CustomAttributeBuilder(m_allowNullAttrCI, new object[] {});
				pb.SetCustomAttribute(cab);
			}

			foreach (string prop in pc.Keys) {
				cab = null;
				switch (prop) {
					case "varlen":
						// Numeric properties are parsed with the invariant culture; a non-numeric
						// value throws FormatException and stops generation of the whole type.
						int varLen = int.Parse((string)pc["varlen"], CultureInfo.InvariantCulture);
						cab = new CustomAttributeBuilder(m_varlenAttrCI, new object[]{ varLen });
						break;
					case "direction":
						int direction = int.Parse((string)pc["direction"], CultureInfo.InvariantCulture);
						cab = new CustomAttributeBuilder(m_directionAttrCI, new object[]{ direction });
						break;
					case "length":
						int length = int.Parse((string)pc["length"], CultureInfo.InvariantCulture);
						cab = new CustomAttributeBuilder(m_vectorAttrCI, new object[]{ length });
						break;
					case "dbcsSubType":
						// Enum.Parse matches names case-sensitively and also accepts a numeric
						// string; an unknown name throws ArgumentException.
						DbcsFormat dbcsSubType =(DbcsFormat) Enum.Parse(m_dbcsFormatType,
							(string)pc["dbcsSubType"]);
						cab = new CustomAttributeBuilder(m_dbcsAttrCI, new object[] { dbcsSubType });
						break;
					case "dateTimeSubType":
						DateTimeFormat timestampSubType =(DateTimeFormat) Enum.Parse(
							m_dateTimeTimestampType, (string)pc["dateTimeSubType"]);
						cab = new CustomAttributeBuilder(m_dateTimeAttrCI, new object[] { timestampSubType });
						break;
					case "fieldType":
						DataTypes fieldType = (DataTypes) Enum.Parse(m_fieldTypeType,
							(string)pc["fieldType"]);
						if (pc.Contains("subType")) {
							int subType = int.Parse((string)pc["subType"], CultureInfo.InvariantCulture);
							cab = new CustomAttributeBuilder(m_fieldSubTypeAttrCI,
								new object[]{ fieldType, subType});
						} else {
							cab = new CustomAttributeBuilder(m_fieldTypeAttrCI, new object[]{ fieldType });
						}
						break;
					// The scale defaults to 0. For example, precision "9" with scale "2" gives
					// FixedDecimal(9, 2), and precision "9" alone gives FixedDecimal(9, 0).
					case "precision":
						int precision;
						int scale = 0;
						if (pc.Contains("scale")) {
							scale = Convert.ToInt32((string)pc["scale"], 10);
						}
						precision = Convert.ToInt32((string)pc["precision"], 10);
						cab = new CustomAttributeBuilder(m_fixedDecimalAttrCI,
							new object[]{ precision, scale});
						break;
					case "printDataType":
						DataTypes printType = (DataTypes) Enum.Parse(m_fieldTypeType,
							(string)pc["printDataType"]);
						if (pc.Contains("subType")) {
							int subType = int.Parse((string)pc["subType"], CultureInfo.InvariantCulture);
							cab = new CustomAttributeBuilder(m_printSubTypeAttrCI,
								new object[]{ printType, subType});
						} else {
							cab = new CustomAttributeBuilder(m_printTypeAttrCI,
								new object[] { printType });
						}
						break;
				}
				if (cab != null)
					pb.SetCustomAttribute(cab);
			}
		}

		/// <summary>
		/// Builds a nested class named "Key" deriving from AdgKeyTable. Its static constructor
		/// parses the key schema at run time into a DataSet named "&lt;table&gt;_key" and keeps
		/// Tables[0] in a static field, which every instance constructor hands to the base
		/// constructor. For example, table "ORDERS" yields the collection key "ORDERS_key".
		/// </summary>
		void GenKeyClass(TypeBuilder tb, DataTable tbl)
		{
			// get the key's schema
			string key = tbl.ExtendedProperties["key"] as string;
			string keyTableName = tbl.TableName + "_key";

			// create the key type
			TypeBuilder keyTB = tb.DefineNestedType("Key",
					TypeAttributes.NestedPublic, m_adgKeyTableType);

			// create a static datatable type to strore our key table format
			FieldBuilder tableFormat = keyTB.DefineField("keyFormat",
				m_dataTableType, FieldAttributes.Static | FieldAttributes.Private);

			// pretty print the il
			ILGenHelper cctorIL = new ILGenHelper(
				keyTB.DefineConstructor(MethodAttributes.Static,
				CallingConventions.Standard, Type.EmptyTypes).GetILGenerator());

			// create a local dataset type to read the schema for our static data table
			LocalBuilder dataSet = cctorIL.Impl.DeclareLocal(m_dataSetType);

			cctorIL.Ldstr(keyTableName);
			cctorIL.Newobj(m_dataSetCI);
			cctorIL.Stloc(dataSet);

			// Stack trace: the DataSet local, then a new StringReader(key); ReadXmlSchema consumes
			// both. The DataSet is reloaded, Tables[0] is fetched through the indexer and stored
			// in keyFormat.
			cctorIL.Ldloc(dataSet);
			cctorIL.Ldstr(key);
			cctorIL.Newobj(m_stringReaderCI);
			cctorIL.CallvMethod(m_base_ReadXmlSchema);
			cctorIL.Ldloc(dataSet);
			cctorIL.CallvMethod(m_get_Tables);
			cctorIL.Ldc_i4_0();
			cctorIL.CallvMethod(m_get_Item);
			cctorIL.Stsfld(tableFormat);
			cctorIL.Ret();

			// for the key class:
			// define constructor
			// call base, load the format
			// ret
			ILGenHelper ctorIL = new ILGenHelper(
				keyTB.DefineConstructor(MethodAttributes.Public,
				CallingConventions.Standard, Type.EmptyTypes).GetILGenerator());
			// The emitted instance constructor is this, keyFormat, then a call to
			// AdgKeyTable(DataTable), so each Key instance starts from the table loaded by the
			// static constructor.
			ctorIL.Ldarg_0();
			ctorIL.Ldsfld(tableFormat);
			ctorIL.CallCtor(m_adgKeyTableCI);
			ctorIL.Ret();

			// create a temp data set to read the key's schema
			using (DataSet keyDataSet = new DataSet()) {
				using (StringReader sr = new StringReader(key)) {
					using (XmlReader xr = XmlReader.Create(sr)) {
						keyDataSet.ReadXmlSchema(xr);
					}
				}
				DataTable keyTbl = keyDataSet.Tables[0];
				GenClassProps(keyTB, m_adgKeyTableType, keyTbl);

				SetSerializableAttr(keyTB, m_typeDictionary.GetTypeOf("System.SerializableAttribute"));

				// keep track of the types we define, so we can
				// handle type dependencies in the caller
				m_nestedTypes.Push(keyTableName, keyTB);
			}
		}

		/// <summary>
		/// Gives the table class a public constructor taking (DataTable, AdgDataSet) that forwards
		/// both arguments to the base constructor with the same signature. That constructor is
		/// returned so InitializeFormats can instantiate the class.
		/// </summary>
		ConstructorBuilder GenFormatClass(TypeBuilder tb, Type baseType, DataTable tbl)
		{
			// get the base ctor
			Type[] ctorParams = ILGenHelper.ParamList(new Type[] { m_dataTableType, m_dgDataSetType });
			ConstructorBuilder ctor = tb.DefineConstructor(MethodAttributes.Public,
					CallingConventions.Standard, ctorParams);
			// GetConstructor with only a type list searches public instance constructors of the
			// base type.
			ConstructorInfo baseCtor = baseType.GetConstructor(ctorParams);

			// call base init
			ILGenHelper il = new ILGenHelper(ctor.GetILGenerator());
			il.Ldarg_0();
			il.Ldarg_1();
			il.Ldarg_2();
			il.CallCtor(baseCtor);
			il.Ret();

			GenClassProps(tb, baseType, tbl);

			SetSerializableAttr(tb, m_typeDictionary.GetTypeOf("System.SerializableAttribute"));

			return ctor;
		}

		/// <summary>
		/// For each column, defines a typed property whose accessors go through the base Row at the
		/// column's ordinal. Nullable columns also get IsNull&lt;Name&gt; and SetNull&lt;Name&gt;.
		/// The access flags Family (4) | FamANDAssem (2) combine to 6, which in the member access
		/// mask equals Public.
		/// </summary>
		void GenClassProps(TypeBuilder tb, Type baseType, DataTable tbl)
		{
			foreach (DataColumn col in tbl.Columns) {
				MethodBuilder meth;
				ILGenHelper il;
				// add property
				Type dataType = col.DataType;

				// add IsNull
				if (col.AllowDBNull) {
					meth = tb.DefineMethod("IsNull" + col.ColumnName,
								MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig,
								CallingConventions.Standard, m_booleanType, Type.EmptyTypes);
					il = new ILGenHelper(meth.GetILGenerator());
					il.Ldarg_0();
					il.CallvMethod(baseType.GetMethod("get_Row"));
					// The ordinal is captured as a constant at build time, so the generated
					// accessors depend on the run-time table keeping the same column order.
					il.Ldc_i4(col.Ordinal);
					il.CallvMethod(m_row_isNull);
					il.Ret();

					// add SetNull
					meth = tb.DefineMethod("SetNull" + col.ColumnName,
						MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig,
						CallingConventions.Standard, m_voidType, Type.EmptyTypes);
					il = new ILGenHelper(meth.GetILGenerator());
					il.Ldarg_0();
					il.CallvMethod(baseType.GetMethod("get_Row"));
					il.Ldc_i4(col.Ordinal);
					il.Ldsfld(m_dbNullFI);
					il.CallvMethod(m_row_set_Item);
					il.Ret();
				}

				PropertyBuilder propBldr = tb.DefineProperty(col.ColumnName,
					System.Reflection.PropertyAttributes.SpecialName, dataType, Type.EmptyTypes);
				GenPropAttributes(col, propBldr);

				meth = tb.DefineMethod("get_" + col.ColumnName,
					MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig |
					MethodAttributes.SpecialName, CallingConventions.Standard, dataType,
					Type.EmptyTypes);

				il = new ILGenHelper(meth.GetILGenerator());
				il.Ldarg_0();
				il.CallvMethod(baseType.GetMethod("get_Row"));
				il.Ldc_i4(col.Ordinal);
				il.CallvMethod(m_row_get_Item);
				// Value types are unboxed and copied out; other types are cast with castclass.
				// Reading a null column therefore throws InvalidCastException unless the column
				// type is Object, so callers test IsNull<Name> first.
				if (dataType.IsValueType) {
					il.Unbox(dataType);
					il.Ldobj(dataType);
				} else {
					il.Castclass(dataType);
				}
				il.Ret();
				propBldr.SetGetMethod(meth);

				meth = tb.DefineMethod("set_" + col.ColumnName,
					MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig |
					MethodAttributes.SpecialName, CallingConventions.Standard, m_voidType,
					ILGenHelper.ParamList(new Type[] { dataType }));

				il = new ILGenHelper(meth.GetILGenerator());
				il.Ldarg_0();
				il.CallvMethod(baseType.GetMethod("get_Row"));
				il.Ldc_i4(col.Ordinal);
				il.Ldarg_1();
				// The DataRow indexer takes object, so value-type arguments are boxed before the
				// store.
				if (dataType.IsValueType)
					il.Box(dataType);
				il.CallvMethod(m_row_set_Item);
				il.Ret();
				propBldr.SetSetMethod(meth);
			}
		}

		/// <summary>
		/// Completes the parent type with a static xmlStr holding the source DataSet's schema, one
		/// public field per table class, a public constructor and a protected deserialization
		/// constructor. It also adds InitializeFormats and Initialize, then creates the type.
		/// FieldAttributes Family | FamANDAssem also combine to Public.
		/// </summary>
		Type GenDataSet(TypeBuilder dataSetTB, ConstructorBuilder[] aFormatCtors) {
			// create an xmlStr field in the parent to contain the form type's schema
			FieldBuilder xmlStrFB = dataSetTB.DefineField(
				"xmlStr", m_strType, FieldAttributes.Family | FieldAttributes.FamANDAssem |
				FieldAttributes.InitOnly | FieldAttributes.Static);

			// pretty print the il
			ILGenHelper cctorIL = new ILGenHelper(
				dataSetTB.DefineConstructor(MethodAttributes.Static,
				CallingConventions.Standard, Type.EmptyTypes).GetILGenerator());

			// store off the entire schema of the data set
			cctorIL.Ldstr(m_dataSet.GetXmlSchema());
			// The schema string is taken from m_dataSet now and baked into the static constructor;
			// later changes to m_dataSet do not reach built types.
			cctorIL.Stsfld(xmlStrFB);

			cctorIL.Ret();		// all done

			// gen a field based on each table name of type table
			Hashtable  names = new Hashtable(aFormatCtors.Length);
			// Each field is named after its nested class, which is the table's "format" value, and
			// maps to that class's constructor.
			foreach (ConstructorBuilder ctor in aFormatCtors) {
				Type tbl = ctor.DeclaringType;
				FieldBuilder fb = dataSetTB.DefineField(tbl.Name, tbl, FieldAttributes.Public);
				names.Add(fb, ctor); // store off the mapping
			}

			// gen the ctor
			ILGenHelper il = new ILGenHelper(
				dataSetTB.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard,
				Type.EmptyTypes).GetILGenerator());
			il.Ldarg_0();
			il.Ldstr(dataSetTB.Name);
			// The public constructor passes the generated type's own name to AdgDataSet(string).
			il.CallCtor(m_dgDataSetCI);
			il.Ret();

			// gen the deserialize (this) ctor
			Type[] serializeParams = { m_serializationInfoType, m_streamingContextType };
			// This lookup includes non-public constructors, so the base serialization constructor
			// is found even when it is protected.
			ConstructorInfo serializeCtor = m_dgDataSetType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, serializeParams, null);

			il = new ILGenHelper(
				dataSetTB.DefineConstructor(MethodAttributes.Family, CallingConventions.Standard,
				serializeParams).GetILGenerator());
			il.Ldarg_0();
			il.Ldarg_1();
			il.Ldarg_2();
			il.CallCtor(serializeCtor);
			il.Ret();

			// gen the InitFormat
			MethodAttributes methodAttr = MethodAttributes.Family | MethodAttributes.FamANDAssem |
				MethodAttributes.HideBySig | MethodAttributes.Virtual;
			MethodBuilder initFormatsMB = dataSetTB.DefineMethod("InitializeFormats",
				methodAttr, CallingConventions.Standard, m_voidType, Type.EmptyTypes);
			il = new ILGenHelper(initFormatsMB.GetILGenerator());
			// The Hashtable's key order is not defined, so fields are assigned in no fixed order;
			// each assignment is independent of the others.
			foreach (FieldBuilder fb in names.Keys) {
				string tableName = fb.FieldType.Name;
				// verify the table exists
				if (m_dataSet.Tables[tableName] == null)
					throw new SystemException("Missing table " + tableName);
				// Stack trace: this (stfld target), then this.Tables[name] and this as the two
				// constructor arguments. Newobj consumes those two, and stfld stores the new
				// object into the field.
				il.Ldarg_0();
				il.Ldarg_0();
				il.CallMethod(m_get_Tables);
				il.Ldstr(tableName);
				il.CallvMethod(m_get_ItemByStr);
				il.Ldarg_0();
				il.Newobj(names[fb] as ConstructorBuilder);
				il.Stfld(fb);
			}
			il.Ret();

			// gen the Initialize
			methodAttr = MethodAttributes.Family | MethodAttributes.FamANDAssem |
					MethodAttributes.HideBySig | MethodAttributes.Virtual;
			il = new ILGenHelper(dataSetTB.DefineMethod("Initialize", methodAttr,
				CallingConventions.Standard, m_voidType, Type.EmptyTypes).GetILGenerator());
			// The schema must be read before InitializeFormats runs, because InitializeFormats
			// looks each table up by name in Tables.
			il.Ldarg_0();
			il.Ldsfld(xmlStrFB);
			il.Newobj(m_stringReaderCI);
			il.CallvMethod(m_base_ReadXmlSchema);

			il.Ldarg_0();
			il.CallvMethod(initFormatsMB);

			il.Ret();

			// create the data set class (note we can assume this is serializable since we inherit a serializable base class)
			SetSerializableAttr(dataSetTB, m_typeDictionary.GetTypeOf("System.SerializableAttribute"));

			// The parent is created before any nested type; nested types the runtime needs at this
			// point are supplied through the TypeResolve handler.
			return dataSetTB.CreateType();
		}

		/// <summary>
		/// Creates a pending nested type when the runtime asks for it by name during another type's
		/// creation.
		/// </summary>
		class NestedTypeResolver
		{
			readonly Module		m_mb;
			readonly Hashstack	m_nestedTypes;

			public NestedTypeResolver(Module mb, Hashstack nestedTypes)
			{
				m_mb = mb;
				m_nestedTypes = nestedTypes;
			}

			public Assembly ResolveNestedTypes(object sender, ResolveEventArgs args)
			{
				// Looks the requested name up in the shared collection and removes the entry
				// whether or not it was found. It always returns the module's assembly, which by
				// then contains any type just created.
				TypeBuilder tb = m_nestedTypes[args.Name] as TypeBuilder;
				if (tb != null)
					CreateNestedType(tb);
				m_nestedTypes.Remove(args.Name);
				return m_mb.Assembly;
			}

			/// <summary>
			/// Tries CreateType and ignores only InvalidOperationException, which lets the pop loop
			/// and the resolver attempt types whose dependencies are not yet created.
			/// </summary>
			public static void CreateNestedType(TypeBuilder tb)
			{
				try {
					tb.CreateType();
				} catch (InvalidOperationException) {
					// do nothing, expecting to get some of these
				}
			}
		}
	}
}
