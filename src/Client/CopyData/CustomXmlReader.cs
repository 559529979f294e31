/*
 * Presents a tree of elements and attributes produced by a subclass as a forward-only XmlReader. A
 * stack holds the open elements above a sentinel element named "+", which the constructor pushes
 * and NodeType reports as None. The top of the stack is the current node, and m_currentAttr, when
 * set, moves the position onto one of its attributes, or onto that attribute's text once its value
 * has been read. Read asks the subclass for the next element through GetNextElement, passing a
 * string that describes the current head; it pops the top once that element has ended and pushes
 * the result. When the subclass returns null, open elements are ended one per Read until only the
 * sentinel is left, and the reader reports end of file.
 */
using System.Xml;
using Ads = System.Collections.Generic.IList<CYRIVO.DataGate.Client.CopyData.CustomXmlElement.Attribute>;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System;
namespace CYRIVO.DataGate.Client.CopyData {
    /// <summary>
    /// Node data for one element: its name, namespace, base URI, attributes, and the IsEmpty and
    /// IsEnded flags that decide whether the reader reports it as an element or an end element.
    /// </summary>
    class CustomXmlElement {
        private CustomXmlElement(string elementName, string ns, bool bIsEmpty, string baseURI) {
            this.IsEmpty = bIsEmpty;
            this.IsEnded = false;
            this.Name = elementName;
            this.Namespace = ns;
            this.BaseURI = baseURI;
            this.Attrs = new List<Attribute>();
        }
        public string Name { get; }
        public string Namespace { get; }
        public string BaseURI { get; }
        public bool IsEmpty { get; }
        public bool IsEnded { get; private set; }
        public IList<Attribute> Attrs { get; }
        /// <summary>
        /// Marks the element as closed. From then on the reader reports an EndElement node for it
        /// and pops it on the next Read.
        /// </summary>
        public void EndNode() {
            this.IsEnded = true;
        }
        public class Factory {
            private readonly XmlNameTable m_nameTable;
            public Factory(XmlNameTable nameTable) {
                m_nameTable = nameTable;
            }
            /// <summary>
            /// Registers the name in the reader's shared name table before creating the element;
            /// attribute names go through the matching factory below.
            /// </summary>
            public CustomXmlElement NewElement(string name, string ns, bool bIsEmpty, string baseURI) {
                m_nameTable.Add(name);
                return new CustomXmlElement(name, ns, bIsEmpty, baseURI);
            }
        }
        public class Attribute {
            private Attribute(string name, string ns, string value, string baseURI) {
                Name = name;
                Namespace = ns;
                Value = value;
                BaseURI = baseURI;
                HasValueBeenRead = false;
            }
            public string Name { get; }
            public string Value { get; }
            public string BaseURI { get; }
            public string Namespace { get; }
            /// <summary>
            /// Set when ReadAttributeValue steps onto the attribute's value, which changes the
            /// reported node type from Attribute to Text; MoveToFirstAttribute clears it.
            /// </summary>
            public bool HasValueBeenRead { get; set; }
            public class Factory {
                private readonly XmlNameTable m_nameTable;
                public Factory(XmlNameTable nameTable) {
                    m_nameTable = nameTable;
                }
                public Attribute NewAttribute(string name, string ns, string value, string baseURI) {
                    m_nameTable.Add(name);
                    return new Attribute(name, ns, value, baseURI);
                }
            }
        }
    }
    abstract class CustomXmlReader : XmlReader {
        public enum State {
            begin,
            end,
        }
        #region Constructor
        public CustomXmlReader() {
            m_currentAttr = null;
            m_nameTable = new NameTable();
            m_elemFactory = new CustomXmlElement.Factory(m_nameTable);
            m_attrFactory = new CustomXmlElement.Attribute.Factory(m_nameTable);
            // The sentinel sits at the bottom of the stack and Read never pops it; comparing an
            // element with m_elements.Last() identifies it. Its name is the first head state the
            // subclass receives.
            var startElement = new CustomXmlElement[] { m_elemFactory.NewElement("+", string.Empty, false, string.Empty) };
            m_elements = new Stack<CustomXmlElement>(startElement);
        }

        #endregion
        /// <summary>
        /// Holds ReadState.Initial, the enum's zero value, until the first Read sets it to
        /// Interactive.
        /// </summary>
        private ReadState m_state;
        private readonly Stack<CustomXmlElement> m_elements;
        private CustomXmlElement.Attribute m_currentAttr;
        private readonly XmlNameTable m_nameTable;

