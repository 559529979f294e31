/*
 * Wraps a derivation element and classifies it by its first element child as copy, substr or
 * concat, or as NOT when there is none. It then lazily builds the matching node object through
 * overridable factories. DerivedNode depends on Type, and CreateElement writes output only when
 * such a node exists.
 */
namespace CYRIVO.DataGate.Common
{
  using System;
  using System.Linq;
  using System.Xml;

  class DerivationElementConverter : XmlElementConverter
  {

    private static readonly DerivationElement s_name = new DerivationElement();

    /// <summary>
    /// Only recognised kinds are cached here, so a NOT result is worked out again on every read of
    /// Type.
    /// </summary>
    private DerivedType? m_type;
    private DerivedNodeBase m_derivedNode;

    public enum DerivedType
    {
      NOT = 0,
      COPY = 1,
      CONCAT = 2,
      SUBSTR = 3,
    }

    public DerivationElementConverter(XmlNode container) 
      : base(container, s_name)
    {
      m_type = null;
    }

    /// <summary>
    /// Subclasses can override these factories to supply other node instances, each built over the
    /// same Element.
    /// </summary>
    protected virtual Func<ConcatNode> ConcatNodeGen
    {
      get { return () => { return new ConcatNode(Element); }; }
    }

    protected virtual Func<CopyNode> CopyNodeGen
    {
      get { return () => { return new CopyNode(Element); }; }
    }

    protected virtual Func<SubstrNode> SubstrNodeGen
    {
      get { return () => { return new SubstrNode(Element); }; }
    }

    #region Type

    public DerivedType Type
    {
      get
      {
        if (m_type == null)
        {
          if (Element == null)
            return DerivedType.NOT;

          // Only the first element child of the derivation element decides the kind; without
          // one this reports NOT.
          XmlElement firstChild = Element.ChildNodes.OfType<XmlElement>().FirstOrDefault();
          if (firstChild == null)
            return DerivedType.NOT;
          switch (firstChild.LocalName)
          {
            case "copy"   : m_type = DerivedType.COPY; break;
            case "substr" : m_type = DerivedType.SUBSTR; break;
            case "concat" : m_type = DerivedType.CONCAT; break;
            default       : return DerivedType.NOT;
          }
        }
        return m_type.Value;
      }

      protected set
      {
        m_type = value;
      }
    }
    #endregion // Type

    #region DerivedNode

    public DerivedNodeBase DerivedNode
    {
      get
      {
        // For NOT, no case matches and m_derivedNode stays null, so the switch runs again on later
        // reads and the getter returns null.
        if (m_derivedNode == null)
          switch (Type)
          {
            case DerivedType.CONCAT: m_derivedNode = ConcatNodeGen(); break;
            case DerivedType.COPY  : m_derivedNode = CopyNodeGen(); break;
            case DerivedType.SUBSTR: m_derivedNode = SubstrNodeGen(); break;
          }
        return m_derivedNode;
      }
    }
    #endregion // DerivedNode

    public XmlElement CreateElement(XmlElementConverter parent)
    {
      // Parent is assigned first so the base CreateElement(false) call attaches under the parent's
      // element. When no node kind is recognised, nothing is written and the current Element is
      // returned unchanged.
      Parent = parent.Element;
      if (DerivedNode != null)
      {
        CreateElement(false);
        DerivedNode.CreateElement(this);
      }
      return Element;
    }
  }
}
