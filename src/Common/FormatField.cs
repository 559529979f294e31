/*
 * Reads a field definition element, lazily building its attribute, version and derivation helpers
 * through overridable factories, and can write the field back out. The static helpers walk a
 * parent's field children in document order and give each one an offset equal to the sum of the
 * earlier lengths. They also index the fields by name without regard to case. CreateElement writes
 * length, location and usage flags, then the version, attribute and derivation children, in that
 * order.
 */
namespace CYRIVO.DataGate.Common
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Collections.Specialized;
  using System.Xml;

  class FormatField : XmlElementConverter
  {
    private static readonly FormatFieldElement s_name = new FormatFieldElement();

    protected static Version s_ver  = new Version(1, 0, 2, 0);

    private FormatFieldAttr m_fieldAttr;
    private FileDefVersion m_version;
    private DerivationElementConverter m_derivation;
    private FieldUsages? m_fieldUsage;

    #region static
    /// <summary>
    /// Enumerates FormatField derived types (which are subclasses of XmlElementConverter)
    /// </summary>
    /// <param name="parent">parent <code>XmlElement</code></param>
    private static IEnumerable<T> GetAllFields<T>(
      XmlElement parent, bool bRefFileDefined, 
      Func<XmlElement, int, bool, T> generator
    ) where T : FormatField
    {
      // Offsets accumulate lazily as the sequence is enumerated; for lengths 4, 10 and 2 the
      // fields get offsets 0, 4 and 14.
      int offset = 0;

      foreach (XmlElement childElem in parent.GetChildElements(s_name))
      {
        // The generator receives the offset before this field's own length is added.
        T field = generator(childElem, offset, bRefFileDefined);
        offset += field.Length;
        yield return field;
      }
    }

    /// <summary>
    /// creates an ordered collection of FormatFields (which are XmlElementConverter derived types)
    /// </summary>
    /// <typeparam name="T">FormatField derived type</typeparam>
    /// <param name="parent">parent XmlNode</param>
    public static OrderedDictionary GetIndexedFields<T>(
      XmlElement parent, bool bRefFileDefined, 
      Func<XmlElement, int, bool, T> generator, out int totalLength
    ) where T : FormatField
    {
      totalLength = 0;
      var indexedFields = new OrderedDictionary(StringComparer.OrdinalIgnoreCase);
      foreach (T field in GetAllFields<T>(parent, bRefFileDefined, generator))
      {
        // OrderedDictionary.Add throws on a duplicate key, and keys compare case-insensitively, so
        // names "Id" and "ID" collide. For lengths 4, 10 and 2, totalLength ends at 16.
        indexedFields.Add(field.FieldAttr.Name, field);
        totalLength += field.Length;
      }

      return indexedFields;
    }
    #endregion // static

    public FormatField(XmlNode container, XmlElement element, int offset, bool bRefFileDefined)
      : base(container, element, s_name)
    {
      HasRefFile = bRefFileDefined;
      Offset = offset;
    }

    public FormatField(XmlElement element, int offset, bool bRefFileDefined)
      : this(element, null, offset, bRefFileDefined)
    {

    }

    #region virtual functions (protected)

    protected virtual Func<FormatFieldAttr> FieldAttrGen
    {
      // The attribute reader is told the inverse of HasRefFile.
      get { return () => { return new FormatFieldAttr(Element, !HasRefFile); }; }
    }

    protected virtual Func<FileDefVersion> VersionGen
    {
      get { return () => { return new FileDefVersion(Element, s_ver); };}
    }

    protected virtual Func<DerivationElementConverter> DerivationGen
    {
      get { return () => { return new DerivationElementConverter(Element); }; }
    }
    #endregion // virtual functions (protected)

    public bool HasRefFile { get; private set; }
    public int Offset { get; protected set; }
    public int Length
    {
      get
      {
        // FieldAttr is null only if the factory returns null; in that case the field counts as
        // zero length.
        return FieldAttr == null
          ? 0
          : FieldAttr.FieldLength;
      }
    }

    #region Version

    public FileDefVersion Version
    {
      get
      {
        if (m_version == null)
          m_version = VersionGen();
        return m_version;
      }

      protected set
      {
        m_version = value;
      }
    }
    #endregion // Version

    #region FieldAttr

    public FormatFieldAttr FieldAttr
    {
      get
      {
        if (m_fieldAttr == null)
          m_fieldAttr = FieldAttrGen();
        return m_fieldAttr;
      }

      protected set
      {
        m_fieldAttr = value;
      }
    }
    #endregion // FieldAttr

    #region Derivation

    public DerivationElementConverter Derivation
    {
      get
      {
        if (m_derivation == null)
          m_derivation = DerivationGen();
        return m_derivation;
      }

      protected set
      {
        m_derivation = value;
      }
    }
    #endregion // Derivation

    #region FieldUsage

    public FieldUsages? FieldUsage
    {
      get
      {
        if (m_fieldUsage == null)
        {
          // A null Element yields null without caching, so later reads try again.
          if (Element == null)
            return null;

          // A missing fieldUsage attribute defaults to "both"; the allowNulls and variableLength
          // booleans then OR in extra flags.
          var fieldUsage = FormatFieldElement.GetFieldUsage(GetAttribute("fieldUsage", "both"));

          if ((bool)GetXsdBooleanAttribute("allowNulls", false))
            fieldUsage |= FieldUsages.NULLS;

          if ((bool)GetXsdBooleanAttribute("variableLength", false))
            fieldUsage |= FieldUsages.VARLEN;

          m_fieldUsage = fieldUsage;
        }

        return m_fieldUsage;
      }

      protected set
      {
        // Null, or any value lacking HIDDEN, gets the BOTH bits added, so null becomes BOTH. A
        // value with HIDDEN is stored as given.
        m_fieldUsage = value == null || (value.Value & FieldUsages.HIDDEN) == 0
          ? value.GetValueOrDefault() | FieldUsages.BOTH
          : value;
      }
    }
    #endregion // FieldUsage

    public XmlElement CreateElement(XmlElementConverter parent)
    {
      Parent = parent.Element;
      CreateElement(true);

      SetAttribute("fieldLength", Length);
      SetAttribute("location", Offset);

      string sFieldUsage = null;
      // FieldUsage.Value throws InvalidOperationException when the getter returned null.
      // BitVector32's int indexer tests a bit mask, so usage[2] checks the bit worth 2. Value 6
      // gives "both", value 3 gives "neither", and value 10 gives "input" with allowNulls true.
      var usage = new BitVector32((int)FieldUsage.Value);
      if (usage[2] && usage [4])
        sFieldUsage = "both";
      else if (usage [1])
        sFieldUsage = "neither";
      else if (usage [2])
        sFieldUsage = "input";
      else if (usage [4])
        sFieldUsage = "output";

      // With none of the masks 1, 2 or 4 set, the attribute still defaults to "both".
      if (sFieldUsage == null) sFieldUsage = "both";
      SetAttribute("fieldUsage", sFieldUsage);

      SetAttribute("variableLength", usage [16] ? XsdTrue : XsdFalse);
      SetAttribute("allowNulls",     usage [8] ? XsdTrue : XsdFalse);

      // Children are appended in this order; Derivation adds nothing when it recognises no
      // derivation kind.
      Version.CreateElement(this);
      FieldAttr.CreateElement(this);
      Derivation.CreateElement(this);

      return Element;
    }
  }
}
