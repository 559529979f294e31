using System;

namespace CYRIVO.DataGate.Client
{
    /// <summary>
    /// Allows user to declare vector-length attribute for DataSet fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class VectorLengthAttribute : Attribute
    {
        /// <summary>Declare field as a vector-limited field with a max of length values</summary>
        /// <param name="length">Max number of values for field vector</param>
        public VectorLengthAttribute(int length)
        {
            // Stored unchecked. It is the highest number of values allowed in the field's vector.
            Length = length;
        }

        /// <summary>Max number of values for field vector</summary>
        public int Length { get; }
    }
}
