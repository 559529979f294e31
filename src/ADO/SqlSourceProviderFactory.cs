/*
 * Hands out a new SqlSource on every Create call.
 */
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.ADO
{
	internal class SqlSourceProviderFactory
	{
		public ISourceProvider Create() {
			return new SqlSource();
		}
	}
}
