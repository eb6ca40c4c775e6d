// Stand-in for the Windows Script Host's Scripting.FileSystemObject COM object, which Mono cannot
// create: only the members that src/CertificateInstaller.cs calls.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Scripting
{
    [ProgId("Scripting.FileSystemObject")]
    public class FileSystemObject
    {
        /// <summary>Takes a Windows-style path; throws when the folder does not exist, as FSO does.</summary>
        public Folder GetFolder(string path)
        {
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException("Path not found: " + path);
            }
            return new Folder(path);
        }
    }

    public class Folder
    {
        private readonly string path;

        internal Folder(string path)
        {
            this.path = path;
        }

        /// <summary>The full paths of the folder's files, in name order as Windows lists them.</summary>
        public string[] Files
        {
            get
            {
                string[] files = Directory.GetFiles(path);
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                return files;
            }
        }
    }
}
