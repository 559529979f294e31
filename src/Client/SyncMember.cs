/*
 * Wraps a member so that record counts, Extension access, Clear and Initialize each run while
 * holding the base object's lock.
 */
namespace CYRIVO.DataGate.Client {
    using CYRIVO.DataGate.Common;
    using System;

    internal class SyncMember : SyncAdgObject, IMember {
        /// <summary>
        /// Yields null if the wrapped object is not an IMember, although the constructor accepts
        /// only an IMember.
        /// </summary>
        protected IMember myMbr {
            get {
                return this.myObj as IMember;
            }
        }
        public SyncMember( IMember mbr ) : base( mbr ) { }
        
        public Int64 ActiveRecords  { 
            get {lock( myLock ) {return myMbr.ActiveRecords ;} } 
        }
        public Int64 DeletedRecords  { get { lock ( myLock ) { return myMbr.DeletedRecords; } } }
        public string Extension { get { lock( myLock ) { return myMbr.Extension ; } } set { lock( myLock ) { myMbr.Extension = value; } } }
        
        public void Clear( ) { lock( myLock ) { myMbr.Clear() ;} }
        public void Initialize( InitMemberOptions options, Int64 records ) { lock( myLock ) { myMbr.Initialize( options, records ); } }

    }
}
