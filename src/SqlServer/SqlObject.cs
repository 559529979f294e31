/*
 * Serves as the base for SQL Server catalog objects: it stores an object's type, subtype, ids,
 * text, dates, dependents and authority in protected fields that subclasses fill, and exposes them
 * through read-only overrides of AdgObject. The constructor sets defaults: Unknown subtype, ids of
 * -1, not a system object, and all three dates at DefaultDateTime. Create is a template method
 * that brackets the subclass's Createx with Prepare and Complete, the same pairing Remove and
 * Rename use, with Complete in finally so it runs even if the work throws.
 */
using System; // Exception
using System.Text; // StringBuilder  

using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Client;

namespace CYRIVO.DataGate.SqlServer
{
    internal abstract class SqlObject : AdgObject, IAdgObject
    {
        /// <summary>
        /// Zero ticks, the same value as DateTime.MinValue; it stands for a not-yet-known value in
        /// the three date fields.
        /// </summary>
        static protected DateTime DefaultDateTime = new DateTime(0);

        // This is set from the Abstract class and not from any individual properties
        protected AdgObjectTypes objType;

        /// <summary>
        /// Subclasses overwrite these fields, and the getters below return whatever is stored
        /// without loading anything.
        /// </summary>
        protected AdgSubTypes subType;
        protected int objectID;
        protected int parentID;
        protected string text;
        protected Dependent[] dependents;
        protected Authority authority;
        protected AuthorityEntry[] authorityEntries;
        protected bool isSystemObject;

        // Defaults are MinVal
        protected DateTime dateCreated;
        protected DateTime dateModified;
        protected DateTime dateReferenced;
        
        public SqlObject(AdgConnection cn, string PathName, AdgObjectTypes objType ) :
            base( cn, PathName ) {
            this.objType = objType;

            subType = AdgSubTypes.Unknown;
            objectID = -1;
            parentID = -1;
            isSystemObject = false;
            dateCreated = DefaultDateTime;
            dateModified = DefaultDateTime;
            dateReferenced = DefaultDateTime;
        }

        public override AdgObjectTypes AdgObjectType {
            get {
                return objType;
            }
        }

        public override AdgSubTypes AdgSubType {
            get {
                return subType;
            }
        }

        public override int ObjectID {
            get {
                return objectID;
            }
        }

        public override int ParentID {
            get {
                return parentID;
            }
        }

        public override DateTime DateCreated {
            get {
                return dateCreated;
            }
        }

        public override DateTime DateModified {
            get {
                return dateModified;
            }
        }

        public override DateTime DateReferenced {
            get {
                return dateReferenced;
            }
        }

        public override bool IsSystemObject {
            get {
                return isSystemObject;
            }
        }

        /// <summary>
        /// bases is declared in AdgObject, so this reads the base class's field.
        /// </summary>
        public override string[] Bases {
            get {
                return bases;
            }
        }

        public override Dependent[] Dependents {
            get {
                return dependents;
            }
        }

        public override string Text {
            get {
                return text;
            }
            set {
                text = value;
            }
        }

        /// <summary>
        /// The owner, owner-is-group and primary group values all come from the authority field,
        /// which this class leaves for subclasses to set.
        /// </summary>
        public override bool OwnerIsGroup {
            get {
                return authority.OwnerIsGroup;
            }
        }

        public override string Owner {
            get {
                return authority.Owner;
            }
        }

        public override string PrimaryGroup {
            get {
                return authority.PrimaryGroup;
            }
        }

        public override AuthorityEntry[] AuthorityEntries {
            get {
                throw new dgException(dgErrorNumber.dgENOTIMPL);
            }

            set {
                throw new dgException(dgErrorNumber.dgENOTIMPL);
            }
        }

        /// <summary>
        /// Createx runs only after Prepare returns; if Prepare or Createx throws, Complete still
        /// runs and the exception propagates to the caller.
        /// </summary>
        public override void Create() {
            try {
                Prepare();
                Createx();
            }
            finally {
                Complete();
            }
        }
        #region IAdgObject Members

        /// <summary>
        /// Subclass hook for the actual creation; Create calls it between Prepare and Complete.
        /// </summary>
        protected abstract void Createx();

        public override void Duplicate(string ScopePath, string TargetPath, string NewName, DuplicateOptions options) {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        public override void GrantAuthority(string userName, AuthorityTypes authorityType) {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        public override bool HasLock(ShareTypes ShareType) {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        public override void Lock(ShareTypes ShareType, WaitOptions WaitOption, short WaitTime) {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        /// <summary>
        /// Throws dgEmINVSQLOP rather than the dgENOTIMPL code the neighbouring members use.
        /// </summary>
        public override void MoveTo(string NewPathName) {
            throw new dgException(dgErrorNumber.dgEmINVSQLOP);
        }

        public override void Remove() {
            try {
                this.Prepare();
            }
            finally {
                this.Complete();
            }
        }

        /// <summary>
        /// The new path is the library part from PathUtil.SplitName, a slash and NewName, so a
        /// library part MYLIB with NewName NEW gives MYLIB/NEW. The object part is not used, and
        /// the pathname field is rewritten between Prepare and Complete.
        /// </summary>
        public override void Rename(string NewName) {
            try {
                Prepare();
                StringBuilder libName, objName;
                PathUtil.SplitName( pathname, out libName, out objName );
                pathname = libName + "/" + NewName;
            }
            finally {
                Complete();
            }
        }

        public override void RevokeAuthority(string userName, AuthorityTypes authorityType) {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        public override void Unlock(ShareTypes ShareType) {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        public override string NameOnServer {
            get { throw new NotImplementedException(); }
        }

        public override string ResolvePathName() {
            throw new NotImplementedException();
        }


        #endregion

    } // class SqlObject
}
