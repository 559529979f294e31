namespace CYRIVO.DataGate.Common
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Xml;

   /// <summary>
   /// Represents a base-object path in the BaseObject.XSD document type.
   /// </summary>
   internal class XmlBaseObject : XmlElementConverter
   {
      private char[] m_base;
      private static readonly BaseObjectElement s_name = new BaseObjectElement();

      public XmlBaseObject(XmlNode container, XmlElement element)
         : base(container, element, s_name)
      {
      }

      /// <summary>
      /// If the base path is relative, (does not start with "/"), then this method
      /// creates an absolute path using the supplied root as the beginning of the
      /// path. <paramref name="root"/> is not validated at all, just simple-minded
      /// string catenation is performed.
      /// If <paramref name="bMemberPaths"/> is false, then the path definesn the path
      /// to be a directory.
      /// </summary>
      public void MakePathAbsolute(string root, bool bMemberPaths)
      {
         if (string.IsNullOrEmpty(root))
            return;                   // Can't make relative base object absolute without a root to use

         // Example, not members: "cust.dat" with root "/data" has 1 part, fewer than 2, giving
         // "/data/cust.dat". "a/cust.dat" already has 2 parts and becomes "/a/cust.dat".
         string rel = new string(ToCharArray());
         if (!rel.StartsWith("/", StringComparison.Ordinal))   // It's a recognized convention for paths to start with '/'
         {
            int n = 1;  // Exclude file name, which is the last element of the path
            if (bMemberPaths)
               ++n;      // Exclude member name as well
            if (rel.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Length < n + 1)
            {
               root = root.TrimEnd('/');
               FromCharArray((root + '/' + rel).ToCharArray());
            }
            else
               FromCharArray(('/' + rel).ToCharArray());
         }
      }

      /// <summary>
      /// Makes the path relative if the path starts with the <paramref name="root"/> path.  If
      /// the root is null or empty, or the path doesn't start with <paramref name="root"/>, no
      /// relativization takes place, and so the presently-known and maintained path isn't changed.
      /// In the case of members, who are inside files, the directories are relativized, but not the
      /// file name.  <paramref name="bForMembers"/> makes that adjustment.
      /// </summary>
      public void MakePathRelative(string root, bool bForMembers)
      {
         Func<string, IEnumerable<string>> toParts = path => path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
         if (root != null && root.Length > 0)
         {
            IEnumerable<string> baseParts = toParts(new string(ToCharArray()));
            IEnumerator<string> rootPartsEnum = toParts(root).GetEnumerator();
            // Skips leading parts that match the root, ignoring case. The root enumerator is
            // shared, so skipping stops once the root runs out. Example: base "/data/sub/f" with
            // root "/data/sub" leaves ["f"]; with root "/data" it leaves ["sub","f"], which has
            // the wrong length, so the path is left unchanged.
            string[] result = baseParts.SkipWhile(part => rootPartsEnum.MoveNext() && part.Equals(rootPartsEnum.Current, StringComparison.OrdinalIgnoreCase)).ToArray();
            int n = 1;  // The "file" in most cases is the final portion of the path and can't be relativized to the root.
            if (bForMembers)
               ++n;     // In the case of members, also don't relativize the member name.  Both of these are used differently
            if (result.Length == n)
               FromCharArray(result.Aggregate((c1, c2) => c1 + '/' + c2).ToCharArray());
         }
      }

      /// <summary>
      /// Cached after the first read; later edits to the "name" attribute are not seen.
      /// </summary>
      public char[] ToCharArray()
      {
         if (m_base == null)
            m_base = GetAttribute("name").ToCharArray();
         return m_base;
      }

      /// <summary>
      /// Element is null for objects created detached; the value then lives only in m_base until
      /// CreateElement writes it.
      /// </summary>
      public void FromCharArray(char[] val)
      {
         m_base = val;
         if (Element != null)
            SetAttribute("name", new string(m_base));
      }

      // This is different from the flavor in Base, where the Parent is an
      // XmlNode; here we expect to be given an XmlBaseObjects already created,
      // because the BaseObject grammar limits it the containing element so much
      // that it really is the only usefully proper "container."
      public XmlElement CreateElement(XmlBaseObjects parent)
      {
         Parent = parent.Element;
         CreateElement(false);
         SetAttribute("name", new string(m_base));
         return Element;
      }
   }
}
