namespace CYRIVO.DataGate.DataLink {
using System;
using System.Collections.Generic;
using System.Xml;
using Common;

/// <summary>
/// Defines methods for converting a DataLink class or any of its constituents to
/// Xml format and back.
/// </summary>

internal abstract class XmlElementConverter : Serializeable {

	/// <summary>"false" in Xsd format</summary>
	public const string XsdFalse = "false";
	/// <summary>"true" in Xsd format</summary>
	public const string XsdTrue = "true";

	/// <summary>Initilizes a new instance of the <see cref="XmlElementConverter"/> class.</summary>
	/// <param name="container">An XML node to contain the current element. The container of this element</param>
	/// <param name="elementName">Name of the element this class will operated on.</param>
	public XmlElementConverter(XmlNode container, ISchemaElementName elementName) {
		elemName = elementName;

		// If we have a document processing element, go to the next element
		if (container != null && container.NodeType == XmlNodeType.ProcessingInstruction)
			container = container.NextSibling;
		parentElem = container;
		GetCurrentElement();
	}

	/// <summary>This must be implmented by child classes</summary>
	/// <param name="dataLink">dataLink to output to.</param>
	public abstract void Write(DataLink dataLink);

	/// <summary>This must be implemented by child classes</summary>
	/// <param name="dataLink">dataLink to read from.</param>
	public abstract void Read(DataLink dataLink);

	/// <summary>Gets the XmlDocument associated with this element converter (can be null)</summary>
	/// <value>XmlDocument.</value>
	protected XmlDocument Doc {
		get {
			XmlDocument doc = Parent.OwnerDocument;
			if (doc == null) doc = Parent as XmlDocument;
			return doc;
		}
	}

	XmlNode parentElem;
	/// <summary>
	/// Gets the parent XML element of this element. This is the container node
	/// that holds the Element property (the current node).
	/// </summary>
	public XmlNode Parent { get { return parentElem; } }

	XmlElement curElem; 
	/// <summary>
	/// Gets the XML element that this class converts.
	/// </summary>
	public XmlElement Element { get { return curElem; } }

	/// <summary>
	/// Gets the next element in this element collection. This requires knowing what element
	/// you added to the Parent to create this element. By default the element returned is
	/// the first child of the Parent XmlElement. If you want to get a different one than what you
	/// ask for, then set our <see cref="Element"/> property to whatever you need.
	/// </summary>
	/// <returns> The next XmlElement in this collection.</returns>
	protected XmlElement NextElement() {
		curElem = curElem.NextSibling as XmlElement;
		if (curElem != null) {
			if (curElem.LocalName != this.ElementName.LocalName
				|| curElem.NamespaceURI != this.ElementName.NamespaceURI)
				curElem = null;
		}
		return curElem;
	}

	/// <summary>
    /// Creates a new XML child element.
    /// </summary>
    /// <returns>Element returned as an XMLElement.</returns>

	protected XmlElement CreateElement() {
		curElem = Doc.CreateElement(this.ElementName.LocalName, ElementName.NamespaceURI);
		Parent.AppendChild(curElem);
		return curElem;
	}

	/// <summary>
	/// Gets the value of the specified attribute name
	/// </summary>
	/// <param name="name">Name of the attribute of interest.</param>
	/// <returns>string of the attribute value.</returns>
	protected string GetAttribute(string name) {
		return Element.GetAttribute(name);
	}

	/// <summary>
	/// Gets the value of the specified attribute name, but defaults to the 
	/// value of the defaultValue object.
	/// </summary>
	/// <param name="name">Name of the attribute of interest.</param>
	/// <param name="defaultValue">Default value if attribute value is blank.</param>
	/// <returns>string of the attribute value (or defaultValue if attribute value is blank).</returns>
	protected string GetAttribute(string name, object defaultValue) {
		string ret = GetAttribute(name);
		if (ret.Length == 0) return defaultValue.ToString();
		return ret;
	}

