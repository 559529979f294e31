using System;

namespace CYRIVO.DataGate.Client
{
     /// <summary>
    /// Allows user to declare fixed/variable length attribute for DataSet fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class VariableLengthAttribute : Attribute
    {
        /// <summary>Declare field as variable length of maxLength chars</summary>
        /// <param name="maxLength">Max number of chars for field</param>
        public VariableLengthAttribute(int maxLength)
        {
            // The value is stored unchecked, so zero or a negative number is accepted as given.
            Length = maxLength;
        }

        /// <summary>Max number of chars for field</summary>
        public int Length { get; }
    }
}
