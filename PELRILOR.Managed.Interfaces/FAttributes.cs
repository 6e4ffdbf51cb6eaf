/*
 * Holds optional file metadata that FileList.Add converts for the native side; a missing value
 * stays null.
 */
namespace PELRILOR.Managed.Interfaces
{
    public struct FAttributes
    {
        public DateTimeOffset? CreationDate { get; set; }
        public DateTimeOffset? LastAccessDate { get; set; }
        public DateTimeOffset? LastModificationDate { get; set; }
        public ulong? Size { get; set; }
        public FileType Type { get; set; }
        public string? Custom { get; set; }

        /// <summary>
        /// Sets every optional member to null and Type to its default, so fields the caller does
        /// not set read as absent.
        /// </summary>
        public FAttributes()
        {
            CreationDate = null;
            LastAccessDate = null;
            LastModificationDate = null;
            Size = null;
            Type = default;
            Custom = null;
        }
    }
}