	/// <summary>
	/// Gets the value of the specified attribute name, but defaults to the 
	/// Boolean XSD value of the defaultValue object.
	/// </summary>
	/// <param name="name">Name of the attribute of interest.</param>
	/// <param name="defaultValue">Default value if attribute value is blank.</param>
	/// <returns>bool of the attribute value (or defaultValue if attribute value is blank).</returns>
	protected bool GetXsdBooleanAttribute(string name, bool defaultValue) {
		string val = GetAttribute(name, XmlConvert.ToString(defaultValue));
		try {
			return XmlConvert.ToBoolean(val);
		}
		catch (FormatException) {
			int ret = Int32.Parse(val);
			return ret != 0;
		}
	}

	/// <summary>
	/// Sets the value of the specified XmlElement attribute name
	/// </summary>
	/// <param name="name">Name of attribute.</param>
	/// <param name="val">Attribute value.</param>
	protected void SetAttribute(string name, object val) {
		Element.SetAttribute(name, val.ToString());
	}

	/// <summary>
	/// Gets the collection of XmlElements that are children of this element that match a given name.
	/// </summary>
	/// <param name="childElementName">Name of child elements desired.</param>
	/// <param name="childElementNamespace">Namespace of child elements desired.</param>
	/// <returns>List of children.</returns>
	public XmlNodeList GetChildren(string childElementName, string childElementNamespace) {
		if (Element == null) return null;
		XmlNamespaceManager xnm = new XmlNamespaceManager(Doc.NameTable);
		xnm.AddNamespace("ns", childElementNamespace);
		return Element.SelectNodes("ns:" + childElementName, xnm);
	}

	/// <summary>
	/// Gets the number of XmlElements that are children of this element that match a given name.
	/// </summary>
	/// <param name="childElementName">Name of child elements.</param>
	/// <param name="childElementNamespace">Namespace of child elements.</param>
	/// <returns>Count of children.</returns>
	public int GetChildCount(string childElementName, string childElementNamespace) {
		XmlNodeList nl = GetChildren(childElementName, childElementNamespace);
		if (nl != null) return nl.Count;
		return 0;
	}

	/// <summary>
	/// Sets the inner text of this element. If a bunch of text elements are choldren
	/// of the Element, adding the additional text will fragment the text element.
	/// To control your path to text, use the paths under your control.
	/// </summary>
	/// <param name="text">String to set into the XmlElement's inner text.</param>
	public void SetElementText(String text) {
		XmlText textElement = Doc.CreateTextNode(text);
		Element.AppendChild(textElement);
	}

	/// <summary>Gets the XmlElement's concatenated value of all its text elements below it
	/// for example, &lt;E&gt;Text&lt;E&gt; is the same as &lt;E&gt;Te&lt;T&gt;xt&lt;E&gt;
	/// </summary>
	/// <returns>string of combined text.</returns>
	public String GetElementText() {
		XmlNodeList nl = Element.SelectNodes("text()");
		if (nl.Count < 1)
			return String.Empty;
		string ret = String.Empty;
		foreach (XmlNode n in nl)
			ret += n.Value;
		return ret;
	}

	/// <summary>
	/// Retrieves Element's current location in the children of Parent.
	/// </summary>

	protected void GetCurrentElement() {
		curElem = null;
		if (Parent != null) {
			if (ElementName.NamespaceURI == null || ElementName.NamespaceURI == String.Empty)
				curElem = Parent[ElementName.LocalName] as XmlElement;
			else curElem = Parent[ElementName.LocalName, ElementName.NamespaceURI] as XmlElement;
		}
	}

	/// <summary>
	/// Gets name of the element.
	/// </summary>
	public ISchemaElementName ElementName { get { return elemName; } }

	/// <summary>
	/// Sets new name of Element. This method is used to go from Database to
	/// Record node as well as from Record to Field since the structure
	/// can be the same and just need an additional container of the same name.
	/// </summary>
	/// <param name="name">Schema element name for this element.</param>
	protected void SetElementName(ISchemaElementName name) {
		elemName = name;
	}

	ISchemaElementName elemName; 
}
}
