/*
 * Carries the header of one framed message between peers: session and file identity, frame
 * position within a transfer, sizes, file-group position, a message type and a pushed flag.
 * EncodeToJsonData writes it as UTF-8 JSON using the key constants at the bottom. The byte-array
 * constructor reads such JSON back through SetupWithJsonString and falls back to all defaults if
 * any step throws. Missing keys keep their defaults, so partial headers decode. ToString gives a
 * readable dump of every field, and Clone gives a shallow copy.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Newtonsoft.Json;

using Tinker.Kit;

namespace Tinker.PeerNetwork
{
    public class Metadata
    {
        public string SessionId { get; set; }
        public byte[] FileHash { get; set; }
        public string ResourceName { get; set; }
        public UInt32 FrameSize { get; set; }
        public UInt32 FrameIndex { get; set; }
        public UInt32 TotalFrameNumber { get; set; }
        public UInt32 DataSize { get; set; }
        public string FileName { get; set; }
        public UInt32 FileSize { get; set; }
        public UInt32 Encryption { get; set; }
        public UInt32 FileIndex { get; set; }
        public UInt32 TotalFileNumber { get; set; }
        public string FileGroupId { get; set; }
        public Type MessageType { get; set; }
        /// <summary>
        /// Readable label for MessageType. Any number outside the six enum values, which decoding
        /// accepts without checking, shows as UNKNOWN.
        /// </summary>
        public string MessageTypeDescription
        {
            get
            {
                switch(this.MessageType)
                {
                    case Type.DataType:
                        return "DATA";
                    case Type.FileType:
                        return "FILE";
                    case Type.PeerInfoType:
                        return "PEER INFO";
                    case Type.PeerInfoAckType:
                        return "PEER INFO ACK";
                    case Type.NetstatType:
                        return "NETSTAT";
                    case Type.KeepAliveType:
                        return "KEEP ALIVE";
                    default:
                        return "UNKNOWN";
                }
            }
        }
        public bool Pushed { get; set; }

        /// <summary>
        /// These numbers are written to JSON as the messageType value and cast back on decode, so
        /// each member must keep its value.
        /// </summary>
        public enum Type : int
        {
            DataType = 0,
            FileType = 1,
            PeerInfoType = 2,
            PeerInfoAckType = 3,
            NetstatType = 4,
            KeepAliveType = 5
        }

        // Constructor
        public Metadata()
        {
        }

        /// <summary>
        /// Null or empty input leaves every property at its default, and so does any exception
        /// during decoding, through the reset below.
        /// </summary>
        public Metadata(byte[] data)
        {
            if (data != null)
            {
                try
                {
                    // Encoding.UTF8 replaces invalid byte sequences instead of throwing, so bad
                    // bytes surface later as a JSON parse failure.
                    string jsonString = Encoding.UTF8.GetString(data);
                    if (string.IsNullOrEmpty(jsonString) == false)
                    {
                        SetupWithJsonString(jsonString);
                    }
                }
                catch (Exception)
                {
                    // A malformed later field must not leave the earlier ones filled in.
                    Metadata defaults = new Metadata();
                    // Copies each property that has a setter from a freshly built instance;
                    // MessageTypeDescription has only a getter and is skipped.
                    foreach (var property in typeof(Metadata).GetProperties())
                    {
                        if (property.CanWrite)
                        {
                            property.SetValue(this, property.GetValue(defaults));
                        }
                    }
                }
            }
        }

        // Clone method
        public virtual Metadata Clone()
        {
            // Shallow copy: the clone shares the FileHash array with this instance, so changing
            // its bytes shows in both, while assigning a new array to one does not.
            return (Metadata)this.MemberwiseClone();
        }

        /// <summary>
        /// Unlike EncodeToJsonData, this always lists all fifteen keys, with empty strings for null
        /// text, the hash in Base64 and MessageType by enum name, such as FileType, rather than by
        /// number.
        /// </summary>
        public override string ToString()
        {
            Dictionary<string, string> data = new Dictionary<string, string>() {
                {SESSION_ID_KEY, (SessionId != null) ? SessionId : "" },
                {FILE_HASH_KEY, (FileHash != null) ? Convert.ToBase64String(FileHash) : "" },
                {RESOURCE_NAME_KEY, (ResourceName != null) ? ResourceName : "" },
                {FRAME_SIZE_KEY, FrameSize.ToString() },
                {FRAME_INDEX_KEY, FrameIndex.ToString() },
                {TOTAL_FRAME_NUMBER_KEY, TotalFrameNumber.ToString() },
                {MESSAGE_TYPE_KEY, MessageType.ToString() },
                {DATA_SIZE_KEY, DataSize.ToString() },
                {FILE_NAME_KEY, (FileName != null) ? FileName : "" },
                {FILE_SIZE_KEY, FileSize.ToString() },
                {ENCRYPTION_KEY, Encryption.ToString() },
                {FILE_INDEX_KEY, FileIndex.ToString() },
                {TOTAL_FILE_NUMBER_KEY, TotalFileNumber.ToString() },
                {FILE_GROUP_ID_KEY, (FileGroupId != null) ? FileGroupId : "" },
                {PUSHED_KEY, Pushed.ToString() }
            };
            return data.PrettyPrint();
        }

        /// <summary>
        /// Text fields are left out when null or empty, and FileHash when null; every number and
        /// the pushed flag are always written. MessageType goes out as its number, for example 1
        /// for FileType. Returns null if serialization yields no text or encoding throws.
        /// </summary>
        public byte[] EncodeToJsonData()
        {
            Dictionary<string, object> jsonData = new Dictionary<string, object>();
            if (string.IsNullOrEmpty(SessionId) == false)
            {
                jsonData.Add(SESSION_ID_KEY, SessionId);
            }
            if (FileHash != null)
            {
                jsonData.Add(FILE_HASH_KEY, Convert.ToBase64String(FileHash));
            }
            if (string.IsNullOrEmpty(ResourceName) == false)
            {
                jsonData.Add(RESOURCE_NAME_KEY, ResourceName);
            }
            jsonData.Add(FRAME_SIZE_KEY, FrameSize);
            jsonData.Add(FRAME_INDEX_KEY, FrameIndex);
            jsonData.Add(TOTAL_FRAME_NUMBER_KEY, TotalFrameNumber);
            jsonData.Add(MESSAGE_TYPE_KEY, (UInt32)MessageType);
            jsonData.Add(DATA_SIZE_KEY, DataSize);
            if (string.IsNullOrEmpty(FileName) == false)
            {
                jsonData.Add(FILE_NAME_KEY, FileName);
            }
            jsonData.Add(FILE_SIZE_KEY, FileSize);
            jsonData.Add (ENCRYPTION_KEY, Encryption);
            jsonData.Add(FILE_INDEX_KEY, FileIndex);
            jsonData.Add(TOTAL_FILE_NUMBER_KEY, TotalFileNumber);
            if (string.IsNullOrEmpty(FileGroupId) == false)
            {
                jsonData.Add(FILE_GROUP_ID_KEY, FileGroupId);
            }
            jsonData.Add(PUSHED_KEY, Pushed);

            string stringData = JsonConvert.SerializeObject(jsonData);
            if (stringData == null || stringData.Length == 0)
            {
                return null;
            }

            try
            {
                return Encoding.UTF8.GetBytes(stringData);
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// Json.NET fills a Dictionary&lt;string, object&gt; with long for integers, string for
        /// text, bool for booleans and null for JSON null, so each key is converted as it is read.
        /// A negative or too-large number makes Convert.ToUInt32 throw, as do a non-string in a
        /// text key, a null pushed value or bad Base64. Each of these exceptions reaches the
        /// constructor's reset. A JSON null in a number key converts to 0.
        /// </summary>
        private void SetupWithJsonString(string jsonString)
        {
            Dictionary<string, object> jsonData = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonString);
            // A JSON literal null gives a null dictionary; the GetType call then throws into the
            // constructor's catch.
            if (jsonData.GetType() == typeof(Dictionary<string, object>))
            {
                object value;

                if (jsonData.TryGetValue(SESSION_ID_KEY, out value))
                {
                    SessionId = (string)value;
                }

                // A null hash is skipped, so FileHash stays null instead of failing in
                // FromBase64String.
                if (jsonData.TryGetValue(FILE_HASH_KEY, out value) && value != null)
                {
                    FileHash = Convert.FromBase64String((string)value);
                }

                if (jsonData.TryGetValue(RESOURCE_NAME_KEY, out value))
                {
                    ResourceName = (string)value;
                }

                if (jsonData.TryGetValue(FRAME_SIZE_KEY, out value))
                {
                    FrameSize = Convert.ToUInt32(value);
                }

                if (jsonData.TryGetValue(FRAME_INDEX_KEY, out value))
                {
                    FrameIndex = Convert.ToUInt32(value);
                }

                if (jsonData.TryGetValue(TOTAL_FRAME_NUMBER_KEY, out value))
                {
                    TotalFrameNumber = Convert.ToUInt32(value);
                }

                if (jsonData.TryGetValue(MESSAGE_TYPE_KEY, out value))
                {
                    // The number is cast without a range check, so for example 9 becomes a Type
                    // with no named member.
                    MessageType = (Type)Convert.ToUInt32(value);
                }

                if (jsonData.TryGetValue(DATA_SIZE_KEY, out value))
                {
                    DataSize = Convert.ToUInt32(value);
                }

                if (jsonData.TryGetValue(FILE_NAME_KEY, out value))
                {
                    FileName = (string)value;
                }

                if (jsonData.TryGetValue(FILE_SIZE_KEY, out value))
                {
                    FileSize = Convert.ToUInt32(value);
                }

                if (jsonData.TryGetValue(ENCRYPTION_KEY, out value))
                {
                    Encryption = Convert.ToUInt32(value);
                }

                if (jsonData.TryGetValue(FILE_INDEX_KEY, out value))
                {
                    FileIndex = Convert.ToUInt32(value);
                }

                if (jsonData.TryGetValue(TOTAL_FILE_NUMBER_KEY, out value))
                {
                    TotalFileNumber = Convert.ToUInt32(value);
                }

                if (jsonData.TryGetValue(FILE_GROUP_ID_KEY, out value))
                {
                    FileGroupId = (string)value;
                }

                if (jsonData.TryGetValue(PUSHED_KEY, out value))
                {
                    // Unboxing needs a JSON boolean; a quoted string or a number here throws.
                    Pushed = (bool)value;
                }
            }
        }

        /// <summary>
        /// Encoding and decoding both use these constants, so each key must match exactly,
        /// including case, between sender and receiver.
        /// </summary>
        private const string SESSION_ID_KEY = "sessionID";
        private const string FILE_HASH_KEY = "fileHash";
        private const string RESOURCE_NAME_KEY = "resourceName";
        private const string FRAME_SIZE_KEY = "frameSize";
        private const string FRAME_INDEX_KEY = "frameIndex";
        private const string TOTAL_FRAME_NUMBER_KEY = "totalFrameNumber";
        private const string MESSAGE_TYPE_KEY = "messageType";
        private const string DATA_SIZE_KEY = "dataSize";
        private const string FILE_NAME_KEY = "filename";
        private const string FILE_SIZE_KEY = "filesize";
        private const string ENCRYPTION_KEY = "encryption";
        private const string FILE_INDEX_KEY = "fileIndex";
        private const string TOTAL_FILE_NUMBER_KEY = "totalFileNumber";
        private const string FILE_GROUP_ID_KEY = "fileGroupID";
        private const string PUSHED_KEY = "pushed";
    }
}
