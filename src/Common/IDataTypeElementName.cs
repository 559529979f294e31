/*
 * Schema element name that also carries the name of its data type.
 */
namespace CYRIVO.DataGate.Common
{
	interface IDataTypeElementName : ISchemaElementName
	{
		string DataTypeName { get; }
	}
}
