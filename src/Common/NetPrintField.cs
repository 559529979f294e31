/*
 * Holds one print field's name, its prefix-qualified class name, its attributes and its raw
 * property XML, plus a case-insensitive table of property values created on first write. The
 * constructor parses the property XML once to pick up an optional PrintCondition indicator
 * expression.
 */
using System;
using System.Collections;

namespace CYRIVO.DataGate.Common {
    internal class NetPrintField {
        public string Name { get; }
        public string Prefix { get; }
        public string ClassName { get; }
        public string PropData { get; }
        public IndicatorExpression IndExpression { get; }
        public PrintFieldAttr Attr { get; }
        public string QualifiedClass { get; }
        public Hashtable Props { get; private set; }

        public NetPrintField(string name, string prefix, string className, PrintFieldAttr attr, string propData) {
            Name = name;
            Prefix = prefix ?? String.Empty;
            ClassName = className;
            Attr = attr;

            // Prefix "ab" with class "Label" gives "ab:Label"; a null or empty prefix leaves just
            // the class name.
            QualifiedClass = string.IsNullOrEmpty(Prefix) ? ClassName : Prefix + ":" + ClassName;

            // XmlAttrGetter reads only the first node, so PrintCondition must be an attribute of
            // the fragment's first element. IndExpression stays null when the attribute is absent.
            var xfg = new XmlAttrGetter(propData);
            using (xfg) {
                var indicatorExpression = xfg.GetAttr("PrintCondition", (string) null);
                if (indicatorExpression != null) {
                    IndExpression = new IndicatorExpression(indicatorExpression);
                }
            }
            PropData = propData;
            Props = null;
        }

        /// <summary>
        /// Returns null both before any SetValue and for an unset property. Names are trimmed and
        /// compared ignoring case.
        /// </summary>
        public object GetValue(string propName) {
            if (Props == null) {
                return null;
            }
            propName = propName.Trim();
            return Props[propName];
        }

        public void SetValue(string propName, object val) {
            if (Props == null) {
                // Created on the first write, so the table exists only once some property has been
                // set.
                Props = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
            }
            propName = propName.Trim();
            Props[propName] = val;
        }
    }
}
