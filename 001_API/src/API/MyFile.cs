namespace API
{
    /// <summary>
    /// One entry of a folder listing: full path as GetFiles builds it, size in bytes and last
    /// write time in FILETIME ticks (DateTime.FromFileTime reads it).
    /// </summary>
    public class MyFile
    {
        public string filename;
        public long length;
        public long access;

        public override string ToString()
        {
            return filename;
        }
    }
}
