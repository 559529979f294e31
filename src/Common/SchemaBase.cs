/*
 * Wraps one schema element of an XML DOM for typed reading and writing. A converter is bound to a
 * parent node and an element name, finds an existing child element with that name or creates one,
 * and then reads or writes that element's attributes and text. Derived classes build on the
 * protected attribute helpers, and an extension method filters child elements by schema name.
 */
namespace CYRIVO.DataGate.Common
{
   using System;
   using System.Collections.Generic;
   using System.Globalization;
   using System.Linq;
   using System.Xml;

   internal static class XmlElementConverterHelpers
   {
      /// <summary>
      /// Matches the local name always, and the namespace only when the requested name has one, so
      /// a name with an empty namespace matches children in any namespace.
      /// </summary>
      public static IEnumerable<XmlElement> GetChildElements(this XmlElement This, ISchemaElementName childName)
      {
         foreach (var child in This.ChildNodes.OfType<XmlElement>())
         if (child.LocalName == childName.LocalName)
            if ((String.IsNullOrEmpty(childName.NamespaceURI) || child.NamespaceURI == childName.NamespaceURI))
               yield return child;
      }
   }

   /// <summary>
   /// Instantiate a <see cref="XmlElementConverter"/>, typically on a new object without values,
   /// and then use it to serialize the object.
   /// </summary>
   public class XmlElementConverter
   {
      public const string XsdFalse = "false";
      public const string XsdTrue = "true";

      public XmlElementConverter(XmlNode container, ISchemaElementName elementName)
         : this(container, null, elementName)
      {
      }

      public XmlElementConverter(XmlNode container, XmlElement element, ISchemaElementName elementName)
      {
         ElementName = elementName;

         // A processing instruction such as the XML declaration cannot hold the element, so its
         // next sibling becomes the parent instead.
         if (container != null && container.NodeType == XmlNodeType.ProcessingInstruction)
            container = container.NextSibling;  // skip the "declaration" if it exists.

         Parent = container;
         // With no element supplied, the existing child of Parent with this name is looked up;
         // Element stays null when there is none, and the attribute and text methods dereference
         // Element, so CreateElement must come first in that case.
         if (element == null)
            GetFirstElement();
         else
            Element = element;
      }

      protected XmlDocument Doc
      {
         get
         {
            // Works whether Parent is a node inside a document or the document itself, whose
            // OwnerDocument is null.
            XmlNode n = Parent;
            XmlDocument doc = n?.OwnerDocument;
            if (doc == null)
               doc = n as XmlDocument;
            return doc;
         }
      }

      public XmlNode Parent { get; protected set; }

      /// <summary>
      /// The Element instance is an object of the SCHEMA, not an XmlElement that appears in an
      /// XML Schema document that defines a schema. Schema defining schemas is passe.
      /// </summary>
      public XmlElement Element { get; private set; }

      /// <summary>
      /// Creates and appends a new element on every call, replacing the Element reference even if
      /// one was already bound.
      /// </summary>
      public XmlElement CreateElement(bool addXmlnsAttr = false)
      {
         Element = Doc.CreateElement(this.ElementName.LocalName, this.ElementName.NamespaceURI);
         Parent.AppendChild(Element);
         if (addXmlnsAttr)
            SetAttribute("xmlns", Element.NamespaceURI);
         return Element;
      }

      protected string GetAttribute(string name)
      {
         return Element.GetAttribute(name);
      }

      protected bool HasAttribute(string name)
      {
         return Element.HasAttribute(name);
      }


      /// <summary>
      /// Falls back to the default when the attribute is missing or empty, since GetAttribute
      /// returns an empty string for a missing one, and throws only when there is no default
      /// either.
      /// </summary>
      protected string GetAttribute(string name, object defaultValue)
      {
         string value = GetAttribute(name);
         if (!String.IsNullOrEmpty(value))
            return value;
         if (defaultValue != null)
            return defaultValue.ToString();
         throw new ArgumentNullException(nameof(defaultValue));
      }

      /// <summary>
      /// XSD forms such as true, false, 1 and 0 are tried first; other text is parsed as an
      /// integer, so "2" gives true, while non-numeric text throws FormatException from int.Parse.
      /// </summary>
      protected bool GetXsdBooleanAttribute(string name, bool defaultValue)
      {
         string s = GetAttribute(name, XmlConvert.ToString(defaultValue));
         try
         {
            return XmlConvert.ToBoolean(s);
         }
         catch (FormatException)
         {
            return (int.Parse(s, CultureInfo.InvariantCulture) != 0);
         }

      }

      protected void SetAttribute(string name, object val)
      {
         if (val == null)
            throw new ArgumentNullException(nameof(val));
         Element.SetAttribute(name, val.ToString());
      }

      /// <summary>
      /// Returns null rather than an empty list when no element is bound; the namespace gets the
      /// prefix ns because an XPath name without a prefix matches only the empty namespace.
      /// </summary>
      public XmlNodeList GetChildren(string childElementName, string childElementNamespace)
      {
         XmlNodeList retVal = null;
         if (Element != null)
         {
            var namespaceMgr = new XmlNamespaceManager(Doc.NameTable);
            namespaceMgr.AddNamespace("ns", childElementNamespace);
            retVal = Element.SelectNodes("ns:" + childElementName, namespaceMgr);
         }
         return retVal;
      }

      public int GetChildCount(string childElementName, string childElementNamespace)
      {
         XmlNodeList wa = GetChildren(childElementName, childElementNamespace);
         return wa != null ? wa.Count : 0;
      }

      public void SetElementText(string text)
      {
         XmlText t = Doc.CreateTextNode(text);
         Element.AppendChild(t);
      }

      public string GetElementText()
      {
         return GetElementText(Element);
      }

      public static string GetElementText(XmlElement element)
      {
         if (element == null)
            throw new ArgumentNullException(nameof(element));
         // Only the first text node is returned, so text split by child elements yields just its
         // first piece.
         XmlNodeList nl = element.SelectNodes("text()");
         if (nl.Count < 1)
            return string.Empty;
         return nl[0].Value;
      }

      protected void GetFirstElement()
      {
         Element = null;
         if (Parent != null)
         {
            if (string.IsNullOrEmpty(ElementName.NamespaceURI))
            {
               Element = Parent[ElementName.LocalName];
            }
            else
            {
               Element = Parent[ElementName.LocalName, ElementName.NamespaceURI];
            }
         }
      }

      public ISchemaElementName ElementName { get; private set; }

      protected void SetElementName(ISchemaElementName name)
      {
         ElementName = name;
      }
   }
}
