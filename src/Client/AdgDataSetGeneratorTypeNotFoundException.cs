/*
 * Reports a data set generator type that could not be loaded, keeping its name, an internal error
 * number shared by all public constructors, and an optional cause.
 */
using System;
using System.Runtime.Serialization;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client
{
    /// <summary>
    /// This exception is thrown when a required type can't be loaded.
    /// </summary>
    [Serializable]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class AdgDataSetGeneratorTypeNotFoundException : dgException
    {
        /// <summary>
        /// The name of the type that wasn't found.
        /// </summary>
        public string TypeName { get; }

        /// <summary>
        /// Chains to the name constructor with a placeholder name, so TypeName is never null when
        /// the exception is built this way.
        /// </summary>
        public AdgDataSetGeneratorTypeNotFoundException() : this( "<not specified>" ) { }

        public AdgDataSetGeneratorTypeNotFoundException( string typeName ) : base( dgErrorNumber.dgEINTERNAL ) {
            this.TypeName = typeName;
        }

        /// <summary>
        /// Same as the name-only form but also keeps innerExc as the underlying cause.
        /// </summary>
        public AdgDataSetGeneratorTypeNotFoundException( string typeName, Exception innerExc ) : base( dgErrorNumber.dgEINTERNAL, innerExc ) {
            this.TypeName = typeName;
        }

        /// <summary>
        /// Called by the serialization runtime when deserializing, with the base class reading
        /// info.
        /// </summary>
        protected AdgDataSetGeneratorTypeNotFoundException( SerializationInfo info, StreamingContext context ) : base( info, context ) {
            this.TypeName = info.GetString( "TypeName" );
        }

        public override void GetObjectData( SerializationInfo info, StreamingContext context ) {
            base.GetObjectData( info, context );
            info.AddValue( "TypeName", this.TypeName );
        }
    }
}
