/*
 * Cuts a file on disk or an in-memory byte array into fixed-size chunks, hands each one to an
 * IFileSplitterDelegate with its index and the chunk count, and then reports the end of the run
 * through the same delegate. A constructor picks the source, opens the file stream if there is
 * one, and computes FileSize and TotalChunks. Start then runs ReadFileContent on the calling
 * thread, which pulls chunks through ReadFromFileData or ReadFromFile until one returns zero
 * bytes. Stop only sets a flag that the read loop checks before each chunk.
 */
using System;
using System.IO;

using NLog;

namespace Tinker.PeerNetwork
{
    internal class FileSplitter
    {
        internal long FileSize { get; private set; }

        /// <summary>
        /// Index of the next chunk to read; it advances after each non-empty read, so once reading
        /// ends it counts the chunks delivered.
        /// </summary>
        internal uint CurrentChunkIndex { get; private set; }
        /// <summary>
        /// Chunk count rounded up: for a 2,500,000-byte source and 1,048,576-byte chunks, 2,500,000
        /// / 1,048,576 is 2 with a remainder, so the count is 3. It stays 0 for an empty or
        /// unopened source.
        /// </summary>
        internal uint TotalChunks { get; private set; }

        internal FileSplitter(Uri fileUri, uint chunkSize, IFileSplitterDelegate splitterDelegate)
        {
            this.fileUri = fileUri;
            this.chunkSize = chunkSize;
            this.splitterDelegate = splitterDelegate;

            stopRequested = false;
            filePath = "";

            try
            {
                // On a null or non-file URI no stream is kept and FileSize and TotalChunks stay 0,
                // so Start later returns without any callback.
                if (fileUri == null || fileUri.IsFile == false)
                {
                    logger.Warn("FileSplitter will not work properly with null file uri");
                    return;
                }

                filePath = fileUri.LocalPath;
                fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);

                FileSize = fileStream.Length;
                CurrentChunkIndex = 0;
                TotalChunks = (uint)(FileSize / chunkSize);
                if ((FileSize % chunkSize) > 0)
                {
                    ++TotalChunks;
                }
            }

            catch (Exception e)
            {
                logger.Warn("FileSplitter FAILED to create file stream ({0}) due to {1}", filePath, e.Message);
                // If the stream opened but a later step threw, it is closed here; if opening
                // itself failed, fileStream stays null and Start does nothing.
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
        }

        internal FileSplitter(byte[] fileData, uint chunkSize, IFileSplitterDelegate splitterDelegate)
        {
            // Null data returns before any field is set, so fileData stays null and Start returns
            // at once.
            if (fileData == null)
            {
                logger.Warn("FileSplitter will not work properly with null file data");
                return;
            }

            this.fileData = fileData;
            this.chunkSize = chunkSize;
            this.splitterDelegate = splitterDelegate;

            stopRequested = false;
            filePath = "";

            FileSize = fileData.Length;
            TotalChunks = (uint)(FileSize / chunkSize);
            if ((FileSize % chunkSize) > 0)
            {
                ++TotalChunks;
            }
        }

        /// <summary>
        /// The finalizer only raises the stop flag; the stream is closed by ReadFileContent when
        /// its loop ends.
        /// </summary>
        ~FileSplitter()
        {
            Stop();
        }

        internal void Start()
        {
            // Neither source was set, because a null argument reached either constructor, so there
            // is nothing to read.
            if (fileUri == null && fileData == null)
            {
                return;
            }

            // The file constructor ran but has no stream; no FileSplitterDidStop is sent in this
            // case.
            if (fileUri != null && fileStream == null)
            {
                return;
            }
            
            // Note: file reading job is done in current thread
            ReadFileContent();
        }

        internal void Stop()
        {
            stopRequested = true;
        }

