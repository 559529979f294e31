/*
 * Provides the stream forms of derivation nodes, which describe a field built from other fields by
 * substring, copy or concatenation. Each node writes short source indexes and positions around a
 * nested NetFormatFieldAttr, and the substring node adds a start and a length. NetConcatNode
 * writes a child count followed by each NetConcatBaseNode. NetDerivationElement writes the
 * derivation type byte and then hands off to the node the base class exposes as DerivedNode. Every
 * Read consumes its fields in the same order its Write produces them.
 */
using System;
using System.Linq;
using System.Xml;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
  class NetSubstrNode : SubstrNode, Serializeable
  {
      protected override Func<FormatFieldAttr> BaseFieldGen { get { return () => new NetFormatFieldAttr(Element, false); } }

    //*******************
    //* .NET Ctor
    //*******************

      public NetSubstrNode(XmlNode container) : base(container) { }
      //************************
      //*  Casting Properties
      //************************
      private NetFormatFieldAttr NetBaseField { get { return (NetFormatFieldAttr)BaseField; } }
      //*******************
      //*  Serializable
      //*******************
      #region Serializable

      public void Write(DataLink dl)
      {
        // Layout: file index, nested field attributes, source position, then substring start and
        // length; everything except the nested field is a short.
        dl.PutShort(SourceFileIndex);
        NetBaseField.Write(dl);
        dl.PutShort(SourcePosition);

        dl.PutShort(StartIndex);
        dl.PutShort(Length);
      }
      public void Read(DataLink dl)
      {
        SourceFileIndex = dl.GetShort();
        NetBaseField.Read(dl);
        SourcePosition = dl.GetShort();

        StartIndex = dl.GetShort();
        Length = dl.GetShort();
      }
      #endregion Serializable
    }
  class NetCopyNode : CopyNode, Serializeable
  {
      protected override Func<FormatFieldAttr> BaseFieldGen { get { return () => new NetFormatFieldAttr(Element, false); } }
      private NetFormatFieldAttr NetFieldAttr { get { return (NetFormatFieldAttr)FieldAttr; } }
      //*******************
      //* .NET Ctor
      //*******************

      public NetCopyNode(XmlNode container) : base(container) { }

      //*******************
      //*  Serializable
      //*******************
      #region Serializable

      public void Write(DataLink dl)
      {
        // A copy uses the same layout as a substring, without the start and length.
        dl.PutShort(SourceFileIndex);
        NetFieldAttr.Write(dl);
        dl.PutShort(SourcePosition);
      }
      public void Read(DataLink dl)
      {
        SourceFileIndex = dl.GetShort();
        NetFieldAttr.Read(dl);
        SourcePosition = dl.GetShort();
      }
      #endregion Serializable
    }
  class NetConcatNode : ConcatNode, Serializeable
  {
      /// <summary>
      /// Children are built through this factory; Read passes null for the element argument.
      /// </summary>
      protected override Func<XmlElement, ConcatBaseNode> ConcatBaseGen { get { return (bx) => new NetConcatBaseNode(Element, bx); } }
      
      //*******************
      //* .NET Ctor
      //*******************
      public NetConcatNode(XmlNode container) : base(container) { }
      //*******************
      //*  Serializable
      //*******************
      #region Serializable

      public void Write(DataLink dl)
      {
        // The child count is a short. Cast throws InvalidCastException if any child is not a
        // NetConcatBaseNode.
        dl.PutShort(Children.Count);
        foreach (NetConcatBaseNode con in Children.Cast<NetConcatBaseNode>())
          con.Write(dl);
      }
      public void Read(DataLink dl)
      {
        // Creates each child with no element and lets it read its own fields, keeping the order in
        // which they arrived.
        var numChildren = dl.GetShort();
        Children = new System.Collections.Generic.List<ConcatBaseNode>(numChildren);
        for (int i = 0; i < numChildren; i++)
        {
          NetConcatBaseNode con = (NetConcatBaseNode)ConcatBaseGen(null);
          con.Read(dl);
          Children.Add(con);
        }
      }
      #endregion Serializable
    }
  class NetConcatBaseNode : ConcatBaseNode, Serializeable
  {
      protected override Func<FormatFieldAttr> BaseFieldGen { get { return () => new NetFormatFieldAttr(Element, false); } }

    //*******************
    //* .NET Ctor
    //*******************

      public NetConcatBaseNode(XmlNode container, XmlElement element) : base(container, element) { }
      //*******************
      //*  Casting Properties
      //*******************
      private NetFormatFieldAttr NetBaseField { get { return (NetFormatFieldAttr)BaseField; } }

      //*******************
      //*  Serialization
      //*******************
      #region Serialization

      public void Write(DataLink dl)
      {
        // Layout: base file index, nested field attributes, then source position.
        dl.PutShort(BaseFileIndex);
        NetBaseField.Write(dl);
        dl.PutShort(SourcePosition);
      }
      public void Read(DataLink dl)
      {
        BaseFileIndex = dl.GetShort();
        NetBaseField.Read(dl);
        SourcePosition = dl.GetShort();
      }

      #endregion Serialization
    }
  class NetDerivationElement : DerivationElementConverter, Serializeable
  {
    protected override Func<ConcatNode> ConcatNodeGen { get { return () => new NetConcatNode(Element); } }
    protected override Func<CopyNode> CopyNodeGen { get { return () => new NetCopyNode(Element); } }
    protected override Func<SubstrNode> SubstrNodeGen { get { return () => new NetSubstrNode(Element); } }
    
    //*******************
    //* .NET Ctor
    //*******************

    public NetDerivationElement(XmlNode container) : base (container) { }

    //*******************
    //*  Serializeable
    //*******************
    #region Serializeable

    public void Write(DataLink dl)
    {
      // The type byte is always written. Node data follows only when DerivedNode implements
      // Serializeable, so a null node adds nothing.
      dl.PutByte((byte)Type);
      if (DerivedNode as Serializeable != null)
        ((Serializeable)DerivedNode).Write(dl);
    }
    public void Read(DataLink dl)
    {
      // Reads the type byte, then reads node data only under the same condition that Write uses.
      Type = (DerivedType)dl.GetByte();
      if (DerivedNode is Serializeable)
        ((Serializeable)DerivedNode).Read(dl);
    }

    #endregion Serializeable
  }
}
