/*
 * Wraps a decimal so binary numeric fields get their own .NET type while behaving as plain
 * decimals. The read-only field is set only by the constructor and keeps the full decimal value;
 * no integer width or scale is imposed, so 7.5m stays 7.5m. The implicit conversion to decimal
 * reads the field directly, and the conversion from decimal lets bd = 100m compile. Equality
 * compares stored decimals by numeric value, so 1.0m and 1.00m are equal, and hashing uses the
 * decimal's hash. ToBinaryDecimal round-trips through decimal and returns an equal copy, and
 * default(BinaryDecimal) holds 0m.
 */
using System;

namespace CYRIVO.DataGate.Client
{
	/// <summary>
	/// BinaryDecimal is a value type that is semantically a "double" but is used
	/// for easier type mapping when communicating with database files that contain
	/// binary decimal types.
	/// </summary>
	public struct BinaryDecimal : IEquatable<BinaryDecimal>
	{
		/// <summary>
		/// Backing store for decimal value
		/// </summary>
		readonly decimal m_d;

		/// <summary>
		/// decimal to BinaryDecimal implicit conversion
		/// </summary>
		/// <param name="sd">decimal to convert</param>
		/// <returns>BinaryDecimal</returns>
		public static implicit operator BinaryDecimal(decimal sd) { return new BinaryDecimal(sd); }

		/// <summary>
		/// BinaryDecimal to decimal implicit conversion
		/// </summary>
		/// <param name="bd">BinaryDecimal to convert</param>
		/// <returns>decimal</returns>
		public static implicit operator decimal(BinaryDecimal bd) { return bd.m_d; }

		/// <summary>
		/// Equality operator
		/// </summary>
		/// <param name="left">left operand</param>
		/// <param name="right">right operand</param>
		/// <returns>true if equal to, false otherwise</returns>
		public static bool operator ==(BinaryDecimal left, BinaryDecimal right) { return left.Equals(right); }

		/// <summary>
		/// Inequality operator
		/// </summary>
		/// <param name="left">left operand</param>
		/// <param name="right">right operand</param>
		/// <returns>true if left not equal to right, false otherwise</returns>
		public static bool operator !=(BinaryDecimal left, BinaryDecimal right) { return !(left == right); }

		/// <summary>
		/// Constructor that takes a decimal
		/// </summary>
		/// <param name="sd">value to initialize to</param>
		public BinaryDecimal(decimal sd) { m_d = sd; }

		/// <summary>
		/// Object to BinaryDecimal comparison
		/// </summary>
		/// <param name="obj">object to test for equality</param>
		/// <returns>true if equal, false otherwise</returns>
		public override bool Equals(object obj) 
		{
			// Only a boxed BinaryDecimal can be equal; a boxed decimal or another wrapper type
			// with the same value returns false.
			if (obj is BinaryDecimal bd)
				return this.Equals(bd);
			else
				return false;
		}

		/// <summary>
		/// GetHashCode override
		/// </summary>
		/// <returns>Returned hashcode, based on decimal's hashcode</returns>
		public override int GetHashCode() { return m_d.GetHashCode(); }

		/// <summary>
		/// Equality implementation
		/// </summary>
		/// <param name="other">Right operand to compare</param>
		/// <returns>true if this is equal to other, false otherwise</returns>
		public bool Equals(BinaryDecimal other) => other.m_d == m_d;

		/// <summary>
		/// Conversion to BinaryDecimal
		/// </summary>
		/// <returns>Equivalent BinaryDecimal</returns>
		/// <remarks>Just returns, a BinaryDecimal is a decimal</remarks>
		public BinaryDecimal ToBinaryDecimal() { return (BinaryDecimal) ToDecimal(); }

		/// <summary>
		/// Conversion to decimal
		/// </summary>
		/// <returns>Equivalent decimal</returns>
		public decimal ToDecimal() { return m_d; }
	}
}
