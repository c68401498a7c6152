/*
 * Permission flags stored in a uint; each nonzero member is one distinct bit, so rights combine
 * with bitwise OR and GLAD_PERM_NONE means no rights.
 */
using SMBLibrary;
using SMBLibrary.Server;
using System;
using System.Security.AccessControl;


namespace PelleNex
{
    [Flags]
    public enum AccessRight : uint
    {
        GLAD_PERM_NONE = 0x00000000,
        GLAD_PERM_READ = 0x00000008,
        GLAD_PERM_WRITE = 0x00000010,
        GLAD_PERM_DELETE = 0x00000020,
        GLAD_PERM_LIST = 0x00000040,
        GLAD_PERM_TEAMFOLDER = 0x00000400,
        GLAD_PERM_NOCACHE = 0x00000800,
        GLAD_PERM_HIDEDENIED = 0x00001000,
        GLAD_PERM_HIDDEN = 0x00002000,
    }
}
