/*
 * Describes a network peer and converts it to and from JSON text or UTF-8 bytes. Encoding writes
 * only the fields that are set, plus the encryption value every time. Decoding goes through
 * SetupWithJsonString; a failed decode is logged and leaves the object with its defaults. The
 * string keys below are the wire names that both directions share.
 */
using System;
using System.Text;
using System.Collections.Generic;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tinker.Kit;

namespace Tinker.PeerNetwork {
    [Serializable]
    public partial class PeerID {

        static private Logger logger = LogManager.GetLogger("PeerID");

        private const string NAME_KEY = "name";
        private const string UUID_KEY = "uuid";
        private const string PLATFORM_KEY = "platform";
        private const string AWDL_ADDRESS_KEY = "awdlAddress";
        private const string IP_ADDRESS_KEY = "ipAddress";
        private const string IP_ADDRESS_6_KEY = "ipAddress6";
        private const string USER_INFO_KEY = "userInfo";
        private const string ENCRYPTION_KEY = "encryption";

        public string Name { get; set; } = null;
        public string Uuid { get; set; } = null;
        public string Platform { get; set; } = null;
        public string AwdlAddress { get; set; } = null;
        public string IpAddress { get; set; } = null;
        public string IpAddress6 { get; set; } = null;
        public Dictionary<string, object> UserInfo { get; set; } = null;
        public uint Encryption { get; set; }
        /// <summary>
        /// UsbConnection is neither written by EncodeToJsonString nor read back, so it does not
        /// survive a round trip through JSON.
        /// </summary>
        public bool UsbConnection { get; set; } = false;

        public PeerID() { }

        /// <summary>
        /// Every exception from decoding the bytes or parsing the text is caught here, so a bad
        /// payload yields a PeerID with default values and only a warning.
        /// </summary>
        public PeerID(byte[] jsonData) {
            if (jsonData != null) {
                try {
                    string jsonString = Encoding.UTF8.GetString(jsonData);
                    if (!String.IsNullOrEmpty(jsonString)) {
                        if (!this.SetupWithJsonString(jsonString)) {
                            logger.Warn("Problem de-serializing JSON data in PeerID: {0}", jsonString);
                        }
                    } else {
                        logger.Warn("Problem de-serializing JSON data in PeerID as the string is null/empty");
                    }
                }
                catch (Exception e) {
                    logger.Warn("Problem de-serializing JSON data in PeerID due to {0}", e.Message);
                }
            } else {
                logger.Warn("Problem de-serializing JSON data in PeerID as the data is null");
            }
        }

        /// <summary>
        /// Inside SetupWithJsonString, only JSON syntax errors are turned into a false result. This
        /// constructor adds no catch of its own, unlike the byte-array constructor.
        /// </summary>
        public PeerID(string jsonString) {
            if (!String.IsNullOrEmpty(jsonString)) {
                if (!this.SetupWithJsonString(jsonString)) {
                    logger.Warn("Problem de-serializing JSON string in PeerID: {0}", jsonString);
                    return;
                }
            } else {
                logger.Warn("Problem de-serializing JSON string in PeerID as the string is null/empty");
            }
        }

        /// <summary>
        /// MemberwiseClone is shallow, so the clone shares the same UserInfo dictionary and
        /// changing its entries affects both objects.
        /// </summary>
        public virtual PeerID Clone() {
            return (PeerID)this.MemberwiseClone();
        }

        /// <summary>
        /// Unlike the JSON form, this lists every key, including null and empty ones.
        /// </summary>
        public override string ToString() {
            Dictionary<string, string> ddict = new Dictionary<string, string> {
                { NAME_KEY, Name },
                { UUID_KEY, Uuid },
                { PLATFORM_KEY, Platform },
                { AWDL_ADDRESS_KEY, AwdlAddress },
                { IP_ADDRESS_KEY, IpAddress },
                { IP_ADDRESS_6_KEY, IpAddress6 },
                { ENCRYPTION_KEY, Encryption.ToString() },
                { USER_INFO_KEY, UserInfo != null ? UserInfo.PrettyPrint() : "" }
            };
            return ddict.PrettyPrint();
        }

        /// <summary>
        /// Empty strings and an empty UserInfo are left out, so decoding the result gives null
        /// rather than empty for those fields.
        /// </summary>
        public string EncodeToJsonString() {

            // Create dictionary for JSON serialization
            var peerIdDict = new Dictionary<string, object>();
            if (!String.IsNullOrEmpty(this.Name)) {
                peerIdDict.Add(NAME_KEY, this.Name);
            }
            if (!String.IsNullOrEmpty(this.Uuid)) {
                peerIdDict.Add(UUID_KEY, this.Uuid);
            }
            if (!String.IsNullOrEmpty(this.Platform)) {
                peerIdDict.Add(PLATFORM_KEY, this.Platform);
            }
            if (!String.IsNullOrEmpty(this.AwdlAddress)) {
                peerIdDict.Add(AWDL_ADDRESS_KEY, this.AwdlAddress);
            }
            if (!String.IsNullOrEmpty(this.IpAddress)) {
                peerIdDict.Add(IP_ADDRESS_KEY, this.IpAddress);
            }
            if (!String.IsNullOrEmpty(this.IpAddress6)) {
                peerIdDict.Add(IP_ADDRESS_6_KEY, this.IpAddress6);
            }
            if ((this.UserInfo != null) && (this.UserInfo.Count > 0)) {
                peerIdDict.Add(USER_INFO_KEY, this.UserInfo);
            }
            // Encryption is always written, even when it is 0, so the JSON is never an empty
            // object.
            peerIdDict.Add(ENCRYPTION_KEY, this.Encryption);

            // Serialize
            string jsonString = JsonConvert.SerializeObject(peerIdDict);
            logger.Debug("Peer ID JSON => {0}", jsonString);
            return jsonString;
        }

        /// <summary>
        /// Reads back every key that EncodeToJsonString writes; keys that are absent stay null (or
        /// 0). Returns false when the text is no JSON object.
        /// </summary>
        private bool SetupWithJsonString(string jsonString) {
            JObject json;
            try {
                // DateParseHandling.None keeps strings that look like dates as strings, so values
                // are read back exactly as written.
                json = JsonConvert.DeserializeObject<JToken>(jsonString,
                    new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) as JObject;
            }
            catch (JsonException) {
                return false;
            }
            // The as cast yields null for an array, a scalar or a null literal, and any of these
            // counts as failure.
            if (json == null) {
                return false;
            }

            this.Name = (string)json[NAME_KEY];
            this.Uuid = (string)json[UUID_KEY];
            this.Platform = (string)json[PLATFORM_KEY];
            this.AwdlAddress = (string)json[AWDL_ADDRESS_KEY];
            this.IpAddress = (string)json[IP_ADDRESS_KEY];
            this.IpAddress6 = (string)json[IP_ADDRESS_6_KEY];
            // A userInfo value that is not a JSON object is ignored instead of failing the whole
            // decode.
            JObject userInfo = json[USER_INFO_KEY] as JObject;
            this.UserInfo = (userInfo != null) ? userInfo.ToObject<Dictionary<string, object>>() : null;
            // A missing or null encryption value falls back to 0.
            this.Encryption = (uint?)json[ENCRYPTION_KEY] ?? 0;
            return true;
        }

        /// <summary>
        /// Returns the UTF-8 bytes of EncodeToJsonString, the form the byte-array constructor reads
        /// back.
        /// </summary>
        public byte[] EncodeToJsonData() {
            string jsonString = EncodeToJsonString();
            return Encoding.UTF8.GetBytes(jsonString);
        }
    }
}
