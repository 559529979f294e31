using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using System.IO;

namespace CYRIVO.Runtime {
	/// <summary>
	/// Discovers IConverterFactory exports in DLLs from the relative search path, the assembly
	/// folder and the shared install folder, in that order.
	/// </summary>
	internal class ExternalConverter
	{
		static ExternalConverter externalConverter;

		[ImportMany(typeof(IConverterFactory))]
		private IEnumerable<IConverterFactory> converters;
		private CompositionContainer _container;

		public static IEnumerable<IConverterFactory> GetConverterFactories()
		{
			// Built once on first use; later calls reuse the same factories without searching the
			// folders again.
			if (externalConverter == null)
			{
				externalConverter = new ExternalConverter();
			}

			return externalConverter.converters;
		}

		private ExternalConverter()
		{
			List<string> searchPaths = new List<string>();
			// locations where to search for codepage converter...
			// 1. Application's relative search path
			searchPaths.Add(AppDomain.CurrentDomain.RelativeSearchPath);

			// 2. client application folder
			searchPaths.Add(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

			// 3. Shared folder
			Version vers = Assembly.GetExecutingAssembly().GetName().Version;
			string sharedFolder = string.Format("{0}.0", vers.Major);
			// The shared folder is keyed by the major version only, so version 3.2 of this
			// assembly searches "3.0".
			string closeClientPath = Path.Combine(Environment.GetEnvironmentVariable("CommonProgramFiles"), "CYRIVO Shared", "Client", sharedFolder, "EbcdicMef");
			searchPaths.Add(closeClientPath);

			try
			{
				var catalog = new AggregateCatalog();
				foreach (string searchPath in searchPaths)
				{
					if (Directory.Exists(searchPath))
					{
						foreach (string lib in Directory.GetFiles(searchPath).Where(lib => lib.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
						{
							if (ExternalConverter.TryGetTypes<IConverterFactory>(lib, out IEnumerable<Type> types))
							{
								catalog.Catalogs.Add(new TypeCatalog(types));
							}
						}
					}
				}

				_container = new CompositionContainer(catalog);
				// Composition fills converters through the ImportMany attribute; if it throws, the
				// catch leaves an empty array instead.
				_container.ComposeParts(this);
			}
			catch
			{
				converters = new IConverterFactory[0];
			}

			// fallback to an empty list if something went wrong
			converters = converters ?? new IConverterFactory[0];
		}

		internal static bool TryGetTypes<T>(string file, out IEnumerable<Type> types)
		{
			// get types in assembly (we may be parsing external assembly)
			try
			{
				Assembly asm = Assembly.LoadFrom(file);
				types = ExternalConverter.GetMefTypes<T>(asm.DefinedTypes);
			}
			catch (ReflectionTypeLoadException e)
			{
				// we load up all types including those not fully defined
				types = ExternalConverter.GetMefTypes<T>(e.Types);
			}
			catch (BadImageFormatException)
			{
				// not a loadable .NET assembly
				types = new Type[0];
			}
			// A file counts only if it defines at least one type exporting IConverterFactory;
			// other DLLs are never added to the catalog.
			return types.Count() > 0;
		}

		private static List<Type> GetMefTypes<T>(IEnumerable<Type> assyTypes)
		{
			List<Type> listOfMefTypes = new List<Type>();
			foreach (Type type in assyTypes.Where(t => t != null))
			{
				// is type an MEF type?
				ExportAttribute attrib = (ExportAttribute)type?.GetCustomAttribute(typeof(ExportAttribute));
				// if so, check its parameter for being of correct kind
				if (attrib != null && attrib.ContractType == typeof(T))
				{
					listOfMefTypes.Add(type);
				}
			}
			return listOfMefTypes; // what we found (if any)
		}
	}
}
