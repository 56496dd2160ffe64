/*
 * Abstract state for one transfer with a peer: its Metadata, the peer's name, the direction of the
 * transfer and a context object the caller defines.
 */
using System;

namespace Tinker.PeerNetwork {
    public abstract class TransferSession {

        public Metadata Metadata { get; set; } = null;
        public String SessionId { get { return this.Metadata.SessionId; } }
        public string PeerName { get; set; } = null;
        public bool Outgoing { get; set; } = false;
        public object Context { get; set; } = null;

        /// <summary>
        /// Starts a new session. A null or empty id is replaced by a fresh GUID string, and the
        /// metadata describes a single-frame transfer: frame index 0 of 1 frame in total.
        /// </summary>
        public TransferSession(string sessionId, byte[] hash, string peerName, bool outgoing) {
            this.Metadata = new Metadata();
            if (String.IsNullOrEmpty(sessionId)) {
                this.Metadata.SessionId = Guid.NewGuid().ToString();
            } else {
                this.Metadata.SessionId = sessionId;
            }
            this.Metadata.FileHash = hash;
            this.Metadata.FrameIndex = 0;
            this.Metadata.TotalFrameNumber = 1;
            this.PeerName = peerName;
            this.Outgoing = outgoing;
        }

        /// <summary>
        /// Adopts the given metadata as it is. SessionId reads through it, so the metadata passed
        /// here must not be null.
        /// </summary>
        public TransferSession(Metadata metadata, string peerName, bool outgoing) {
            this.Metadata = metadata;
            this.PeerName = peerName;
            this.Outgoing = outgoing;
        }

        // Sub class should implement these
        public virtual void AppendData(byte[] data, Metadata metadata) { }
    }
}
