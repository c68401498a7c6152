using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SMBLibrary;
using Xunit;

namespace PelleNex.Tests
{
    // the cloud drive over SMB, against the stand-in cloud
    [Collection("client")]
    public class SmbDriveTests
    {
        private readonly ClientFixture mClient;

        public SmbDriveTests(ClientFixture client)
        {
            mClient = client;
        }

        [Fact]
        public void BrowseShowsTheCloudFolders()
        {
            using (SmbSession smb = new SmbSession())
            {
                List<string> root = smb.List("");
                Assert.Contains("hello.txt", root);
                Assert.Contains("docs", root);
                Assert.Contains("readme.txt", smb.List("docs"));

                // the 8.3 short name holds 12 characters at most: a longer name has none, a short one is itself
                smb.Write("a-name-longer-than-12.txt", Encoding.UTF8.GetBytes("long"));
                object h;
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Open(out h, "", false, CreateDisposition.FILE_OPEN, true));
                List<QueryDirectoryFileInformation> both, idBoth;
                smb.Store.QueryDirectory(out both, h, "*", FileInformationClass.FileBothDirectoryInformation);
                smb.Store.QueryDirectory(out idBoth, h, "*", FileInformationClass.FileIdBothDirectoryInformation);
                smb.Store.CloseFile(h);
                Dictionary<string, string> shortNames = both.Cast<FileBothDirectoryInformation>().ToDictionary(e => e.FileName, e => e.ShortName);
                Assert.Equal("", shortNames["a-name-longer-than-12.txt"]);
                Assert.Equal("hello.txt", shortNames["hello.txt"]);
                Assert.Equal("", idBoth.Cast<FileIdBothDirectoryInformation>().Single(e => e.FileName == "a-name-longer-than-12.txt").ShortName);

                // a name with compatibility characters (a ligature, full-width letters) is listed and read as the cloud has it
                string wide = "\uFB01le-\uFF57\uFF49\uFF44\uFF45.txt";
                mClient.CloudPut("/docs/" + wide, "wide");
                Assert.True(ClientFixture.WaitUntil(() => smb.List("docs").Contains(wide), 60));
                Assert.Equal("wide", Encoding.UTF8.GetString(smb.Read("docs/" + wide)));
            }
        }

        [Fact]
        public void ReadStreamsFromTheCloudIntoTheCache()
        {
            using (SmbSession smb = new SmbSession())
            {
                Assert.Equal("read me", Encoding.UTF8.GetString(smb.Read("docs/readme.txt")));
                string cache = Path.Combine(mClient.Profile, "cache", "docs", "readme.txt");
                Assert.Equal("read me", File.ReadAllText(cache));
                Assert.Equal("read me", Encoding.UTF8.GetString(smb.Read("docs/readme.txt")));
            }
        }

        [Fact]
        public void WrittenFilesReachTheCloud()
        {
            using (SmbSession smb = new SmbSession())
            {
                byte[] big = new byte[300000];
                new Random(1).NextBytes(big);
                smb.Write("written.bin", big);
                Assert.True(ClientFixture.WaitUntil(() => File.Exists(mClient.CloudFile("/written.bin")) && new FileInfo(mClient.CloudFile("/written.bin")).Length == big.Length, 60));
                Assert.Equal(big, File.ReadAllBytes(mClient.CloudFile("/written.bin")));

                smb.Write("written.bin", Encoding.UTF8.GetBytes("changed"));
                Assert.True(ClientFixture.WaitUntil(() => File.ReadAllText(mClient.CloudFile("/written.bin")) == "changed", 60));

                smb.Write("written-empty.bin", new byte[0]);
                Assert.True(ClientFixture.WaitUntil(() => File.Exists(mClient.CloudFile("/written-empty.bin")), 60));
                Assert.Equal(0, new FileInfo(mClient.CloudFile("/written-empty.bin")).Length);
            }
        }

