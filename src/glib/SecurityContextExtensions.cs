using System;
using SMBLibrary;

namespace PelleNex
{
    // SMBLibrary 1.5.8.1's SecurityContext carries no process id: an SMB client's process is not known here
    public static class SecurityContextExtensions
    {
        extension(SecurityContext Context)
        {
            public long ProcessId { get { return 0; } }
        }
    }
}
