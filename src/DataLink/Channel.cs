/*
 * Owns one multiplexed connection and the streams that share it. The constructor builds a packet
 * pool, an MplxChannel over that pool, and the main IOStream, while StartOAStream adds a second
 * stream on sub-channel 1 of the same connection. Disposal releases the streams first and the
 * MplxChannel last, then raises Disposed. If the MplxChannel is disposed elsewhere, the subscribed
 * handler disposes the whole Channel too.
 */
namespace CYRIVO.DataGate.DataLink
{
    using System;
    using Common;

    /**
     * Channel
     */
    internal class Channel : IDisposable
    {
        internal const int DefaultChannelBufferSize = 8192;

        public event EventHandler Disposed;

        #region props

        protected internal MsgPacketPool MsgPackets { get; }

        protected internal MplxChannel MplxChannel { get; private set; }

        #endregion

        #region SubChannels enum

        /// <summary>
        /// The values 0, 1 and 2 line up with the sub-channel numbers in use: the IOStream is built
        /// on 0, StartOAStream uses 1, and ChannelIOStream.PutDS marks telnet packets with 2.
        /// </summary>
        public enum SubChannels : byte
        {
            DataGate, OpenAccess, Telnet
        };

        #endregion

        #region Channel Constructor -----------------------------------

        public Channel(ICancelerProvider cp)
        {
            MsgPackets = new MsgPacketPool();

            MplxChannel = new MplxChannel(MsgPackets, cp);
            MplxChannel.Disposed += HandleMplxChannelDisposed;

            IOStream = new ChannelIOStream(MplxChannel);
            OpenAccessStream = null;
            CancelerProvider = cp;
        }

        protected ICancelerProvider CancelerProvider { get; }
        protected System.Threading.CancellationToken Canceler => CancelerProvider.Canceler;

        private void HandleMplxChannelDisposed(object sender, EventArgs e)
        {
            Dispose();
        }
        
        public ChannelSecurity Security => MplxChannel?.Security;
        #endregion

        #region Methods --------------------------------------------------------------------

        public void Dispose()
        {
            Dispose(true);
        }
        protected virtual void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                try
                {
                    var stc = IOStream;
                    IOStream = null;
                    if (stc != null)
                    {
                        // Immediately skip a graceful shutdown/flush if cancellation already requested.
                        if (!Canceler.IsCancellationRequested) stc.HardFlush();
                        stc.Dispose();
                    }

                    stc = OpenAccessStream;
                    OpenAccessStream = null;
                    if (stc != null)
                    {
                        // Immediately skip a graceful shutdown/flush if cancellation already requested.
                        if (!Canceler.IsCancellationRequested) stc.HardFlush();
                        stc.Dispose();
                    }

                    var mc = MplxChannel;
                    MplxChannel = null;
                    if (mc != null)
                    {
                        // Unhooking first means that if disposing the MplxChannel raises its
                        // Disposed event, this Channel is not disposed a second time through the
                        // handler.
                        mc.Disposed -= HandleMplxChannelDisposed;
                        mc.Dispose();
                    }
                }
                finally
                {
                    // Raised from finally, so subscribers hear of disposal even if a flush or an
                    // inner Dispose throws.
                    Disposed?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public virtual void Close() => Dispose();
        public virtual ChannelIOStream IOStream { get; private set; }
        public ChannelIOStream OpenAccessStream { get; private set; }
        public void StartOAStream()
        {
            var oStream = OpenAccessStream;
            // The new stream shares the IOStream's MplxChannel; any previous OpenAccess stream is
            // disposed only after its replacement is in place.
            OpenAccessStream = new ChannelIOStream(IOStream, 1);
            if (oStream == null)
                return;
            oStream.Dispose();
        }

        public void ForceEOS()
        {
            // Sends a message with no payload and StreamingMode cleared, which is the state EOS
            // treats as end of stream.
            IOStream.Prepare();
            IOStream.StreamingMode = false;
            IOStream.Flush();
        }

        /// <summary>
        /// Also true when no packet is held, since StreamingMode and BytesAvailableThisPacket then
        /// report false and 0.
        /// </summary>
        public bool EOS => !IOStream.StreamingMode && IOStream.BytesAvailableThisPacket <= 0;

        #endregion
    }
}
