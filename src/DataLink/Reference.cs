/*
 * Immutable record that pairs an assembly name with a namespace and the prefix used for it.
 */
namespace CYRIVO.DataGate.DataLink
{
	class Reference
	{
		public readonly string AssemblyName;
		public readonly string NameSpace;
		public readonly string Prefix;
		public Reference(string assembly, string nameSpace, string prefix)
		{
			this.AssemblyName = assembly;
			NameSpace = nameSpace;
			Prefix = prefix;
		}
	}
}
