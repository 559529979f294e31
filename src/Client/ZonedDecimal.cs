/*
 * Wraps a decimal so zoned decimal fields get their own .NET type while behaving as plain
 * decimals. The single read-only field is set only by the constructor and is not scaled or
 * range-checked, so any decimal value survives unchanged. Implicit conversions both ways let code
 * assign zd = 3.25m and pass zd wherever a decimal is expected. ==, != and Equals all compare the
 * stored decimals by numeric value, so 3.2m and 3.20m wrap to equal values. GetHashCode uses the
 * decimal's hash. ToZonedDecimal returns the struct itself, and default(ZonedDecimal) holds 0m.
 */
using System;

namespace CYRIVO.DataGate.Client
{
	/// <summary>
	/// ZonedDecimal is a value type that is semantically a "double" but is used
	/// for easier type mapping when communicating with database files that contain
	/// zoned decimal types.
	/// </summary>
	public struct ZonedDecimal : IEquatable<ZonedDecimal>
	{
		/// <summary>
		/// Backing store for decimal value
		/// </summary>
		readonly decimal m_d;

		/// <summary>
		/// decimal to ZonedDecimal implicit conversion
		/// </summary>
		/// <param name="sd">decimal to convert</param>
		/// <returns>ZonedDecimal</returns>
		public static implicit operator ZonedDecimal(decimal sd) { return new ZonedDecimal(sd); }

		/// <summary>
		/// ZonedDecimal to decimal implicit conversion
		/// </summary>
		/// <param name="zd">ZonedDecimal to convert</param>
		/// <returns>decimal</returns>
		public static implicit operator decimal(ZonedDecimal zd) { return zd.ToDecimal(); }

		/// <summary>
		/// Equality operator
		/// </summary>
		/// <param name="left">left operand</param>
		/// <param name="right">right operand</param>
		/// <returns>true if equal to, false otherwise</returns>
		public static bool operator ==(ZonedDecimal left, ZonedDecimal right) { return left.Equals(right); }

		/// <summary>
		/// Inequality operator
		/// </summary>
		/// <param name="left">left operand</param>
		/// <param name="right">right operand</param>
		/// <returns>true if left not equal to right, false otherwise</returns>
		public static bool operator !=(ZonedDecimal left, ZonedDecimal right) { return !(left == right); }

		/// <summary>
		/// Constructor that takes a decimal
		/// </summary>
		/// <param name="sd">value to initialize to</param>
		public ZonedDecimal(decimal sd) { m_d = sd; }

		/// <summary>
		/// Object to ZonedDecimal comparison
		/// </summary>
		/// <param name="obj">object to test for equality</param>
		/// <returns>true if equal, false otherwise</returns>
		public override bool Equals(object obj) 
		{
			// A boxed ZonedDecimal is the only object that can be equal; a boxed decimal, or a
			// PackedDecimal holding the same value, returns false.
			if (obj is ZonedDecimal zd)
				return this.Equals(zd);
			else
				return false;
		}

		/// <summary>
		/// GetHashCode override
		/// </summary>
		/// <returns>Returned hashcode, based on decimal's hashcode</returns>
		public override int GetHashCode() { return m_d.GetHashCode(); }

		/// <summary>
		/// Conversion to ZonedDecimal from decimal
		/// </summary>
		/// <returns>Equivalent ZonedDecimal</returns>
		/// <remarks>Just returns this, ZonedDecimal is a decimal</remarks>
		public ZonedDecimal ToZonedDecimal() { return this; }

		/// <summary>
		/// Conversion to decimal
		/// </summary>
		/// <returns>Equivalent decimal</returns>
		public decimal ToDecimal() { return m_d; }

		/// <summary>
		/// Equality implementation
		/// </summary>
		/// <param name="other">Right operand to compare</param>
		/// <returns>true if this is equal to other, false otherwise</returns>
		public bool Equals(ZonedDecimal other) => other.m_d == m_d;
	}
}
