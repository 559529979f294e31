/*
 * Manages the list of base-object paths under one container element. Paths are read lazily from
 * the bound element's baseObject children, or replaced from strings or char arrays. They can be
 * rewritten as absolute or relative against a root, and serialized into a fresh document, with
 * each path held by an XmlBaseObject. CreateDoc relies on the container passed in being an
 * XmlDocument.
 */
namespace CYRIVO.DataGate.Common
{
   using System;
   using System.Collections;
   using System.Collections.Generic;
   using System.Linq;
   using System.Xml;

   internal class XmlBaseObjects : XmlElementConverter
   {
      private static readonly BaseObjectsElement s_name = new BaseObjectsElement();

      List<XmlBaseObject> m_baseObjects;

      /// <summary>
      /// Builds a new document on each access, holding only a declaration and an empty container
      /// element.
      /// </summary>
      public static XmlDocument None
      {
         get
         {
            XmlDocument doc = SchemaNamespace.CreateSecureDoc();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", string.Empty, string.Empty));
            var bases = new XmlBaseObjects(doc);
            bases.CreateElement();
            return bases.Doc;
         }
      }

      public XmlBaseObjects(XmlNode container)
         : base(container, s_name)
      {

      }

      /// <summary>
      /// Tell me how to generate a derived class of XmlBaseObject.
      /// Used for forms services.
      /// </summary>
      protected virtual Func<XmlElement, XmlBaseObject> BaseGen => x => new XmlBaseObject(Element, x);

      public List<XmlBaseObject> Bases
      {
         get
         {
            // The children are read once and cached, so later edits to the XML are not seen
            // through Bases unless the list is replaced.
            if (m_baseObjects == null)
            {
               XmlNodeList baseElementNodes = GetChildren("baseObject", BaseObjectsNamespace.NSpace);
               m_baseObjects = baseElementNodes.OfType<XmlElement>().Select(x => BaseGen.Invoke(x)).ToList();
            }
            return m_baseObjects;
         }
         protected set { m_baseObjects = value; }
      }

      public void MakePathsAbsolute(string root, bool bIsMember)
      {
         foreach (XmlBaseObject curBaseElem in Bases)
            curBaseElem.MakePathAbsolute(root, bIsMember/*bMemberPaths*/);
      }

      public void MakePathsRelative(string root, bool bMember)
      {
         foreach (XmlBaseObject curBaseElem in Bases)
            curBaseElem.MakePathRelative(root, bMember);
      }

      private XmlDocument XDoc => Parent as XmlDocument;

      protected void InitXDoc()
      {
         XDoc.RemoveAll();
         XDoc.CreateProcessingInstruction("xml", "version=\"1.0\"");
      }

      public string[] BaseStrings
      {
         get
         {
            char[][] chars = ToCharArrays();

            var bases = new string[chars.GetLength(0)];
            for (int i = 0; i < bases.Length; i++)
               bases[i] = new string(chars[i]);

            return bases;
         }
         set
         {
            // A null array is treated as an empty list of paths.
            char[][] chars = new char[(value == null ? 0 : value.Length)][];
            for (int i = 0; i < chars.GetLength(0); i++)
               chars[i] = value[i].ToCharArray();

            FromCharArrays(chars);
         }
      }

      public char[][] ToCharArrays()
      {
         var list = new ArrayList();
         foreach (XmlBaseObject curBaseElem in Bases)
            list.Add(curBaseElem.ToCharArray());
         return list.ToArray(typeof (char[])) as char[][];  // no possibility of null from this
      }

      public void FromCharArrays(char[][] aBases)
      {
         // Replaces the cached list, so later reads of Bases, BaseStrings and CreateDoc use these
         // paths instead of the element's children.
         Bases = new List<XmlBaseObject>(aBases.GetLength(0));
         foreach (char[] curBase in aBases)
         {
            var b = new XmlBaseObject(Element, null);
            b.FromCharArray(curBase);
            Bases.Add(b);
         }
      }

      /// <summary>Utility method for both "base paths" and "member paths."  The tags are the same in either case.</summary>
      public XmlDocument CreateDoc()
      {
         // The container element must exist before each path element is appended under it through
         // CreateElement(this).
         InitXDoc();
         CreateElement();

         // Make <baseObject> groups.
         foreach (XmlBaseObject b in Bases)
            b.CreateElement(this);

         return XDoc;
      }
   }
}
