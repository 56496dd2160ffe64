/*
 * Wraps one file transfer with a peer, either sending or receiving. An outgoing session builds a
 * FileSplitter over a file URI or a byte array and fills the session Metadata with size, chunk
 * count, names and type. On Start it relays each chunk to the session delegate with the frame
 * index stamped into that Metadata, then forwards the splitter's completion. An incoming session
 * builds a FileAssembler on the first AppendData, writing to a URI from the delegate or into
 * memory, raises FileProgressChanged as bytes arrive and forwards the assembler's completion. The
 * finalizer deletes the file of an incoming transfer that never completed.
 */
using System;
using System.Collections.Generic;
using System.IO;

using NLog;

using Tinker.Kit;

namespace Tinker.PeerNetwork
{
    public class FileTransferSession : TransferSession, IFileSplitterDelegate, IFileAssemblerDelegate
    {
        public Uri FileUri { get; private set; }
        public byte[] FileData { get; private set; }

        public event EventHandler<FileProgressEventArgs> FileProgressChanged;
        /// <summary>
        /// Running byte count for an incoming transfer. Every assignment, even of the same value,
        /// raises FileProgressChanged with the count and Metadata.FileSize.
        /// </summary>
        public UInt32 ProgressSize
        {
            get
            {
                return progressSize;
            }
            set
            {
                progressSize = value;
                FileProgressEventArgs e = new FileProgressEventArgs(progressSize, Metadata.FileSize);
                OnFileProgressChanged(e);
            }
        }

        /// <summary>
        /// Set only by the two outgoing constructors; it stays null on incoming sessions.
        /// </summary>
        internal FileSplitter Splitter { get; private set; }
        internal FileAssembler Assembler { get; private set; }

        // Outgoing
        public static FileTransferSession OutgoingSession(Uri fileUri, string resourceName, byte[] hash, string peerName, IFileTransferSessionDelegate sessionDelegate)
        {
            return new FileTransferSession(fileUri, resourceName, hash, peerName, sessionDelegate);
        }

        public static FileTransferSession OutgoingSession(byte[] data, string fileName, string resourceName, byte[] hash, string peerName, IFileTransferSessionDelegate sessionDelegate)
        {
            return new FileTransferSession(data, fileName, resourceName, hash, peerName, sessionDelegate);
        }

        // Incoming
        public static FileTransferSession IncomingSession(Metadata metadata, string peerName, IFileTransferSessionDelegate sessionDelegate)
        {
            return new FileTransferSession(metadata, peerName, sessionDelegate);
        }

