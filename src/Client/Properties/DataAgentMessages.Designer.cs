namespace CYRIVO.DataGate.Client.Properties
{
	using System;
	
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	internal class DataAgentMessages
	{
		
		private static global::System.Resources.ResourceManager resourceMan;
		
		private static global::System.Globalization.CultureInfo resourceCulture;
		
		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal DataAgentMessages()
		{
		}
		
		/// <summary>
		///   Returns the cached ResourceManager instance used by this class.
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (object.ReferenceEquals(resourceMan, null))
				{
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CYRIVO.DataGate.Client.Properties.DataAgentMessages", typeof(DataAgentMessages).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}
		
		/// <summary>
		///   Overrides the current thread's CurrentUICulture property for all
		///   resource lookups using this strongly typed resource class.
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture
		{
			get
			{
				return resourceCulture;
			}
			set
			{
				resourceCulture = value;
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Missing arguments. Command syntax currently requires both -target and -source. Alternatively you may specify schema XML file paths as arguments..
		/// </summary>
		internal static string _9003 {
			get {
				return ResourceManager.GetString("_9003", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Missing connection string property.
		/// </summary>
		internal static string _9004 {
			get {
				return ResourceManager.GetString("_9004", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Copy operation failed for file {0}. 
		///Error number {1}. Message: {2}..
		/// </summary>
		internal static string _9005 {
			get {
				return ResourceManager.GetString("_9005", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Error copying member. Source member {0} has {1} records.
		/// </summary>
		internal static string _9006 {
			get {
				return ResourceManager.GetString("_9006", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Error copying source member {0}. A write data operator is not active..
		/// </summary>
		internal static string _9007 {
			get {
				return ResourceManager.GetString("_9007", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Copying: {0} - &gt; {1} ({2} records).
		/// </summary>
		internal static string _9008 {
			get {
				return ResourceManager.GetString("_9008", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Error copying source member {0}. Failure at upload write record {1}. Type {2}. Message: {3}..
		/// </summary>
		internal static string _9009 {
			get {
				return ResourceManager.GetString("_9009", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to The target and the source servers do not support communication via GateService. Check the source and target connection string information..
		/// </summary>
		internal static string _9010 {
			get {
				return ResourceManager.GetString("_9010", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Target file {0} has member {1} but it has {2} records, source has {3} records..
		/// </summary>
		internal static string _9011 {
			get {
				return ResourceManager.GetString("_9011", resourceCulture);
			}
		}
		
			
		/// <summary>
		///   Looks up a localized string similar to Target file {0} missing member {1}. Source member has {2} records..
		/// </summary>
		internal static string _9012 {
			get {
				return ResourceManager.GetString("_9012", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Error copying source member {0}. Data error at upload write record {1}. Type {2}. Message: {3}..
		/// </summary>
		internal static string _9013 {
			get {
				return ResourceManager.GetString("_9013", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to An error occurred accessing the data rows for copy of file {0}.
		///Error 
		///Message: {1}Stack:
		///{2}..
		/// </summary>
		internal static string _9014 {
			get {
				return ResourceManager.GetString("_9014", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Error: 'MISSING' value for {0}. Use {0} [files|members|&lt;namepath, namepath,...&gt;].
		/// </summary>
		internal static string _9020 {
			get {
				return ResourceManager.GetString("_9020", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Error: cannot use both files AND members options.
		/// </summary>
		internal static string _9021 {
			get {
				return ResourceManager.GetString("_9021", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Warning: {0} not set. Deleted records won&apos;t be copied.
		/// </summary>
		internal static string _9022 {
			get {
				return ResourceManager.GetString("_9022", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Operation Cancelled.
		/// </summary>
		internal static string _9023 {
			get {
				return ResourceManager.GetString("_9023", resourceCulture);
			}
		}
		
		 
		/// <summary>
		///   Looks up a localized string similar to Error: unexpected error occurred in main procedure: {0}.
		/// </summary>
		internal static string _9025 {
			get {
				return ResourceManager.GetString("_9025", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Error: cannot access file {0}. Error number {1}. Error message: {2}. Stack:
		///{3}.
		/// </summary>
		internal static string _9026 {
			get {
				return ResourceManager.GetString("_9026", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Error: invalid target option value {0}. Target must be one and only one of [file | database].
		/// </summary>
		internal static string _9027 {
			get {
				return ResourceManager.GetString("_9027", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Copy operation failed for file {0}. 
		///Error number {1}. Message: {2}.
		/// </summary>
		internal static string Agent_CopyFailed {
			get {
				return ResourceManager.GetString("Agent_CopyFailed", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Client/Server versions not compatible.
		/// </summary>
		internal static string Agent_LevelCheckFail {
			get {
				return ResourceManager.GetString("Agent_LevelCheckFail", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Database name missing from connection string at property {0}..
		/// </summary>
		internal static string Agent_NullDatabaseName {
			get {
				return ResourceManager.GetString("Agent_NullDatabaseName", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Fields defined in view {0} but not in .NET data type: {1}.
		/// </summary>
		internal static string DataAccess_DroppedFields {
			get {
				return ResourceManager.GetString("DataAccess_DroppedFields", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Fields defined in .NET data type {0} but not in view {1}: {2}.
		/// </summary>
		internal static string DataAccess_MissingFields {
			get {
				return ResourceManager.GetString("DataAccess_MissingFields", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Invalid argument {0}. Each argument pairs {1} with at least one option..
		/// </summary>
		internal static string DataCopierParms_InvalidArgument {
			get {
				return ResourceManager.GetString("DataCopierParms_InvalidArgument", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Invalid value {0} for argument {1}. Each argument pairs {1} with set of all legal definitions..
		/// </summary>
		internal static string DataCopierParms_InvalidArgValue {
			get {
				return ResourceManager.GetString("DataCopierParms_InvalidArgValue", resourceCulture);
			}
		}
	}
}
