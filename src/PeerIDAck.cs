/*
 * Pairs two PeerIDs, one under the forPeerID key and one under the fromPeerID key, and moves them
 * through JSON. Each PeerID is encoded to its own JSON string and stored as a string value under
 * its key, so the payload nests JSON text inside JSON. Decoding parses each string back through
 * the PeerID string constructor.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using NLog;
using Newtonsoft.Json;
using Tinker.Kit;

namespace Tinker.PeerNetwork {
    public class PeerIDAck {

        static private Logger logger = LogManager.GetLogger("PeerIDAck");

        private const string FOR_PEER_ID_KEY = "forPeerID";
        private const string FROM_PEER_ID_KEY = "fromPeerID";

        public PeerID ForPeerID { get; set; } = null;
        public PeerID FromPeerID { get; set; } = null;

        public PeerIDAck() { }

        /// <summary>
        /// Exceptions from SetupWithJsonString are not caught here and reach the caller; only the
        /// byte-array constructor catches them.
        /// </summary>
        public PeerIDAck(string jsonString) {
            if (!String.IsNullOrEmpty(jsonString)) {
                if (!this.SetupWithJsonString(jsonString)) {
                    logger.Warn("Problem de-serializing JSON string in PeerIDAck: {0}", jsonString);
                    return;
                }
            } else {
                logger.Warn("Problem de-serializing JSON string in PeerIDAck as the string is null/empty");
            }
        }

        /// <summary>
        /// Catches every exception, so malformed bytes leave both peers null with only a warning.
        /// </summary>
        public PeerIDAck(byte[] jsonData) {
            if (jsonData != null) {
                try {
                    String jsonString = Encoding.UTF8.GetString(jsonData);
                    if (!String.IsNullOrEmpty(jsonString)) {
                        if (!this.SetupWithJsonString(jsonString)) {
                            logger.Warn("Problem de-serializing JSON data in PeerIDAck: {0}", jsonString);
                        }
                    } else {
                        logger.Warn("Problem de-serializing JSON data in PeerIDAck as the string is null/empty");
                    }
                }
                catch (Exception e) {
                    logger.Warn("Problem de-serializing JSON data in PeerIDAck due to {0}", e.Message);
                }
            } else {
                logger.Warn("Problem de-serializing JSON data in PeerIDAck as the data is null");
            }
        }

        /// <summary>
        /// Either peer may be null here; a missing one is simply left out of the text.
        /// </summary>
        public override string ToString() {
            string result = "";
            if (this.ForPeerID != null) {
                result += "For Peer ID JSON => ";
                result += ForPeerID.EncodeToJsonString();
            }
            if (this.FromPeerID != null) {
                result += "\nFrom Peer ID JSON => ";
                result += FromPeerID.EncodeToJsonString();
            }
            return result;
        }

        /// <summary>
        /// Both ForPeerID and FromPeerID must be set, because each is encoded unconditionally.
        /// PeerID always writes its encryption key, so its JSON is never empty and both keys always
        /// appear.
        /// </summary>
        public string EncodeToJsonString() {

            // Create dictionary for JSON serialization
            var peerIdAckDict = new Dictionary<string, object>();
            string forPeerIdJson = this.ForPeerID.EncodeToJsonString();
            string fromPeerIdJson = this.FromPeerID.EncodeToJsonString();

            if (!String.IsNullOrEmpty(forPeerIdJson)) {
                peerIdAckDict.Add(FOR_PEER_ID_KEY, forPeerIdJson);
            }
            if (!String.IsNullOrEmpty(fromPeerIdJson)) {
                peerIdAckDict.Add(FROM_PEER_ID_KEY, fromPeerIdJson);
            }


            // Serialize
            string jsonString = JsonConvert.SerializeObject(peerIdAckDict);
            logger.Debug("Peer ID Ack JSON => {0}", jsonString);
            return jsonString;
        }

        /// <summary>
        /// If a peer is missing, EncodeToJsonString throws; this wrapper turns that into a warning
        /// and a null result.
        /// </summary>
        public byte[] EncodeToJsonData() {
            try {
                return Encoding.UTF8.GetBytes(this.EncodeToJsonString());
            }
            catch (Exception e) {
                logger.Warn("Problem serializing to JSON data due to {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Each value must be a JSON string holding a PeerID, as EncodeToJsonString writes it. A
        /// missing key leaves that peer null, and a nested string that fails to parse still yields
        /// a PeerID with default values.
        /// </summary>
        private bool SetupWithJsonString(string jsonString) {
            var jsonDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonString);
            string peerIdString;

            if (jsonDict.GetType() == typeof(Dictionary<string, object>)) {
                // forPeerID
                if (jsonDict.TryGetValue(FOR_PEER_ID_KEY, out object forPeerIdObj)) {
                    peerIdString = (String)forPeerIdObj;
                    this.ForPeerID = new PeerID(peerIdString);
                }

                // fromPeerID
                if (jsonDict.TryGetValue(FROM_PEER_ID_KEY, out object fromPeerIdObj)) {
                    peerIdString = (String)fromPeerIdObj;
                    this.FromPeerID = new PeerID(peerIdString);
                }

                return true;
            }
            return false;
        }
    }
}
