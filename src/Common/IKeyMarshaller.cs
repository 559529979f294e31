/*
 * Get and Put pair acting on a DataRow with a key-part count.
 */
using System.Data;

namespace CYRIVO.DataGate.Common
{
	interface IKeyMarshaller
	{
		void GetKey (DataRow format, int cKeyParts);

		void PutKey (DataRow format, int cKeyParts);
	}
}