        [Fact]
        public void FoldersAreCreatedAndRemoved()
        {
            using (SmbSession smb = new SmbSession())
            {
                object h;
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Open(out h, "made", true, CreateDisposition.FILE_CREATE, true));
                smb.Store.CloseFile(h);
                Assert.True(ClientFixture.WaitUntil(() => Directory.Exists(mClient.CloudFile("/made")), 60));

                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.SetInfo("made", true, new FileDispositionInformation { DeletePending = true }));
                Assert.True(ClientFixture.WaitUntil(() => !Directory.Exists(mClient.CloudFile("/made")), 60));
            }
        }

        [Fact]
        public void RenameAndMoveMoveInTheCloud()
        {
            using (SmbSession smb = new SmbSession())
            {
                smb.Write("torename.txt", Encoding.UTF8.GetBytes("move me"));
                Assert.True(ClientFixture.WaitUntil(() => File.Exists(mClient.CloudFile("/torename.txt")), 60));

                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.SetInfo("torename.txt", false, new FileRenameInformationType2 { FileName = "renamed.txt" }));
                Assert.True(ClientFixture.WaitUntil(() => File.Exists(mClient.CloudFile("/renamed.txt")) && !File.Exists(mClient.CloudFile("/torename.txt")), 60));

                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.SetInfo("renamed.txt", false, new FileRenameInformationType2 { FileName = "docs\\moved.txt" }));
                Assert.True(ClientFixture.WaitUntil(() => File.Exists(mClient.CloudFile("/docs/moved.txt")) && !File.Exists(mClient.CloudFile("/renamed.txt")), 60));
                Assert.Equal("move me", File.ReadAllText(mClient.CloudFile("/docs/moved.txt")));


                object h;
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Open(out h, "box", true, CreateDisposition.FILE_CREATE, true));
                smb.Store.CloseFile(h);
                Assert.True(ClientFixture.WaitUntil(() => Directory.Exists(mClient.CloudFile("/box")), 60));
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.SetInfo("box", true, new FileRenameInformationType2 { FileName = "docs\\crate" }));
                Assert.True(ClientFixture.WaitUntil(() => Directory.Exists(mClient.CloudFile("/docs/crate")) && !Directory.Exists(mClient.CloudFile("/box")), 60));
            }
        }

        [Fact]
        public void DeleteRemovesTheCloudFileAndTempFilesStayLocal()
        {
            using (SmbSession smb = new SmbSession())
            {
                smb.Write("todelete.txt", Encoding.UTF8.GetBytes("bye"));
                smb.Write("~$draft.docx", Encoding.UTF8.GetBytes("office lock"));
                Assert.True(ClientFixture.WaitUntil(() => File.Exists(mClient.CloudFile("/todelete.txt")), 60));

                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.SetInfo("todelete.txt", false, new FileDispositionInformation { DeletePending = true }));
                Assert.True(ClientFixture.WaitUntil(() => !File.Exists(mClient.CloudFile("/todelete.txt")), 60));
                Assert.False(File.Exists(mClient.CloudFile("/~$draft.docx")));
            }
        }

        [Fact]
        public void FileAndVolumeInformationAnswer()
        {
            using (SmbSession smb = new SmbSession())
            {
                object h;
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Open(out h, "hello.txt", false, CreateDisposition.FILE_OPEN));
                FileInformation info;
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Store.GetFileInformation(out info, h, FileInformationClass.FileStandardInformation));
                Assert.Equal(20, ((FileStandardInformation)info).EndOfFile);
                smb.Store.CloseFile(h);

                FileSystemInformation fsInfo;
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Store.GetFileSystemInformation(out fsInfo, FileSystemInformationClass.FileFsSizeInformation));
                FileFsSizeInformation size = (FileFsSizeInformation)fsInfo;
                Assert.Equal(10L * 1024 * 1024 * 1024, size.TotalAllocationUnits * size.SectorsPerAllocationUnit * size.BytesPerSector);
            }
        }

        [Fact]
        public void MistakesGetTheirStatus()
        {
            using (SmbSession smb = new SmbSession())
            {
                object h;
                Assert.Equal(NTStatus.STATUS_OBJECT_NAME_NOT_FOUND, smb.Open(out h, "missing.txt", false, CreateDisposition.FILE_OPEN));
                Assert.Equal(NTStatus.STATUS_OBJECT_NAME_COLLISION, smb.Open(out h, "hello.txt", true, CreateDisposition.FILE_CREATE));

                // a folder the cloud does not let this user list (the stand-in: its folder without the owner's read bit)
                string top = "perm-" + Guid.NewGuid().ToString("N");
                mClient.CloudPost("api/CreateFolder", "{\"Path\":\"/" + top + "/nolist\"}", ClientFixture.OtherToken);
                File.SetUnixFileMode(mClient.CloudFile("/" + top + "/nolist"), UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                Assert.True(ClientFixture.WaitUntil(() => smb.List("").Contains(top), 60));
                Assert.Contains("nolist", smb.List(top));
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Open(out h, top + "/nolist", false, CreateDisposition.FILE_OPEN, true));
                List<QueryDirectoryFileInformation> entries;
                Assert.Equal(NTStatus.STATUS_ACCESS_DENIED, smb.Store.QueryDirectory(out entries, h, "*", FileInformationClass.FileDirectoryInformation));
                smb.Store.CloseFile(h);
            }
        }

        [Fact]
        public void NotifyTellsOfAColleaguesNewFile()
        {
            using (SmbSession smb = new SmbSession())
            {
                object h;
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Open(out h, "docs", false, CreateDisposition.FILE_OPEN, true));
                ManualResetEvent done = new ManualResetEvent(false);
                string names = "";
                object io;
                NTStatus s = smb.Store.NotifyChange(out io, h, NotifyChangeFilter.FileName, false, 4096, delegate (NTStatus st, byte[] buffer, object context)
                {
                    if (buffer != null && buffer.Length > 0)
                        foreach (FileNotifyInformation fni in FileNotifyInformation.ReadList(buffer, 0))
                            names += fni.FileName + ";";
                    done.Set();
                }, null);
                Assert.Equal(NTStatus.STATUS_PENDING, s);
                mClient.CloudPut("/docs/from-colleague.txt", "hi");
                Assert.True(done.WaitOne(30000));
                Assert.Contains("from-colleague.txt", names);
                smb.Store.CloseFile(h);
            }
        }
    }
}
