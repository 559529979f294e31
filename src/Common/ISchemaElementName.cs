/*
 * Editor-hidden contract exposing LocalName, NamespaceURI and Name, with IEquatable equality
 * between instances.
 */
using System; 
namespace CYRIVO.DataGate.Common
{
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public interface ISchemaElementName : IEquatable<ISchemaElementName> 
	{
		string LocalName    { get; }
		string NamespaceURI { get; }
		string Name         { get; }
	}
}