        protected CustomXmlElement.Factory m_elemFactory;
        protected CustomXmlElement.Attribute.Factory m_attrFactory;
        /// <summary>
        /// Returns the next element, or null when there are no more. The state argument is the
        /// current head as ReadHeadState formats it.
        /// </summary>
        protected abstract CustomXmlElement GetNextElement(string state);
        #region XmlReader Interface

        public override int AttributeCount {
            get {
                // Reports the element's attribute count, also while positioned on an attribute.
                return m_elements.Peek().Attrs.Count;
            }
        }

        public override string BaseURI {
            get {
                // The base URI is the current attribute's if it has one, else the nearest stacked
                // element's non-empty BaseURI, from the top element down.
                if (m_currentAttr != null && !string.IsNullOrEmpty(m_currentAttr.BaseURI))
                    return m_currentAttr.BaseURI;
                var owner = m_elements.FirstOrDefault(e => !string.IsNullOrEmpty(e.BaseURI));
                return owner != null ? owner.BaseURI : string.Empty;
            }
        }

        /// <summary>
        /// After Close the stack is empty, so members that call Peek throw
        /// InvalidOperationException.
        /// </summary>
        public override void Close() {
            m_elements.Clear();
            m_currentAttr = null;
            m_state = ReadState.Closed;
        }

        /// <summary>
        /// The count includes the sentinel, so a top-level element reports 2, its attribute 3 and
        /// that attribute's value 4.
        /// </summary>
        public override int Depth {
            get {
                var depth = m_elements.Count;
                if (m_currentAttr != null) {
                    ++depth;
                    if (m_currentAttr.HasValueBeenRead)
                        ++depth;
                }
                return depth;
            }
        }

        public override bool EOF {
            get {
                return m_state == ReadState.EndOfFile;
            }
        }

        /// <summary>
        /// Indexes the current element's attributes; an index out of range throws from the list.
        /// </summary>
        public override string GetAttribute(int i) {
            return m_elements.Peek().Attrs[i].Value;
        }

        public override string GetAttribute(string name, string namespaceURI) {
            return m_elements.Peek().Attrs.FirstOrDefault(e => (e.Name == name) && (e.Namespace == namespaceURI))?.Value;
        }

        /// <summary>
        /// Splits at the first colon only: "a:b" gives namespace a and local name b, "b" gives an
        /// empty namespace, and "a:b:c" gives a and b:c. The prefix is used directly as the
        /// namespace value.
        /// </summary>
        private void SplitName(string name, out string ns, out string localName) {
            var parts = name.Split(new char[] { ':' }, 2);
            ns = string.Empty;
            if (parts.Length == 2)
                ns = parts[0];
            localName = parts.Last();
        }

        public override string GetAttribute(string name) {
            string ns, localName;
            SplitName(name, out ns, out localName);
            return GetAttribute(localName, ns);
        }

        /// <summary>
        /// Derived from the attribute list, not from the element's IsEmpty flag: an element with no
        /// attributes reports true, and one with attributes reports false.
        /// </summary>
        public override bool IsEmptyElement {
            get {
                return m_currentAttr == null && m_elements.Peek().Attrs.Count == 0;
            }
        }

        public override string LocalName {
            get {
                return m_currentAttr != null ? m_currentAttr.Name : m_elements.Peek().Name;
            }
        }

