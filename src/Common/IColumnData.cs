/*
 * Internal column contract: converts to and from XML text and exposes ColumnName.
 */
namespace CYRIVO.DataGate.Common
{
	interface IColumnData
	{
		string ToXmlString ();

		void FromXmlString (string value);

		string ColumnName { get; }
	}
}
