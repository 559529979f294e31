using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;

using CYRIVO.DataGate.Providers;
using CYRIVO.DataGate.Common;
using System.Xml.Schema;
using System.Drawing.Printing;

namespace CYRIVO.DataGate.DataLink
{
	// Code internal to our print file implementation
	class NetPrintField
	{
		// base data attributes from the reports file
		public readonly string			Name;			// one of these for each IField attributed member of the data class
		public readonly string			Prefix;			// prefix for the element name in the generated XML element
		public readonly string			ClassName;		// Name of the data class which was attributed.  Normally same as <type> in name="" assembly="" type=""
		public readonly string			PropData;		// all the original data for this field attribute (in case we recycle)
		public readonly IndicatorExpression IndExpression;

		// Attributes initially derived from the data class's attribute
		public readonly PrintFieldAttr	Attr;			// this specifies all of the data-related attrbutes of the field
		public readonly string			QualifiedClass;	// this is just prefix for element name + : + className; can be empty too (no colon) if no prefix

		public Hashtable				props;			// Props loaded from attribute PropData.  Optional.

		public Hashtable Props { get { return props; } }

		public NetPrintField(string name, string prefix, string className, PrintFieldAttr attr, string propData)
		{
			Name = name;
			Prefix = prefix == null ? "" : prefix;
			ClassName = className;
			Attr = attr;
			if (Prefix == "")
				QualifiedClass = ClassName;
			else
				QualifiedClass = Prefix + ":" + ClassName;

			XmlAttrGetter getter = new XmlAttrGetter(propData);
			string expString;
			expString = getter.GetAttr("PrintCondition", null);
			if (expString != null)
				IndExpression = new IndicatorExpression(expString);

			PropData = propData;
		}

		public object GetValue(string propName)
		{
			if (props == null)
				return null;

			propName = propName.Trim().ToLower();
			return props[propName];
		}

		public void SetValue(string propName, object val)
		{
			if (props == null)
				props = new Hashtable();

			propName = propName.Trim().ToLower();
			if (props.ContainsKey(propName))
				props.Remove(propName);

			props.Add(propName, val);
		}
	}
}