        /// <summary>
        /// Cleans up an incoming file left partial. Both assembler callbacks set incomingComplete,
        /// even one carrying an error, so only a transfer that never reached them is deleted. When
        /// FileUri is null (in-memory assembly or no data yet), the LocalPath access throws and the
        /// empty catch ignores it.
        /// </summary>
        ~FileTransferSession()
        {
            if (incomingComplete == false && Outgoing == false)
            {
                // This is partial assembled incoming file and not transferred completely.
                // Delete it

                Assembler = null;

                // Delete file being assembled
                try
                {
                    string filePath = FileUri.LocalPath;
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Runs the whole split on the calling thread. It returns only after every chunk has gone
        /// to FileTransferSessionSendData or the split was stopped. Splitter exists only on
        /// outgoing sessions.
        /// </summary>
        public void Start()
        {
            // Start splitting file data
            // Note: file data is splitted in current thread
            Splitter.Start();
        }

        /// <summary>
        /// Only raises the splitter's stop flag; the read loop sees it before the next chunk and
        /// then sends no completion callback.
        /// </summary>
        public void Stop()
        {
            Splitter.Stop();
        }

        // From base class for incoming data
        public override void AppendData(byte[] data, Metadata metadata)
        {
            // While FileUri is null the delegate is asked again on each call. The assembler is
            // built only once, so the first call's answer decides between a file-backed and an
            // in-memory FileAssembler.
            if (FileUri == null && sessionDelegate != null)
            {
                FileUri = sessionDelegate.IncomingFileUriForFileTransferSession(this);
            }

            if (FileUri == null)
            {
                if (Assembler == null)
                {
                    Assembler = new FileAssembler(this);
                }
            }
            else
            {
                if (Assembler == null)
                {
                    Assembler = new FileAssembler(FileUri, this);
                }
            }

            // Progress counts the received chunk length, not FrameSize, and is raised before the
            // chunk is assembled.
            ProgressSize = ProgressSize + (UInt32)data.Length;

            // Only FrameIndex is copied from the frame's metadata; the rest of the session
            // Metadata keeps the values it was created with.
            Metadata.FrameIndex = metadata.FrameIndex;
            Assembler.AssembleData(data, metadata.FrameIndex, metadata.TotalFrameNumber);
        }

        public override string ToString()
        {
            string filePath = "";
            try
            {
                if (FileUri != null)
                {
                    filePath = FileUri.LocalPath;
                }
            }
            catch (Exception) { filePath = ""; };
            // Null strings become empty entries, so the dictionary always holds all five keys.
            Dictionary<string, string> data = new Dictionary<string, string>() {
                {"sessionID", (SessionId != null) ? SessionId : "" },
                {"peerName", (PeerName != null) ? PeerName : "" },
                {"outgoing", (Outgoing) ? "YES" : "NO" },
                {"filePath", filePath },
                {"metadata", (Metadata != null) ? Metadata.ToString() : "" }
            };
            return data.PrettyPrint();
        }

        protected virtual void OnFileProgressChanged(FileProgressEventArgs e)
        {
            // Copying the handler first means an unsubscribe between the null check and the call
            // can't leave a null handler.
            EventHandler<FileProgressEventArgs> handler = FileProgressChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        // Constructor for outgoing session
        private FileTransferSession(Uri fileUri, string resourceName, byte[] hash, string peerName, IFileTransferSessionDelegate sessionDelegate) : base(null, hash, peerName, true)
        {
            this.sessionDelegate = sessionDelegate;

            progressSize = 0;

            FileUri = fileUri;
            // Sets the FileSize and TotalChunks that the next lines copy into Metadata. A
            // 3,000,000-byte file with 1,048,576-byte chunks gives a TotalFrameNumber of 3, and a
            // file that could not be opened leaves both at 0.
            Splitter = new FileSplitter(fileUri, OUTGOING_CHUNK_SIZE, this);
            Metadata.FileSize = (UInt32)(Splitter.FileSize);
            Metadata.TotalFrameNumber = Splitter.TotalChunks;
            Metadata.ResourceName = resourceName;
            Metadata.MessageType = Metadata.Type.FileType;

            // File name
            try
            {
                // LocalPath throws on a null URI. The name then stays unset and the failure is
                // only logged, after the splitter has already been built.
                string path = fileUri.LocalPath;
                Metadata.FileName = Path.GetFileName(path);
            }
            catch (Exception e)
            {
                logger.Warn("FileTransferSession ({0}) FAILED to get file name due to {1}", GetHashCode(), e.Message);
            }
        }

        // Constructor of outgoing session with file data instead of file URI
        private FileTransferSession(byte[] data, string fileName, string resourceName, byte[] hash, string peerName, IFileTransferSessionDelegate sessionDelegate) : base(null, hash, peerName, true)
        {
            this.sessionDelegate = sessionDelegate;

            FileUri = null;
            FileData = data;
            // The byte array is passed along as is, and FileData holds the same reference.
            Splitter = new FileSplitter(data, OUTGOING_CHUNK_SIZE, this);
            Metadata.FileSize = (UInt32)(Splitter.FileSize);
            Metadata.FileName = fileName;
            Metadata.ResourceName = resourceName;
            Metadata.TotalFrameNumber = Splitter.TotalChunks;
            Metadata.MessageType = Metadata.Type.FileType;
        }

        // Implements IFileSplitterDelegate
        void IFileSplitterDelegate.FileSplitterSplittedData(FileSplitter splitter, byte[] data, uint chunkIndex, uint totalChunks)
        {
            // The same Metadata instance is changed for every chunk and passed to the delegate, so
            // its FrameIndex shows only the latest chunk.
            Metadata.FrameIndex = chunkIndex;
            // FrameSize stays the nominal chunk size even when the last chunk is shorter; the
            // chunk's own length is data.Length.
            Metadata.FrameSize = OUTGOING_CHUNK_SIZE;

            if (sessionDelegate != null)
            {
                sessionDelegate.FileTransferSessionSendData(this, data, Metadata);
            }
        }

        /// <summary>
        /// error is null when every chunk was read and otherwise names the failed split; this is
        /// not called after Stop.
        /// </summary>
        void IFileSplitterDelegate.FileSplitterDidStop(FileSplitter splitter, string error)
        {
            if (sessionDelegate != null)
            {
                sessionDelegate.FileTransferSessionDidCompleteSplitting(this, error);
            }
        }

        // Constructor for incoming session
        private FileTransferSession(Metadata metadata, string peerName, IFileTransferSessionDelegate sessionDelegate) : base(metadata, peerName, false)
        {
            // Splitter stays null here, so Start and Stop belong to outgoing sessions only.
            this.sessionDelegate = sessionDelegate;

            incomingComplete = false;
            progressSize = 0;
        }

        /// <summary>
        /// Marks the transfer complete even when error is set, which keeps the finalizer from
        /// deleting the written file.
        /// </summary>
        void IFileAssemblerDelegate.FileAssemblerDidAssembleFile(FileAssembler assembler, Uri fileUri, string error)
        {
            if (sessionDelegate != null)
            {
                sessionDelegate.FileTransferSessionDidCompleteAssembling(this, error);
            }

            incomingComplete = true;
        }

        /// <summary>
        /// Result of in-memory assembly: the bytes become FileData and completion is reported with
        /// no error.
        /// </summary>
        void IFileAssemblerDelegate.FileAssemblerDidAssembleFileData(FileAssembler assembler, byte[] data)
        {
            FileData = data;

            if (sessionDelegate != null)
            {
                sessionDelegate.FileTransferSessionDidCompleteAssembling(this, null);
            }

            incomingComplete = true;
        }

        /// <summary>
        /// Only logs. incomingComplete stays false and nothing is forwarded to the session
        /// delegate.
        /// </summary>
        void IFileAssemblerDelegate.FileAssemblerFailToOpenFile(FileAssembler assembler, Uri fileUri)
        {
            string filePath = "";

            try
            {
                if (fileUri != null)
                {
                    filePath = fileUri.LocalPath;
                }
            }
            catch (Exception) { filePath = ""; }

            string error = string.Format("FileTransferSession ({0}) FAILED to open file ({1})", this.GetHashCode(), filePath);
            logger.Error(error);
        }

        /// <summary>
        /// 1,048,576 bytes per outgoing chunk, used both to split and as the FrameSize sent with
        /// each chunk.
        /// </summary>
        private const UInt32 OUTGOING_CHUNK_SIZE = 1024 * 1024; // Hardcoded 1MB

        private IFileTransferSessionDelegate sessionDelegate;

        /// <summary>
        /// False until an assembler callback reports completion; read by the finalizer.
        /// </summary>
        private bool incomingComplete;

        private UInt32 progressSize;

        // Logger
        private static Logger logger = LogManager.GetLogger(typeof(FileTransferSession).Name);
    }
}