        public override string LookupNamespace(string prefix) {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// A miss sets m_currentAttr to null, which leaves the reader on the element rather than on
        /// any attribute chosen earlier.
        /// </summary>
        public override bool MoveToAttribute(string name, string ns) {
            Ads attrs = m_elements.Peek().Attrs;
            m_currentAttr = attrs.FirstOrDefault(e => e.Name == name && e.Namespace == ns);
            return m_currentAttr != null;
        }

        public override bool MoveToAttribute(string name) {
            string ns, localName;
            SplitName(name, out ns, out localName);
            return MoveToAttribute(localName, ns);
        }

        public override bool MoveToElement() {
            if (m_currentAttr != null) {
                m_currentAttr = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears the value-read flag on every attribute of the element, so attribute values can be
        /// read again after earlier ReadAttributeValue calls.
        /// </summary>
        public override bool MoveToFirstAttribute() {
            m_currentAttr = m_elements.Peek().Attrs.FirstOrDefault();
            var result = m_currentAttr != null;
            if (result) {
                foreach (var attr in m_elements.Peek().Attrs) {
                    attr.HasValueBeenRead = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the current attribute by reference and takes the one after it. On the last
        /// attribute the position stays where it is and false is returned.
        /// </summary>
        public override bool MoveToNextAttribute() {
            if (m_currentAttr == null) {
                return MoveToFirstAttribute();
            } else {
                var adg = m_elements.Peek().Attrs.SkipWhile(a => a != m_currentAttr).Skip(1).FirstOrDefault();
                if (adg != null) {
                    m_currentAttr = adg;
                }
                return adg != null;
            }
        }

        public override XmlNameTable NameTable {
            get { return m_nameTable; }
        }

        public override string NamespaceURI {
            get {
                return m_currentAttr != null ? m_currentAttr.Namespace : m_elements.Peek().Namespace;
            }
        }

        /// <summary>
        /// The sentinel is reported as None, which is what the reader shows before the first Read
        /// and once it reaches the end.
        /// </summary>
        public override XmlNodeType NodeType {
            get {
                if (m_currentAttr == null) {
                    // Is this item the default one?
                    if (m_elements.Peek() == m_elements.Last()) {
                        return XmlNodeType.None;
                    } else if (m_elements.Peek().IsEnded == false) {
                        return XmlNodeType.Element;
                    } else {
                        return XmlNodeType.EndElement;
                    }
                } else if (m_currentAttr.HasValueBeenRead == false) {
                    return XmlNodeType.Attribute;
                } else {
                    return XmlNodeType.Text;
                }
            }
        }

        public override string Prefix {
            get {
                return string.Empty;
            }
        }

        /// <summary>
        /// Formats the current head for GetNextElement: "name" for an open element, "/name" for an
        /// ended one and "name/" for an ended empty element. The sentinel gives "+".
        /// </summary>
        protected virtual string ReadHeadState {
            get {
                CustomXmlElement currentElement = m_elements.Peek();
                string result;
                if (currentElement != null) {
                    result = currentElement.Name;
                    if (currentElement.IsEmpty && currentElement.IsEnded) {
                        result = result + "/";
                    } else if (currentElement.IsEnded) {
                        // This is an end element.
                        result = "/" + result;
                    }
                } else {
                    result = "<unknown>";
                }
                return result;
            }
        }

        /// <summary>
        /// Each call drops any attribute position. An empty element is reported twice: first as
        /// Element when it is pushed, then as EndElement after the next call ends it without asking
        /// the subclass.
        /// </summary>
        public override bool Read() {
            m_state = ReadState.Interactive;
            m_currentAttr = null;
            // Are we at a node that doesn't have content?
            var currentElement = m_elements.Peek();
            if (currentElement.IsEmpty && !currentElement.IsEnded) {
                currentElement.EndNode();
                return true;
            } else {
                string state = ReadHeadState;
                var nextElement = GetNextElement(state);
                // Pop old
                if (currentElement.IsEnded) {
                    m_elements.Pop();
                }

                // Push new
                var result = (nextElement != null);
                if (result) {
                    m_elements.Push(nextElement);
                } else {
                    // With no next element, the top is ended so that the next Read reports its end
                    // and pops it. Repeating this closes every open element before the sentinel is
                    // reached.
                    currentElement = m_elements.Peek();
                    // We're done with the reader, force the end element.
                    if ((currentElement.IsEnded == false) && (currentElement != m_elements.Last())) {
                        currentElement.EndNode();
                        return true;
                    }
                    // Only the sentinel is left, so the reader is at end of file and Read returns
                    // false.
                    m_state = ReadState.EndOfFile;
                }

                return result;
            }
        }

        /// <summary>
        /// Succeeds once per attribute until MoveToFirstAttribute resets the flag. A call that
        /// succeeds moves onto the attribute's text node.
        /// </summary>
        public override bool ReadAttributeValue() {
            if (m_currentAttr == null || m_currentAttr.HasValueBeenRead) {
                return false;
            } else {
                m_currentAttr.HasValueBeenRead = true;
                return true;
            }
        }

        public override ReadState ReadState {
            get { return m_state; }
        }

        public override void ResolveEntity() {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// The attribute's value is returned both on the attribute and on its text node; elements
        /// have an empty value.
        /// </summary>
        public override string Value {
            get {
                return m_currentAttr != null ? m_currentAttr.Value : string.Empty;
            }
        }

        #endregion
    }
}
