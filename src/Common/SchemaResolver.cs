using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace CYRIVO.DataGate.Common {
    /// <summary>
    /// Resolves schemas from the resources embedded in this assembly.
    /// The goal is to have just one DLL and this cannot be customized in the server,
    /// so we should be able to get away without embedded resource admistrivia.
    /// </summary>
    internal class SchemaResolver : XmlUrlResolver {
        private static string ResourceName(string shortName) {
            return "CYRIVO.DataGate.Client.FileDefinitionXML." + shortName;
        }

        // XmlReader calls this to resolve xsd:include file names. We get the absolute URI
        // which contains the entire filename, so the job here is to prepend the resource name prefix.
        public override object GetEntity(Uri absUri, string reserved, Type returnType) {
            // Only stream requests are served; any other return type gets null.
            if (returnType != null && returnType != typeof(Stream)) {
                return null;
            }
            // Only the last URI segment is kept, so any directory in an include path is ignored.
            string shortName = absUri.Segments[absUri.Segments.Length - 1];
            return GetSchemaStream(ResourceName(shortName));
        }

        private static void SchemaError(object o, ValidationEventArgs vea) {
            // Any schema validation warning or error aborts loading.
            throw vea.Exception;
        }

        private static Stream GetSchemaStream(string rsrcName) {
            // A missing resource gives null.
            return typeof(SchemaResolver).Assembly.GetManifestResourceStream(rsrcName);
        }

        public static XmlSchema Get(string shortName) {
            Stream sSchema = GetSchemaStream(ResourceName(shortName));
            var xmlReaderSettings = new XmlReaderSettings {
                XmlResolver = null,
                DtdProcessing = DtdProcessing.Prohibit,
                CloseInput = true
            };
            using (XmlReader r = XmlReader.Create(sSchema, xmlReaderSettings))
                return XmlSchema.Read(r, SchemaError);
        }
    }
}
