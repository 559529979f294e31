/*
 * Reads and writes a file's creation settings as attributes of one XML element in a document. Each
 * property is read from its attribute on first access, falls back to a default from the derived
 * class's Defaults dictionary, and is then cached. The setters only change the cache. CreateDoc
 * clears the document, creates a new element and writes every property value back as attributes.
 */
namespace CYRIVO.DataGate.Common
{
   using System.Collections.Generic;
   using System.Globalization;
   using System.Linq;
   using System.Xml;

   /// <summary>
   /// A base implementation for converting a FileCreateAttr instance
   /// with valid members to an object that represents those members
   /// in an XPlat-defined XML document.  For a typical use case, see
   /// <see cref="FileCreateAttrsXMLOut"/>.
   /// </summary>
   internal abstract class XmlFileCreateAttr : XmlElementConverter
   {
      public XmlFileCreateAttr( XmlDocument container )
         : base( container, s_name )
      {
      }

      public XmlDocument XDoc => Parent as XmlDocument;

      static readonly ISchemaElementName s_name = new FileCreateAttrElement();

      protected abstract IDictionary<string, object> Defaults { get; }

      /// <summary>
      /// Defaults must hold a key for every attribute read here, because a missing key throws
      /// KeyNotFoundException; a null default for a missing attribute throws ArgumentNullException.
      /// </summary>
      private string GetAttrOrDefault(string attr)
      {
         return base.GetAttribute(attr, Defaults[attr]);
      }

      private bool GetXsdBooleanAttrOrDefault(string attr)
      {
         // The cast requires the stored default to be a boxed bool.
         return base.GetXsdBooleanAttribute(attr, (bool)Defaults[attr]);
      }

      private void SetXsdBooleanAttr(string attr, bool value)
      {
         SetAttribute(attr, value ? XmlFileCreateAttr.XsdTrue : XmlFileCreateAttr.XsdFalse);
      }

      #region Properties

      private int? m_maxMembers;
      public int MaxMembers
      {
         get
         {
            // Parsing uses the invariant culture, so "1000" reads as 1000 on any locale, while
            // "1,000" throws FormatException.
            if (!m_maxMembers.HasValue)
            {
               string s = GetAttrOrDefault("maxMembers");
               m_maxMembers = int.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
            }
            return m_maxMembers.Value;
         }
         protected set
         {
            m_maxMembers = value;
         }
      }

      private bool? m_reuseDeleted;
      public bool ReuseDeletedRecords
      {
         get
         {
            // The defaulted value is cached too, so a later change to the attribute is not picked
            // up by this getter.
            if (!m_reuseDeleted.HasValue)
               m_reuseDeleted = GetXsdBooleanAttrOrDefault("reuseDeleted");
            return m_reuseDeleted.Value;
         }
         protected set
         {
            m_reuseDeleted = value;
         }
      }

      private bool? m_allowRecordUpdate;
      public bool AllowRecordUpdates
      {
         get
         {
            if (!m_allowRecordUpdate.HasValue)
               m_allowRecordUpdate = GetXsdBooleanAttrOrDefault("allowRecordUpdate");
            return m_allowRecordUpdate.Value;
         }
         protected set
         {
            m_allowRecordUpdate = value;
         }
      }

      private bool? m_allowRecordDelete;
      public bool AllowRecordDeletes
      {
         get
         {
            if (!m_allowRecordDelete.HasValue)
               m_allowRecordDelete = GetXsdBooleanAttrOrDefault("allowRecordDelete");
            return m_allowRecordDelete.Value;
         }
         protected set
         {
            m_allowRecordDelete = value;
         }
      }

      private bool? m_checkFormatLevels;
      public bool CheckFormatLevels
      {
         get
         {
            if (!m_checkFormatLevels.HasValue)
               m_checkFormatLevels = GetXsdBooleanAttrOrDefault("checkFormatLevels");
            return m_checkFormatLevels.Value;
         }
         protected set
         {
            m_checkFormatLevels = value;
         }
      }

      private ShareTypes? m_shareType;
      public ShareTypes ShareType
      {
         get
         {
            if (!m_shareType.HasValue)
            {
               string s = GetAttrOrDefault("shareType");
               // The string overload of GetShareType maps the attribute text to ShareTypes;
               // CreateDoc writes the value back through its int overload.
               m_shareType = FileCreateAttrElement.GetShareType(s);
            }
            return m_shareType.Value;
         }
         protected set
         {
            m_shareType = value;
         }
      }

      private int? m_waitForFile;
      public int WaitForFile
      {
         get
         {
            if (!m_waitForFile.HasValue)
            {
               string sWaitForFile = GetAttrOrDefault("waitForFile");
               m_waitForFile = int.Parse(sWaitForFile, CultureInfo.InvariantCulture);
            }
            return m_waitForFile.Value;
         }
         protected set
         {
            m_waitForFile = value;
         }
      }

      private int? m_waitForRecord;
      public int WaitForRecord
      {
         get
         {
            if (!m_waitForRecord.HasValue)
            {
               string sWaitForRecord = GetAttrOrDefault("waitForRecord");
               m_waitForRecord = int.Parse(sWaitForRecord, CultureInfo.InvariantCulture);
            }
            return m_waitForRecord.Value;
         }
         protected set
         {
            m_waitForRecord = value;
         }
      }

      private int? m_waitForEOF;
      public int WaitForEof
      {
         get
         {
            if (!m_waitForEOF.HasValue)
            {
               string sWaitForRecord = GetAttrOrDefault("waitForEOF");
               m_waitForEOF = int.Parse(sWaitForRecord, CultureInfo.InvariantCulture);
            }
            return m_waitForEOF.Value;
         }
         protected set
         {
            m_waitForEOF = value;
         }
      }

      private int? m_deletedRatioAllowed;
      public int DeletedRatioAllowed
      {
         get
         {
            if (!m_deletedRatioAllowed.HasValue)
            {
               string sDeletedRatioAllowed = GetAttrOrDefault("deletedRatioAllowed");
               m_deletedRatioAllowed = int.Parse(sDeletedRatioAllowed, CultureInfo.InvariantCulture);
            }
            return m_deletedRatioAllowed.Value;
         }
         protected set
         {
            m_deletedRatioAllowed = value;
         }
      }
      #endregion

      /// <summary>Master create from FileAttrs</summary>
      public XmlElement CreateDoc()
      {
         // The whole document is cleared first, so the old element is detached before the new one
         // is created.
         XDoc.RemoveAll();
         XDoc.CreateProcessingInstruction("xml", "version=\"1.0\"");
         CreateElement();

         // Each getter runs after the new, empty element exists, so a property not yet read or set
         // finds no attribute there and is written out as its default.
         SetAttribute("maxMembers", MaxMembers);
         // Booleans go through SetXsdBooleanAttr because bool.ToString would give True and False,
         // which are not the XSD literals.
         SetXsdBooleanAttr("reuseDeleted", ReuseDeletedRecords);
         SetXsdBooleanAttr("allowRecordUpdate", AllowRecordUpdates);
         SetXsdBooleanAttr("allowRecordDelete", AllowRecordDeletes);
         SetXsdBooleanAttr("checkFormatLevels", CheckFormatLevels);
         SetAttribute("shareType", FileCreateAttrElement.GetShareType((int)ShareType));
         SetAttribute("waitForFile", WaitForFile);
         SetAttribute("waitForRecord", WaitForRecord);
         SetAttribute("waitForEOF", WaitForEof);
         SetAttribute("deletedRatioAllowed", DeletedRatioAllowed);

         return Element;
      }
   }
}
