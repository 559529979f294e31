using System.Xml;
using CYRIVO.DataGate.Common.Util;

namespace CYRIVO.DataGate.Common {
    internal abstract class SchemaNamespace : ISchemaElementName {
        public abstract string LocalName { get; }

        /// <summary>
        /// Namespace prefix for this project's well-known namespaces.
        /// </summary>
        public const string NsPrefix = @"http://schema.cyrivo.com/DataGate/";

        /// <summary>
        /// This is to ensure that all XML objects created internally are isolated from any object model it may accidentally read.
        /// Some of our XML may come from arbitrary sources.
        /// XmlSecureResolver was not the answer.
        /// </summary>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("SecurityIntelliSenseCS", "MS_REL009:SecureXmlResolverMustBeSet", Justification = "Suppressed as this is to ensure that all XML objects created internally are isolated from any object model it may accidentally read")]
        public static XmlDocument CreateSecureDoc() {
            // A null resolver stops documents from fetching external entities or DTDs.
            return new XmlDocument {
                XmlResolver = null
            };
        }

        public SchemaNamespace(string ns) {
            NamespaceURI = ns;
        }

        public string NamespaceURI { get; }

        /// <summary>
        /// Identity is the namespace and local name joined with ':'; equality and hashing both use
        /// this ordinal string.
        /// </summary>
        public string Name => NamespaceURI + ":" + LocalName;

        public override int GetHashCode() {
            return ClrStringHelpers.GetHashCodeOrdinal(Name);
        }

        public override bool Equals(object obj) {
            ISchemaElementName s = obj as ISchemaElementName;
            // Any ISchemaElementName with the same Name is equal, even one of another type.
            return s != null ? string.CompareOrdinal(Name, s.Name) == 0 : base.Equals(obj);
        }

        public bool Equals(ISchemaElementName other) {
            return Equals((object) other);
        }
    }

    /// <summary>
    /// Base class for handling trivial elements such as &lt;text&gt; (as opposed to DataGateElement visitors and DataGateTypes visitors).
    /// </summary>
    internal class SchemaElementName : SchemaNamespace {
        public SchemaElementName(string element, string ns)
            : base(ns) {
            LocalName = element;
        }

        public override string LocalName { get; }

        public virtual ISchemaElementName Copy() => new SchemaElementName(LocalName, NamespaceURI);

        /// <summary>
        /// An empty namespace matches an element in any namespace; otherwise both local name and
        /// namespace must match exactly.
        /// </summary>
        public bool CheckName(XmlElement element) => element != null && element.LocalName == LocalName
                                                     && (string.IsNullOrEmpty(NamespaceURI) || element.NamespaceURI == NamespaceURI);
    }
}
