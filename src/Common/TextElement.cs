/*
 * Names the "text" element, with the namespace supplied by the caller so the same local name can
 * be matched in different namespaces.
 */
namespace CYRIVO.DataGate.Common {
    internal class TextElement : SchemaElementName {
        public const string ElemName = "text";

        public TextElement(string nspace)
            : base(ElemName, nspace) {
        }
    }
}
