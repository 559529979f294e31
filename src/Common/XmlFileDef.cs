/*
 * Operates on a whole file-definition document reached through a FileDefInfo. It classifies the
 * file type and renames base files in place. It also sets or removes the field-reference link on
 * the root fileDef element. The static overloads take any XmlDocument, and the instance methods
 * apply them to the document that owns this definition.
 */
namespace CYRIVO.DataGate.Common
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.Xml.XPath;

    internal class XmlFileDef
    {
        private XmlNodeList m_bfElems = null;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public XmlFileDef(FileDefInfo info)
        {
            this.FileDefInfo = info;
            this.m_bfElems = null;
        }

        #region Properties
        public FileDefInfo FileDefInfo { get; private set; }

        /// <summary>
        /// True for the join, multiformat, SQL logical and simple file types. Any other type gives
        /// false.
        /// </summary>
        public bool IsLogicalFile
        {
            get
            {
                switch (this.FileDefInfo.FileType)
                {
                    case FileDefElement.FileType.join:
                    case FileDefElement.FileType.multiformat:
                    case FileDefElement.FileType.sqlLogical:
                    case FileDefElement.FileType.simple:
                    return true;
                    default: return false;
                }
            }
        }

        public bool IsOlePrintFile
        {
            get { return this.FileDefInfo.FileType == FileDefElement.FileType.print; }
        }

        public bool IsNetPrintFile
        {
            get { return this.FileDefInfo.FileType == FileDefElement.FileType.netPrint; }
        }

        public XmlDocument XDoc
        {
            // Null when the info's parent is not an XmlDocument.
            get { return this.FileDefInfo.Parent as XmlDocument; }
        }

        private static XmlNodeList QueryBaseFiles(XmlDocument doc)
        {
            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("fd", Schema.FileDef.TargetNamespace);
            // Selects the baseFiles elements directly under the root fileDef element, in the
            // file-definition namespace.
            return doc.SelectNodes("/fd:fileDef/fd:baseFiles", nsmgr);
        }

        private XmlNodeList BaseFilesElems
        {
            get
            {
                // The query runs once and its result is reused by later calls on this object.
                if (m_bfElems == null)
                    m_bfElems = QueryBaseFiles(this.XDoc);
                return m_bfElems;
            }
        }

        public bool HasBaseFiles
        {
            get
            {
                // Without a document there is nothing to query, so the cached query is never
                // built.
                if (this.XDoc == null)
                    return false;
                return this.BaseFilesElems.OfType<XmlElement>().Any();
            }
        }

        #endregion

        public void SetBaseFileNames(IEnumerable<string> baseFileNames)
        {
            // Builds the collection on the parent of the first matching baseFiles element, which
            // is the root fileDef. A document without baseFiles has no first match, so callers
            // should check HasBaseFiles first.
            var coll = new BaseFileCollection(this.BaseFilesElems[0].ParentNode);
            coll.ResetBaseFileNames(baseFileNames);
        }

        public void SetSqlFieldReferenceFile()
        {
            SetSqlFieldReferenceFile(this.XDoc);
        }

        public static void SetSqlFieldReferenceFile(XmlDocument doc)
        {
            var navDoc = doc.CreateNavigator();
            var nsMgr = new XmlNamespaceManager(doc.NameTable);
            nsMgr.AddNamespace("fd", Schema.FileDef.TargetNamespace);
            var xpathFileDef = navDoc.SelectSingleNode("/fd:fileDef", nsMgr);

            // Does nothing when the root is not a fileDef element in the expected namespace.
            if (xpathFileDef != null)
            {
                // On success MoveToAttribute positions the navigator on the attribute, so SetValue
                // changes that attribute. On failure the navigator stays on the element, where
                // CreateAttribute adds it.
                if (!xpathFileDef.MoveToAttribute("refFieldsFilePath", string.Empty))
                    xpathFileDef.CreateAttribute(string.Empty, "refFieldsFilePath", string.Empty, "*FIELDREF");
                else
                    xpathFileDef.SetValue("*FIELDREF");
            }
        }

        public void RemoveFieldReferenceInfo()
        {
            RemoveFieldReferenceInfo(this.XDoc);
        }

        public static void RemoveFieldReferenceInfo(XmlDocument doc)
        {
            XPathNavigator navDoc = doc.CreateNavigator();
            var nsMgr = new XmlNamespaceManager(doc.NameTable);
            nsMgr.AddNamespace("fd", Schema.FileDef.TargetNamespace);
            XPathNavigator navNode = navDoc.SelectSingleNode("/fd:fileDef/@refFieldsFilePath", nsMgr);

            // The reference elements are removed only when the root carried refFieldsFilePath. A
            // document without that attribute is left unchanged.
            if (navNode != null)
            {
                navNode.DeleteSelf();
                nsMgr.AddNamespace("fta", Schema.FieldTypeAttr.TargetNamespace);
                XPathExpression xpathRef = navDoc.Compile("//fta:reference");
                xpathRef.SetContext(nsMgr);
                // Each pass re-runs the query from the document root and deletes the first match,
                // until none remain anywhere in the document.
                while ((navNode = navDoc.SelectSingleNode(xpathRef)) != null)
                    navNode.DeleteSelf();
            }
        }
    }
}
