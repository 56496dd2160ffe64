/*
 * Declares callbacks for a FileSplitter: each chunk with its index and total count, and a stop
 * with an error string.
 */
namespace Tinker.PeerNetwork 
{
    interface IFileSplitterDelegate 
    {
        void FileSplitterSplittedData(FileSplitter splitter, byte[] data, uint chunkIndex, uint totalChunks);
        void FileSplitterDidStop(FileSplitter splitter, string error);
    }
}
