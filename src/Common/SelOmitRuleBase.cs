/*
 * Abstract base for rule converters: subclasses give a length and write their own element under a
 * parent.
 */
namespace CYRIVO.DataGate.Common
{
  using System.Xml;

  abstract class SelOmitRuleBase : XmlElementConverter
  {
    public abstract int Length { get; }

    public abstract XmlElement CreateElement(XmlElementConverter parent);

    public SelOmitRuleBase(XmlNode container, ISchemaElementName name)
      : base(container, name)
    {

    }

  }
}
