namespace Tinker.PeerNetwork
{
    #region ByteArrayExtensions
    /// <summary>
    /// Extends the byte array class functionality
    /// </summary>
    public static class ByteArrayExtensions
    {
        // ----------------------------
        // static member variables
        // ----------------------------

		private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<byte[], Metadata> _metadata = new System.Runtime.CompilerServices.ConditionalWeakTable<byte[], Metadata>();

        /// <summary>
        /// Gets the metadata for the given data.
        /// </summary>
        /// <returns>The metadata.</returns>
        /// <param name="data">The data to get the metadata for</param>
        public static Metadata GetMetadata(this byte[] data)
        {
			Metadata metadata;
			return _metadata.TryGetValue(data, out metadata) ? metadata : null;
        }

        /// <summary>
        /// Sets the metadata for the given data.
        /// </summary>
        /// <param name="data">Data to set the metadata for</param>
        /// <param name="metadata">Metadata to set</param>
        public static void SetMetadata(this byte[] data, Metadata metadata)
        {
			lock (_metadata)
			{
				_metadata.Remove(data);
				_metadata.Add(data, metadata);
			}
        }
    }

    #endregion ByteArrayExtensions
}
