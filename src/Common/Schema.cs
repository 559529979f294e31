namespace CYRIVO.DataGate.Common
{
    /// <summary>
    /// Target namespaces of the file-definition schemas, one per XSD, taken from the element-name
    /// classes so that readers, writers and the schemas agree.
    /// </summary>
    internal static class Schema
    {
        internal static class FileDef
        {
            public const string TargetNamespace = FileDefNamespace.NSpace;
        }

        internal static class FieldTypeAttr
        {
            public const string TargetNamespace = FieldTypeAttrNamespace.NSpace;
        }

        internal static class JoinRef
        {
            public const string TargetNamespace = JoinRefNamespace.NSpace;
        }
    }
}
