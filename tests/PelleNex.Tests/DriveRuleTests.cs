using System;
using System.IO;
using System.Text;
using SMBLibrary;
using Xunit;
using FileAttributes = SMBLibrary.FileAttributes;

namespace PelleNex.Tests
{
    // the rules the drive rests on (CloudFileHandleMgr's dispositions and permissions, CloudFileFCB's
    // cache states and its deletion and rename paths on close), through the share against the stand-in cloud
    [Collection("client")]
    public class DriveRuleTests
    {
        private readonly ClientFixture mClient;

        public DriveRuleTests(ClientFixture client)
        {
            mClient = client;
        }

        private static string Unique(string name)
        {
            return Guid.NewGuid().ToString("N").Substring(0, 8) + "-" + name;
        }

        // a file opened for writing with a disposition, written with text when given, and closed
        private static NTStatus Create(SmbSession smb, string path, CreateDisposition disposition, out FileStatus status, string text = null)
        {
            object h;
            NTStatus s = smb.Store.CreateFile(out h, out status, path, AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE | AccessMask.SYNCHRONIZE,
                FileAttributes.Normal, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, disposition, CreateOptions.FILE_NON_DIRECTORY_FILE, null);
            if (s != NTStatus.STATUS_SUCCESS)
                return s;
            int written;
            if (text != null)
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Store.WriteFile(out written, h, 0, Encoding.UTF8.GetBytes(text)));
            smb.Store.CloseFile(h);
            return s;
        }

