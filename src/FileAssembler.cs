/*
 * Rebuilds a payload from chunks, either into a file at a URI or into a memory buffer; the
 * constructor used decides which. Each AssembleData call queues a task on a scheduler created with
 * a concurrency of 1, so chunks are written one at a time. Chunks are appended in the order their
 * tasks run, and the chunk index is used only to spot the last chunk (index totalChunks - 1),
 * which closes the file or hands over the buffer and reports to the delegate. A write error or the
 * finalizer cancels the shared token, so chunks still queued are not run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NLog;

using Tinker.Kit;

namespace Tinker.PeerNetwork
{
	public class FileProgressEventArgs : EventArgs
	{
		public readonly uint ProgressSize;
		public readonly uint TotalSize;

		public FileProgressEventArgs(uint progress, uint total)
		{
			ProgressSize = progress;
			TotalSize = total;
		}
	}

	internal class FileAssembler
	{
		private static Logger logger = LogManager.GetLogger(typeof(FileAssembler).Name);

		private IFileAssemblerDelegate assemblerDelegate;
		private Uri fileUri;
		/// <summary>
		/// Stays empty until OpenFile sets it, so an error message raised before that shows an
		/// empty path.
		/// </summary>
		private string filePath = "";
		/// <summary>
		/// Created only by the constructor without a URI; in file mode it stays null.
		/// </summary>
		private List<byte> fileBuffer;
		private FileStream fileStream;
		private QueuedTaskScheduler queue;
		private System.Threading.CancellationTokenSource cancelToken;

		internal FileAssembler(Uri fileUri, IFileAssemblerDelegate assemblerDelegate)
		{
			this.fileUri = fileUri;
			this.assemblerDelegate = assemblerDelegate;
			queue = new QueuedTaskScheduler(TaskScheduler.Default, 1);
			cancelToken = new System.Threading.CancellationTokenSource();
		}

		internal FileAssembler(IFileAssemblerDelegate assemblerDelegate)
		{
			fileBuffer = new List<byte>();
			this.assemblerDelegate = assemblerDelegate;
			queue = new QueuedTaskScheduler(TaskScheduler.Default, 1);
			cancelToken = new System.Threading.CancellationTokenSource();
		}

		/// <summary>
		/// Returns at once. The array is not copied, so its contents are read only when the queued
		/// task runs.
		/// </summary>
		internal void AssembleData(byte[] data, uint chunkIndex, uint totalChunks)
		{
			Task.Factory.StartNew(() => {
				if (fileUri != null)
				{
					AssembleFile(data, chunkIndex, totalChunks);
				}
				else
				{
					AssembleFileData(data, chunkIndex, totalChunks);
				}
			}, cancelToken.Token, TaskCreationOptions.None, queue);
		}

		/// <summary>
		/// Closes any open stream and cancels chunks that are still queued.
		/// </summary>
		~FileAssembler()
		{
			if (fileStream != null)
			{
				fileStream.Close();
			}
			cancelToken.Cancel();
		}

		private void AssembleFileData(byte[] data, uint chunkIndex, uint totalChunk)
		{
			if (fileBuffer != null)
			{
				fileBuffer.AddRange(data);
				// Example: with totalChunks 3, the chunk with index 2 triggers delivery of the
				// whole buffer; with totalChunks 1, index 0 delivers at once.
				if (totalChunk == chunkIndex + 1)
				{
					if (assemblerDelegate != null)
					{
						assemblerDelegate.FileAssemblerDidAssembleFileData(this, fileBuffer.ToArray());
					}
				}
			}
		}

		private void AssembleFile(byte[] data, uint chunkIndex, uint totalChunk)
		{
			// The file is opened on the first chunk. If opening fails, fileStream stays null, so
			// each later chunk tries again and reports the failure again.
			if (fileStream == null && !OpenFile())
			{
				if (assemblerDelegate != null)
				{
					assemblerDelegate.FileAssemblerFailToOpenFile(this, fileUri);
				}
				return;
			}

			try
			{
				fileStream.Write(data, 0, data.Length);
			}
			catch (Exception e)
			{
				// On a write error the stream is closed, the chunks still queued are dropped, and
				// completion is reported once with the error text.
				string error = string.Format ("FileAssembler ({0}) FAILED to assemble file ({1}) due to {2}", 
					GetHashCode(), filePath, e.Message);
				logger.Warn(error);
				if (fileStream != null)
				{
					fileStream.Close ();
				}
				cancelToken.Cancel();
				if (assemblerDelegate != null)
				{
					assemblerDelegate.FileAssemblerDidAssembleFile(this, fileUri, error);
				}
				return;
			}

			// Only the last chunk flushes and closes the stream and reports success with a null
			// error.
			if (totalChunk == chunkIndex + 1)
			{
				if (fileStream != null)
				{
					fileStream.Flush();
					fileStream.Close ();
				}
				if (assemblerDelegate != null)
				{
					assemblerDelegate.FileAssemblerDidAssembleFile(this, fileUri, null);
				}
			}
		}

		/// <summary>
		/// Returns false when there is no URI or when any step throws; on success fileStream holds
		/// the newly created file.
		/// </summary>
		private bool OpenFile()
		{
			bool success = false;

			if (fileUri != null)
			{
				try
				{
					filePath = fileUri.LocalPath; // get local path accounting for URI escaping

					// Missing parent directories are created, and any existing file at the path is
					// deleted before a new one is created.
					Directory.CreateDirectory(Path.GetDirectoryName(filePath));
					if(File.Exists(filePath))
					{
						logger.Warn ("FileAssembler ({0}) will remove existing file ({1})", GetHashCode(), filePath);
						File.Delete(filePath);
					}
					fileStream = File.Create(filePath);
					success = true;
				}
				catch(Exception e)
				{
					logger.Warn ("FileAssembler ({0}) FAILED to assemble file ({1}) due to {2}", 
						GetHashCode(), filePath, e.Message);
					if (fileStream != null)
					{
						fileStream.Close();
					}
					success = false;
				}
			}
			return success;
		}
	}
}
