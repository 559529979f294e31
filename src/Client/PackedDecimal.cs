/*
 * Wraps a decimal so packed decimal fields get their own .NET type while behaving as plain
 * decimals. The value is stored unchanged and read back through ToDecimal or the implicit
 * conversion to decimal. The implicit conversion from decimal allows direct assignment, such as pd
 * = 12.50m. Equality and hashing both use the stored decimal, so 1.0m and 1.00m wrap to equal
 * values. default(PackedDecimal) holds 0m.
 */
using System;

namespace CYRIVO.DataGate.Client
{
	/// <summary>
	/// PackedDecimal is a value type that is semantically a "double" but is used
	/// for easier type mapping when communicating with database files that contain
	/// packed decimal types.
	/// </summary>
	public struct PackedDecimal : IEquatable<PackedDecimal>
	{
		/// <summary>
		/// Set only by the constructor; no scale or digit limit is applied, so any decimal is kept
		/// as given.
		/// </summary>
		readonly decimal m_d;

		/// <summary>
		/// PackedDecimal to decimal implicit conversion
		/// </summary>
		/// <param name="pd">PackedDecimal to convert</param>
		/// <returns>decimal</returns>
		public static implicit operator decimal(PackedDecimal pd) { return pd.ToDecimal(); }

		/// <summary>
		/// decimal to PackedDecimal implicit conversion
		/// </summary>
		/// <param name="sd">decimal to convert</param>
		/// <returns>PackedDecimal</returns>
		public static implicit operator PackedDecimal(decimal sd) { return new PackedDecimal(sd); }

		/// <summary>
		/// Equality operator
		/// </summary>
		/// <param name="left">left operand</param>
		/// <param name="right">right operand</param>
		/// <returns>true if equal to, false otherwise</returns>
		public static bool operator ==(PackedDecimal left, PackedDecimal right) { return left.Equals(right); }

		/// <summary>
		/// Inequality operator
		/// </summary>
		/// <param name="left">left operand</param>
		/// <param name="right">right operand</param>
		/// <returns>true if left not equal to right, false otherwise</returns>
		public static bool operator !=(PackedDecimal left, PackedDecimal right) { return !(left == right); }

		/// <summary>
		/// Constructor that takes a decimal
		/// </summary>
		/// <param name="sd">value to initialize to</param>
		public PackedDecimal(decimal sd) { this.m_d = sd; }

		/// <summary>
		/// Object to PackedDecimal comparison
		/// </summary>
		/// <param name="obj">object to test for equality</param>
		/// <returns>true if equal, false otherwise</returns>
		public override bool Equals(object obj)
		{
			// Only a boxed PackedDecimal can be equal; new PackedDecimal(5m).Equals((object)5m)
			// returns false, even though the values match.
			if (obj is PackedDecimal pd)
				return this.Equals(pd);
			else
				return false;
		}

		/// <summary>
		/// GetHashCode override
		/// </summary>
		/// <returns>Returned hashcode, based on decimal's hashcode</returns>
		public override int GetHashCode() { return this.m_d.GetHashCode(); }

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
		public bool Equals(PackedDecimal other) => other.m_d == m_d;

		/// <summary>
		/// Round-trips through decimal and returns an equal copy.
		/// </summary>
		public PackedDecimal ToPackedDecimal() { return (PackedDecimal) this.ToDecimal(); }
	}
}
