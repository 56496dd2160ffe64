/*
 * Declares callbacks for a FileAssembler: a finished file with an error string, raw assembled
 * data, and failure to open the target Uri.
 */
using System;

namespace Tinker.PeerNetwork
{
    interface IFileAssemblerDelegate
    {
        void FileAssemblerDidAssembleFile(FileAssembler assembler, Uri fileUri, string error);
        void FileAssemblerDidAssembleFileData(FileAssembler assembler, byte[] data);
        void FileAssemblerFailToOpenFile(FileAssembler assembler, Uri fileUri);
    }
}
