using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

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
