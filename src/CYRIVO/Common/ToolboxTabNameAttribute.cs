using System;
namespace CYRIVO.Common
{
    /// <summary>Specifies the name to use for a custom control or component's tab in the IDE toolbox.</summary>
    /// <remarks>
    ///       <para>When a custom component with a <see cref="T:CYRIVO.Common.ToolboxTabNameAttribute" /> is used within a class library project, the component is added to the IDE toolbox under the specified tab name.</para>
    ///       <para>The <see cref="T:CYRIVO.Common.ToolboxTabNameAttribute" /> can also be added to an assembly, for example, in the Assemblyinfo.cs or Assemblyinfo.vb file for the current project, as a custom attribute that applies to all components in the same assembly. All components in an assembly with this attribute will appear under the specified tab in the toolbox. This means it is possible to group components from different classes and class libraries together under the same tab in the IDE toolbox. If a component already has a <see cref="T:CYRIVO.Common.ToolboxTabNameAttribute" />, then the attribute on the component takes precedence over an assembly-level toolboxtab attribute.</para>
    ///    </remarks>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class, Inherited = true,
                    AllowMultiple = true)]
    public class ToolboxTabNameAttribute : Attribute
    {
        /// <summary>Initializes a new instance of the ToolboxTabNameAttribute class, providing the name of the tab under which to list the custom control or component.</summary>
        /// <param name="name">The name of the tab under which to display the component.</param>
        public ToolboxTabNameAttribute(string name)
        {
            // Can be null; nothing here checks it.
            TabName = name;
        }

        /// <summary>The tab name which is associated to a component in the toolbox.</summary>
        public string TabName
        {
            get;
        }
    }

}
