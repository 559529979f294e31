namespace CYRIVO.DataGate.Client
{
    class Authority
    {
        public string Owner { get; set; }
        public string PrimaryGroup { get; set; }
        /// <summary>
        /// True when Owner names a group rather than a user.
        /// </summary>
        public bool OwnerIsGroup { get; set; } // Returns whether or not 'Owner' is a user or group
    }
}
