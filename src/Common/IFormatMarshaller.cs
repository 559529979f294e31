/*
 * Internal Get and Put pair, each acting on a format DataRow.
 */
using System.Data;

namespace CYRIVO.DataGate.Common
{
	interface IFormatMarshaller
	{
		void GetFormat (DataRow format);
		void PutFormat (DataRow format);
	}
}
