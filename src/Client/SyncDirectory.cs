/*
 * Wraps a directory so that every IDirectory member shown runs while holding the base object's
 * myLock, which serializes calls made through this wrapper.
 */
namespace CYRIVO.DataGate.Client {
    using CYRIVO.DataGate.Common;
    using System.Collections;
    using System.Security.Principal;
    using System.Security.AccessControl;
    using System.Collections.Generic;

    internal class SyncDirectory : SyncAdgObject, IDirectory {
        protected IDirectory myDir {
            get {
                return this.myObj as IDirectory;
            }
        }
        public SyncDirectory( IDirectory dir ) : base( dir ) { }
        
        /// <summary>
        /// Only the call itself is guarded: ItemList and Enumerator hand back the underlying
        /// objects, so iterating them later happens outside the lock.
        /// </summary>
        public ArrayList ItemList { get { lock( myLock ) {return myDir.ItemList ;} } }
        
        public string RemotePathName { get { lock( myLock ) {return myDir.RemotePathName ;} } }
        public System.Collections.IEnumerable Enumerator { get { lock( myLock ) {return myDir.Enumerator ;} } }
        
        public void AttachRemoteDirectory( string remotePathName ) { lock( myLock ) {myDir.AttachRemoteDirectory( remotePathName );} }
        
        public IDirectory CreateSubDirectory( string Name ) { lock( myLock ) {return myDir.CreateSubDirectory( Name );} }
        /// <summary>
        /// Enumeration and repair hold the lock for their whole run, including any callbacks into
        /// the enumerator or observer.
        /// </summary>
        public void Enumerate( AdgEnumerator enumerator ) { lock( myLock ) { myDir.Enumerate( enumerator ); } }
        public void RepairObjects( CYRIVO.DataGate.Common.RepairOptions repairOptions, AdgObserver observer ) { lock( myLock ) { myDir.RepairObjects( repairOptions, observer) ;} }
        
        public void Enumerate( AdgEnumerator enumerator, CYRIVO.DataGate.Common.FileTypes fType, bool sysObjs ) { lock( myLock ) { myDir.Enumerate( enumerator, fType, sysObjs ); } }
    }
}
