using System;

using System.Windows;

namespace CYRIVO.Common
{ 
	/// <summary>
	/// Specifies whether a control is added to the toolbox
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class, AllowMultiple = true)]
	public class AddToToolboxAttribute : Attribute
	{
		/// <summary>
		/// Multiple uses are allowed on an assembly or class; the boolean records whether a control
		/// goes into the toolbox.
		/// </summary>
		public AddToToolboxAttribute(bool add)
		{
			AddToToolbox = add;
		}
		public bool AddToToolbox { get; }
	}
}
