using System.ComponentModel.Composition;
using System.Linq;
using System.ComponentModel.Composition.Hosting;
using System.Collections.Generic;
using System.Reflection;
using System;
using System.IO;

namespace CYRIVO.Runtime {
  /// <summary>
  /// Lazily creates one shared instance; the creation is not synchronized.
  /// </summary>
  internal class CodePageMapper {
    static CodePageMapper codePageMapper;

    [ImportMany(typeof(ICodePageConverter))]
    IEnumerable<ICodePageConverter> mappers;

    public static IEnumerable<ICodePageConverter> GetMappers() {
      if (codePageMapper == null) {
        codePageMapper = new CodePageMapper();
      }
      return codePageMapper.mappers;
    }

    CompositionContainer _container;

    private CodePageMapper() {
      // add the paths we want to use when looking for DLLs
      List<string> paths = new List<string>();
      // RelativeSearchPath may be null; the existence check below skips missing paths.
      paths.Add(AppDomain.CurrentDomain.RelativeSearchPath); // application directory(or bin folder)
      paths.Add(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
      Version version = Assembly.GetExecutingAssembly().GetName().Version;
      string versionStr = string.Format("{0}.0", version.Major);
      string pathForDefaultConverters = Path.Combine(Environment.GetEnvironmentVariable("CommonProgramFiles"), @"CYRIVO Shared", @"Client", versionStr, @"EbcdicMef");
      paths.Add(pathForDefaultConverters); //CommonProgramFiles directory
      try {
        AggregateCatalog catalog = new AggregateCatalog();
        foreach (string path in paths) {
          if (Directory.Exists(path)) {
            // Only the .dll files whose types ExternalConverter accepts are added to the catalog.
            foreach (string lib in Directory.GetFiles(path).Where(lib => lib.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))) {
              IEnumerable<Type> types;
              if (ExternalConverter.TryGetTypes<ICodePageConverter>(lib, out types)) {
                catalog.Catalogs.Add(new TypeCatalog(types));
              }
            }
          }
        }
        _container = new CompositionContainer(catalog);
        CompositionBatch batch = new CompositionBatch();
        batch.AddPart(this);
        // Composing fills the ImportMany field with every converter found.
        _container.Compose(batch);
      } catch {
        // we could have an exception about the metadata because the the exported type has more
        // metadata information then in the Attribute.
        mappers = new ICodePageConverter[0]; // no converters
      }
      // Keeps mappers non-null, so callers can always enumerate it.
      mappers = mappers ?? new ICodePageConverter[0]; // if no converters, then create empty array
    }
  }
}