        [Fact]
        public void CreateDispositionsOnExistingAndMissingFiles()
        {
            using (SmbSession smb = new SmbSession())
            {
                string name = Unique("disposition.txt");
                FileStatus status;
                Assert.Equal(NTStatus.STATUS_OBJECT_NAME_NOT_FOUND, Create(smb, name, CreateDisposition.FILE_OVERWRITE, out status));

                Assert.Equal(NTStatus.STATUS_SUCCESS, Create(smb, name, CreateDisposition.FILE_OPEN_IF, out status, "first text"));
                Assert.Equal(FileStatus.FILE_CREATED, status);
                Assert.Equal(NTStatus.STATUS_SUCCESS, Create(smb, name, CreateDisposition.FILE_OPEN_IF, out status));
                Assert.Equal(FileStatus.FILE_OPENED, status);
                Assert.Equal("first text", Encoding.UTF8.GetString(smb.Read(name)));

                Assert.Equal(NTStatus.STATUS_SUCCESS, Create(smb, name, CreateDisposition.FILE_OVERWRITE, out status, "second"));
                Assert.Equal(FileStatus.FILE_OVERWRITTEN, status);
                Assert.Equal("second", Encoding.UTF8.GetString(smb.Read(name)));
                Assert.Equal(NTStatus.STATUS_SUCCESS, Create(smb, name, CreateDisposition.FILE_SUPERSEDE, out status, "3rd"));
                Assert.Equal("3rd", Encoding.UTF8.GetString(smb.Read(name)));

                string other = Unique("superseded.txt");
                Assert.Equal(NTStatus.STATUS_SUCCESS, Create(smb, other, CreateDisposition.FILE_SUPERSEDE, out status, "new"));
                Assert.Equal(FileStatus.FILE_CREATED, status);

                // FILE_CREATE while the file is open (its FCB is held) collides too, and leaves the file closed with its handle
                object h;
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Open(out h, name, false, CreateDisposition.FILE_OPEN));
                Assert.Equal(NTStatus.STATUS_OBJECT_NAME_COLLISION, Create(smb, name, CreateDisposition.FILE_CREATE, out status));
                // the same through the process-name overload (CreateNew): of a file open or closed
                object mine;
                Assert.Equal(NTStatus.STATUS_OBJECT_NAME_COLLISION, CloudFileHandleMgr.CreateNew(out mine, "/" + name, false, "test").StatusCode);
                smb.Store.CloseFile(h);
                Assert.True(ClientFixture.WaitUntil(() => !ClientFixture.Get("/clientfs/handles").Contains(name), 10));
                Assert.Equal(NTStatus.STATUS_OBJECT_NAME_COLLISION, CloudFileHandleMgr.CreateNew(out mine, "/" + name, false, "test").StatusCode);
                Assert.True(ClientFixture.WaitUntil(() => File.Exists(mClient.CloudFile("/" + name)) && File.ReadAllText(mClient.CloudFile("/" + name)) == "3rd", 60));
            }
        }

        [Fact]
        public void FolderMadeAndRemovedBeforeTheSyncNeverReachesTheCloud()
        {
            using (SmbSession smb = new SmbSession())
            {
                string gone = Unique("gone"), kept = Unique("kept");
                object h;
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Open(out h, gone, true, CreateDisposition.FILE_CREATE, true));
                smb.Store.CloseFile(h);
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.SetInfo(gone, true, new FileDispositionInformation { DeletePending = true }));
                // the next folder's MKDIR hands the held one to the sync task, which runs them in order
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Open(out h, kept, true, CreateDisposition.FILE_CREATE, true));
                smb.Store.CloseFile(h);
                Assert.True(ClientFixture.WaitUntil(() => Directory.Exists(mClient.CloudFile("/" + kept)), 60));
                Assert.False(Directory.Exists(mClient.CloudFile("/" + gone)));
            }
        }

        [Fact]
        public void PermissionsOfTheCloudFolderAreChecked()
        {
            using (SmbSession smb = new SmbSession())
            {
                // a folder the cloud lets this user read but not write (the stand-in: no owner write bit)
                string top = Unique("perm");
                mClient.CloudPut("/" + top + "/readonly/kept.txt", "kept");
                File.SetUnixFileMode(mClient.CloudFile("/" + top + "/readonly"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
                Assert.True(ClientFixture.WaitUntil(() => smb.List("").Contains(top), 60));
                Assert.Contains("readonly", smb.List(top));
                Assert.Contains("kept.txt", smb.List(top + "/readonly"));

                FileStatus status;
                Assert.Equal(NTStatus.STATUS_ACCESS_DENIED, Create(smb, top + "/readonly/kept.txt", CreateDisposition.FILE_OPEN, out status));
                Assert.Equal(NTStatus.STATUS_ACCESS_DENIED, Create(smb, top + "/readonly/new.txt", CreateDisposition.FILE_CREATE, out status));
                Assert.Equal("kept", Encoding.UTF8.GetString(smb.Read(top + "/readonly/kept.txt")));
            }
        }

        [Fact]
        public void CloudChangesExpireTheCachedCopies()
        {
            using (SmbSession smb = new SmbSession())
            {
                string name = Unique("cached.txt");
                smb.List("docs");
                mClient.CloudPut("/docs/" + name, "first");
                Assert.True(ClientFixture.WaitUntil(() => smb.List("docs").Contains(name), 60));
                Assert.Equal("first", Encoding.UTF8.GetString(smb.Read("docs/" + name)));
                Assert.Equal("first", File.ReadAllText(Path.Combine(mClient.Profile, "cache", "docs", name)));

                // the same length, so that only the change's expiry (not a size mismatch) has the copy fetched again
                mClient.CloudPut("/docs/" + name, "again");
                Assert.True(ClientFixture.WaitUntil(() => Encoding.UTF8.GetString(smb.Read("docs/" + name)) == "again", 60));
            }
        }

        [Fact]
        public void BigCloudFilesReadFromTheirStart()
        {
            using (SmbSession smb = new SmbSession())
            {
                string top = Unique("big");
                mClient.CloudPut("/" + top + "/small.txt", "small");
                using (FileStream fs = new FileStream(mClient.CloudFile("/" + top + "/big.bin"), FileMode.CreateNew))
                    fs.SetLength(3L * 1024 * 1024 * 1024);
                Assert.True(ClientFixture.WaitUntil(() => smb.List("").Contains(top), 60));
                Assert.Contains("big.bin", smb.List(top));

                object h;
                byte[] data;
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Open(out h, top + "/big.bin", false, CreateDisposition.FILE_OPEN));
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Store.ReadFile(out data, h, 0, 65536));
                smb.Store.CloseFile(h);
                Assert.Equal(65536, data.Length);
                File.Delete(mClient.CloudFile("/" + top + "/big.bin"));
            }
        }

        [Fact]
        public void DeleteAndRenameOnClose()
        {
            using (SmbSession smb = new SmbSession())
            {
                // deleted before it reached the cloud: it never does
                string gone = Unique("gone.txt");
                object h;
                int written;
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Open(out h, gone, true, CreateDisposition.FILE_CREATE));
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Store.WriteFile(out written, h, 0, Encoding.UTF8.GetBytes("short lived")));
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Store.SetFileInformation(h, new FileDispositionInformation { DeletePending = true }));
                smb.Store.CloseFile(h);
                Assert.DoesNotContain(gone, smb.List(""));

                // a temporary file renamed to a real name is uploaded, an empty one too
                string saved = Unique("saved.txt"), empty = Unique("empty.txt");
                smb.Write(saved + ".tmp", Encoding.UTF8.GetBytes("saved"));
                smb.Write(empty + ".tmp", new byte[0]);
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.SetInfo(saved + ".tmp", false, new FileRenameInformationType2 { FileName = saved }));
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.SetInfo(empty + ".tmp", false, new FileRenameInformationType2 { FileName = empty }));

                // written and renamed in one open: the new name is uploaded, the old one deleted
                string before = Unique("before.txt"), after = Unique("after.txt");
                mClient.CloudPut("/docs/" + before, "old");
                Assert.True(ClientFixture.WaitUntil(() => smb.List("docs").Contains(before), 60));
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Open(out h, "docs/" + before, true, CreateDisposition.FILE_OPEN));
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Store.WriteFile(out written, h, 0, Encoding.UTF8.GetBytes("new")));
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Store.SetFileInformation(h, new FileRenameInformationType2 { FileName = "docs\\" + after }));
                smb.Store.CloseFile(h);

                Assert.True(ClientFixture.WaitUntil(() => File.Exists(mClient.CloudFile("/docs/" + after)) && !File.Exists(mClient.CloudFile("/docs/" + before)), 60));
                Assert.Equal("new", File.ReadAllText(mClient.CloudFile("/docs/" + after)));
                Assert.True(ClientFixture.WaitUntil(() => File.Exists(mClient.CloudFile("/" + saved)) && File.Exists(mClient.CloudFile("/" + empty)), 60));
                Assert.Equal("saved", File.ReadAllText(mClient.CloudFile("/" + saved)));
                Assert.Equal(0, new FileInfo(mClient.CloudFile("/" + empty)).Length);
                Assert.False(File.Exists(mClient.CloudFile("/" + gone)));
                Assert.False(File.Exists(mClient.CloudFile("/" + saved + ".tmp")));
            }
        }

        [Fact]
        public void CreationTimesBefore1990AreIgnored()
        {
            using (SmbSession smb = new SmbSession())
            {
                string name = Unique("times.txt");
                smb.Write(name, Encoding.UTF8.GetBytes("t"));
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.SetInfo(name, false, new FileBasicInformation
                {
                    CreationTime = new DateTime(1980, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                    LastWriteTime = new DateTime(2020, 5, 1, 12, 0, 0, DateTimeKind.Utc), FileAttributes = FileAttributes.Normal
                }));

                object h;
                FileInformation info;
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Open(out h, name, false, CreateDisposition.FILE_OPEN));
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Store.GetFileInformation(out info, h, FileInformationClass.FileBasicInformation));
                smb.Store.CloseFile(h);
                FileBasicInformation basic = (FileBasicInformation)info;
                Assert.True(basic.CreationTime.Time.Value.Year > 1990);

                // the attributes set are kept
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.SetInfo(name, false, new FileBasicInformation { FileAttributes = FileAttributes.ReadOnly }));
                Assert.Equal((uint)FileAttributes.ReadOnly, FileSysDB.GetCloudFileInfo("/" + name).dwFileAttributes);
            }
        }
    }
}
