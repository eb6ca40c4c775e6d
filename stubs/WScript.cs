// Stand-in for the Windows Script Host's WScript.Shell COM object, which Mono cannot create:
// only the member that src/CertificateInstaller.cs reads.
using System;
using System.Runtime.InteropServices;

namespace WScript
{
    [ProgId("WScript.Shell")]
    public class Shell
    {
        /// <summary>The process's working directory.</summary>
        public string CurrentDirectory
        {
            get { return Environment.CurrentDirectory; }
        }
    }
}
