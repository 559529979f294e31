/*
 * Holds one user or group and the authority type granted to it. The constructor chain defaults to
 * "*Current", AuthorityTypes.Use and a non-group account.
 */
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client
{
    public class AuthorityEntry
    {
        public AuthorityEntry() : this("*Current") { }
        public AuthorityEntry(string username) : this(username, AuthorityTypes.Use) { }
        public AuthorityEntry(string username, AuthorityTypes authorityType) : this(username, authorityType, false) { }
        public AuthorityEntry(string username, AuthorityTypes authorityType, bool isGroupAccount)
        {
            this.Username = username;
            this.AuthorityType = authorityType;
            this.IsGroupAccount = isGroupAccount;
        }

        /// <summary>
        /// Every shorter constructor sets this to false; only the four-argument form sets it.
        /// </summary>
        public bool IsGroupAccount { get; set; }
        public AuthorityTypes AuthorityType { get; set; }
        public string Username { get; set; }
    }
}
