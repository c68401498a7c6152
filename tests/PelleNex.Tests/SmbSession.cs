using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using SMBLibrary;
using SMBLibrary.Client;
using Xunit;
using FileAttributes = SMBLibrary.FileAttributes;

namespace PelleNex.Tests
{
    // An SMB2 session on the client's share, as a desktop's SMB client uses it.
    public class SmbSession : IDisposable
    {
        private readonly SMB2Client mClient = new SMB2Client();
        public ISMBFileStore Store { get; private set; }

        public SmbSession()
        {
            Assert.True(mClient.Connect(IPAddress.Loopback, SMBTransportType.DirectTCPTransport));
            Assert.Equal(NTStatus.STATUS_SUCCESS, mClient.Login(String.Empty, "any", "secret"));
            NTStatus status;
            Store = mClient.TreeConnect("macclientshare", out status);
            Assert.Equal(NTStatus.STATUS_SUCCESS, status);
        }

        public NTStatus Open(out object handle, string path, bool write, CreateDisposition disposition, bool folder = false)
        {
            FileStatus fs;
            AccessMask access = AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE | (write ? AccessMask.GENERIC_WRITE | AccessMask.DELETE : 0);
            CreateOptions options = (folder ? CreateOptions.FILE_DIRECTORY_FILE : CreateOptions.FILE_NON_DIRECTORY_FILE) | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT;
            return Store.CreateFile(out handle, out fs, path, access, folder ? FileAttributes.Directory : FileAttributes.Normal,
                ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, disposition, options, null);
        }

        public byte[] Read(string path)
        {
            object h;
            Assert.Equal(NTStatus.STATUS_SUCCESS, Open(out h, path, false, CreateDisposition.FILE_OPEN));
            MemoryStream ms = new MemoryStream();
            while (true)
            {
                byte[] data;
                NTStatus s = Store.ReadFile(out data, h, ms.Length, 65536);
                if (s == NTStatus.STATUS_END_OF_FILE || data == null || data.Length == 0)
                    break;
                Assert.Equal(NTStatus.STATUS_SUCCESS, s);
                ms.Write(data, 0, data.Length);
            }
            Store.CloseFile(h);
            return ms.ToArray();
        }

        public void Write(string path, byte[] content, CreateDisposition disposition = CreateDisposition.FILE_OVERWRITE_IF)
        {
            object h;
            Assert.Equal(NTStatus.STATUS_SUCCESS, Open(out h, path, true, disposition));
            if (content.Length > 0)
            {
                int written;
                Assert.Equal(NTStatus.STATUS_SUCCESS, Store.WriteFile(out written, h, 0, content));
            }
            Assert.Equal(NTStatus.STATUS_SUCCESS, Store.CloseFile(h));
        }

        public List<string> List(string folder)
        {
            object h;
            Assert.Equal(NTStatus.STATUS_SUCCESS, Open(out h, folder, false, CreateDisposition.FILE_OPEN, true));
            List<QueryDirectoryFileInformation> entries;
            Store.QueryDirectory(out entries, h, "*", FileInformationClass.FileDirectoryInformation);
            Store.CloseFile(h);
            List<string> names = new List<string>();
            foreach (QueryDirectoryFileInformation e in entries)
                names.Add(((FileDirectoryInformation)e).FileName);
            return names;
        }

        public NTStatus SetInfo(string path, bool folder, FileInformation info)
        {
            object h;
            NTStatus s = Open(out h, path, true, CreateDisposition.FILE_OPEN, folder);
            if (s != NTStatus.STATUS_SUCCESS)
                return s;
            s = Store.SetFileInformation(h, info);
            Store.CloseFile(h);
            return s;
        }

        public void Dispose()
        {
            mClient.Logoff();
            mClient.Disconnect();
        }
    }
}
