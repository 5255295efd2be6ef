/*
 * Plain mutable record holding a relative path, URL, size and hash.
 */
namespace MivaRel
{
    public class SharedRuntimeItem
    {
        public string RelPath;
        public string Url;
        public long SizeBytes;
        public string Sha256;
    }
}
