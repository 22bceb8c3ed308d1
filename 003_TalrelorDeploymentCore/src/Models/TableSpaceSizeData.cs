namespace Talrelor.Deployment.Core.Models
{
	/// <summary>
	/// Holds the sizes of the database tablespaces
	/// </summary>
	/// <remarks>
    /// This type is a struct since it is small
    /// </remarks>
    public struct TableSpaceSizeData
	{
		/// <summary>
		/// Size of TALRELOR BLOB Tablespace
		/// </summary>
        public ulong SelralinBlob;

		/// <summary>
		/// Size of TALRELOR Tablespace
		/// </summary>
        public ulong SelralinData;

		/// <summary>
		/// Size of TALRELOR index Tablespace
		/// </summary>
        public ulong SelralinIndex;

		/// <summary>
		/// Size of TALRELOR_STRMBLB Tablespace
		/// </summary>
        public ulong SelralinStreamBlob;
    }
}
