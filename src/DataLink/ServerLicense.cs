namespace CYRIVO.DataGate.DataLink {
	using System;
    using Client;
    using Common;

    /// <summary>
    /// Provides encapsulation of the client side of the GetUMI DataGate verb.
    /// </summary>
    /// <remarks>
    /// <para>The DataGate GetUMI verb retrieves the DataGate License information block if the
    /// connection is made by an authorized person.</para>
    /// </remarks>
    internal class ServerLicense 
        : AutoCloseConnectionHandler 
        , IServerLicense 
    {
        /// <summary>
        /// With a null connection no host call is made, leaving strings null and dates at
        /// DateTime.MinValue.
        /// </summary>
        public ServerLicense(AdgConnection cn): 
            base(cn) {
            Start = DateTime.MinValue;
            Expiration = DateTime.MinValue;
            if (cn != null) {
                Source = cn.GetSourceProfileCopy();
                this.Init();
            }
        }
        
        protected override void Dispose(bool isDisposing) {            
            base.Dispose(isDisposing);
            // Source is a copy taken in the constructor, so this object owns and disposes it.
            Source?.Dispose();
            Source = null;
        }

        /// <summary>
        /// Starts off the exchange with the DataGate Host
        /// </summary>
        private void Init() {
            try {
                Prepare();
                var src = Connection.SourceProvider as DataLinkSource;
                // Servers older than ADG_92 lack GetUMI, so the call is refused before any bytes
                // are sent.
                if (src.PeerVersion < ProtoLevel.ADG_92) throw new dgException(dgErrorNumber.dgEOLDSERVER);
                src.CurrentDataLink.CallInParms(
                    MsgID.GetUMI,
                    (DataLink dl) => {
                        // These were here to have a cheap way of verify that we are talking to Gateway
                        this.ProductName = NameWrap.Get(dl); // Server Product Name: DataGate
                        this.Version = NameWrap.Get(dl); // Server Version: 4.2
                        // This is the License Block...
                        this.ProductInfo = PathWrap.Get(dl);
                        this.Customer = PathWrap.Get(dl);
                        this.CustomerCompany = PathWrap.Get(dl);
                        this.MachineID = NameWrap.Get(dl);
                        this.KeyCode = NameWrap.Get(dl);
                        int nStartDate = IntWrap.Get(dl);
                        int nExpDate = IntWrap.Get(dl);
						// Zero in either date means no dated term, so both keep DateTime.MinValue
						// instead of a half-set range.
						if (nStartDate != 0 && nExpDate != 0) {
							this.Start = nStartDate.ToDateTime();
							this.Expiration = nExpDate.ToDateTime();
						}
                        // UserLimit, IsValid and IsSite are read after the dates regardless, to
                        // keep the stream aligned.
                        this.UserLimit = IntWrap.Get(dl);
                        this.IsValid = ByteWrap.Get(dl) != 0;
                        this.IsSite = ByteWrap.Get(dl) != 0;
                        // A license can be site or trial, in which case we know the License ends at a certain date.
                        // Or it can be neither site or trial, in which case it can last forever.
                    },
                    null);
            } finally {
                // Complete runs even when the version check or the call throws.
                this.Complete();
            }
        }

        /**
         * Properties returned to the user of this DataLink class...
         */
        public CYRIVO.DataGate.Providers.SourceProfile Source { get; private set; }

        #region IServerLicense
        public string ProductName { get; private set; }
        public string Version { get; private set; }
        public string MachineID { get; private set; }
        public string KeyCode { get; private set; }
        public string ProductInfo { get; private set;  }
        public string Customer { get; private set; }
        public string CustomerCompany { get; private set; }
        public DateTime Start { get; private set; }
        public DateTime Expiration { get; private set; }
        public bool IsTrial { get; private set; }
        public bool IsSite { get; private set; }
        public bool IsValid { get; private set; }
        public int UserLimit { get; private set; }
        #endregion
    }

}