        /// <summary>
        /// One chunkSize buffer is reused for every read, and the delegate gets a copy trimmed to
        /// the bytes actually read. The shorter last chunk therefore arrives with its true length,
        /// and later reads don't overwrite data the delegate kept.
        /// </summary>
        private void ReadFileContent()
        {
            byte[] chunk = new byte[chunkSize];
            int bytesRead = 0;

            do
            {
                // Checked before every read, so a Stop made during a delegate callback ends the
                // run before the next chunk.
                if (stopRequested)
                {
                    break;
                }

                if (fileData != null)
                {
                    bytesRead = ReadFromFileData(chunk);
                }
                else
                {
                    // Try to read chunk from file stream
                    bytesRead = ReadFromFile(chunk);
                }

                if (bytesRead > 0)
                {
                    if (splitterDelegate != null)
                    {
                        byte[] realChunk = new byte[bytesRead];
                        Array.Copy(chunk, realChunk, realChunk.Length);
                        splitterDelegate.FileSplitterSplittedData(this, realChunk, CurrentChunkIndex, TotalChunks);
                    }

                    // Incremented even without a delegate, so the completeness check below still
                    // holds.
                    ++CurrentChunkIndex;
                }

            } while (stopRequested == false && bytesRead > 0);


            if (fileStream != null)
            {
                fileStream.Close();
            }

            // A stopped run closes its stream but sends no FileSplitterDidStop.
            if (stopRequested == false)
            {
                string error = null;
                // Fewer delivered chunks than TotalChunks, for example after a read exception
                // yields 0 bytes, is reported as an error string. An empty source has 0 of 0
                // chunks and succeeds.
                if (CurrentChunkIndex != TotalChunks)
                {
                    // Not successful!
                    error = string.Format("FileSplitter ({0}) FAILED to split file ({1})", this.GetHashCode(), filePath);
                }

                if (splitterDelegate != null)
                {
                    splitterDelegate.FileSplitterDidStop(this, error);
                }
            }
        }

        /// <summary>
        /// Returns the byte count for chunk CurrentChunkIndex. A source that fits in one chunk is
        /// copied whole at index 0 and gives 0 afterwards. Otherwise, chunk 2 of a 2,500,000-byte
        /// source with 1,048,576-byte chunks starts at 2,097,152 and copies the remaining 402,848
        /// bytes. A start at or past the end yields 0, which ends the read loop.
        /// </summary>
        private int ReadFromFileData(byte[] buffer)
        {
            if (fileData.Length <= chunkSize)
            {
                if (CurrentChunkIndex == 0)
                {
                    Array.Copy(fileData, buffer, fileData.Length);
                }

                if (CurrentChunkIndex > 0)
                {
                    return 0;
                }

                return fileData.Length;
            }

            UInt32 readStart = CurrentChunkIndex * chunkSize;
            if (readStart > fileData.Length)
            {
                return 0;
            }

            UInt32 readSize;
            if ((readSize = (UInt32)(fileData.Length - readStart)) >= chunkSize)
            {
                readSize = chunkSize;
            }

            Array.Copy(fileData, readStart, buffer, 0, readSize);

            return (int)readSize;
        }

        /// <summary>
        /// Any read exception is logged and turned into 0 bytes. That ends the loop and leaves the
        /// chunk count short, so FileSplitterDidStop receives an error.
        /// </summary>
        private int ReadFromFile(byte[] buffer)
        {
            int bytesRead = 0;
            try
            {
                // Try to read chunk from file stream
                bytesRead = fileStream.Read(buffer, 0, buffer.Length);
            }
            catch (Exception e)
            {
                logger.Warn("FileSplitter ({0}) FAILED to split file ({1}) due {2}", this.GetHashCode(), filePath, e.Message);
            }

            return bytesRead;
        }

        private IFileSplitterDelegate splitterDelegate;
        private Uri fileUri;
        private byte[] fileData;
        private string filePath;
        private FileStream fileStream;
        private UInt32 chunkSize;

        /// <summary>
        /// Set by Stop and cleared only by the constructors, so Start after Stop reads nothing.
        /// </summary>
        private bool stopRequested;

        // Logger
        private static Logger logger = LogManager.GetLogger(typeof(FileSplitter).Name);
    }
}
