using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using System.Resources;

// Information about this assembly is defined by the following attributes. 
// Change them to the values specific to your product.

[assembly: AssemblyTitle("DataGate Client")]
[assembly: AssemblyProduct("DataGate Client")]
[assembly: AssemblyCopyright("Copyright © CYRIVO 1989,2014")]
[assembly: AssemblyCompany("CYRIVO")]
[assembly: NeutralResourcesLanguage("en")]

[assembly: AssemblyVersion("17.0.54.0")]
