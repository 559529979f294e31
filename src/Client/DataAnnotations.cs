/*
 * Declares attributes that attach metadata to properties and fields: a marker that allows null, a
 * date-time format, a DBCS format, a data type with an optional subtype, and an integer direction.
 * Each can be applied more than once, is inherited, and is hidden from editor completion lists.
 * Each holds only the values given to its constructor, as read-only properties.
 */
namespace CYRIVO.DataGate.Client {
    #region DataAnnotations

	#region DataAnnotation classes

	#region AllowNull
	/// <summary>
	/// Has no members, so only its presence on a property or field carries meaning.
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Property | System.AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class AllowNullAttribute : System.Attribute { 
	}
	#endregion

    #region DateTimeFormatAttribute
	[System.AttributeUsage(System.AttributeTargets.Property | System.AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class DateTimeFormatAttribute : System.Attribute {
		public DateTimeFormatAttribute(CYRIVO.DataGate.Common.DateTimeFormat fmt) { Format = fmt; }
		public CYRIVO.DataGate.Common.DateTimeFormat Format { get; }
	}
	#endregion

    #region DbcsFormat
	[System.AttributeUsage(System.AttributeTargets.Property | System.AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class DbcsFormatAttribute : System.Attribute {
		public DbcsFormatAttribute(CYRIVO.DataGate.Common.DbcsFormat fmt) { Format = fmt; }
		public CYRIVO.DataGate.Common.DbcsFormat Format { get; }
	}
	#endregion

    #region FieldType
	[System.AttributeUsage(System.AttributeTargets.Property | System.AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class FieldTypeAttribute : System.Attribute {
		/// <summary>
		/// The subtype is stored as given, with no check against the data type.
		/// </summary>
		public FieldTypeAttribute(CYRIVO.DataGate.Common.DataTypes dt, int st) {
			DataType = dt;
			SubType = st;
		}
		/// <summary>
		/// With no subtype given, SubType is -1.
		/// </summary>
		public FieldTypeAttribute(CYRIVO.DataGate.Common.DataTypes dt) : this(dt, -1) { }
		public CYRIVO.DataGate.Common.DataTypes DataType { get; }
		public int SubType { get; }
	}
	#endregion

	#region DirectionAttribute
    [System.AttributeUsage(System.AttributeTargets.Property | System.AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class DirectionAttribute : System.Attribute {
        /// <summary>
        /// The direction is kept as a raw integer with no range check.
        /// </summary>
        public DirectionAttribute( int direction) { 
            Direction = direction;
        }
        public int Direction { get; }
	}
    #endregion
	#endregion

	#endregion
}
