using System.IO;
using ImageGear.Core;
using ImageGear.TWAIN;
using Xunit;

namespace Twain.Tests
{
    /// <summary>The source's file system, checked against its storage/ folder on disk.</summary>
    [Collection("scanner")]
    public class FileSystemTests
    {
        [Fact]
        public void DirectoriesAreCreatedCopiedRenamedAndDeleted()
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                string storage = Path.Combine(scanners.Add("Camera"), "storage");
                twain.OpenSource("Camera");
                twain.CreateDirectory("/album");
                twain.ChangeDirectory("album");
                twain.CreateDirectory("day1");
                File.WriteAllText(Path.Combine(storage, "album", "day1", "shot.bmp"), "pixels");
                twain.CopyFile("/album", "/copy", true);
                Assert.Equal("pixels", File.ReadAllText(Path.Combine(storage, "copy", "day1", "shot.bmp")));
                twain.RenameFile("day1", "day2");
                Assert.True(File.Exists(Path.Combine(storage, "album", "day2", "shot.bmp")));
                Assert.False(Directory.Exists(Path.Combine(storage, "album", "day1")));
                Assert.Equal(29, (int)Assert.Throws<ImGearException>(() => twain.DeleteFile("/copy", false)).ErrorCode);
                twain.DeleteFile("/copy", true);
                Assert.False(Directory.Exists(Path.Combine(storage, "copy")));
                twain.CloseSource();
            }
        }

        [Fact]
        public void FileInfoAndTheListingDescribeTheEntries()
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                string storage = Path.Combine(scanners.Add("Camera"), "storage");
                Directory.CreateDirectory(Path.Combine(storage, "b-folder"));
                File.WriteAllBytes(Path.Combine(storage, "a-photo.jpg"), new byte[1234]);
                File.WriteAllText(Path.Combine(storage, "c-notes.txt"), "x");
                twain.OpenSource("Camera");
                ImGearFileInfo photo = twain.GetFileInfo("/a-photo.jpg");
                Assert.Equal(ImGearFileType.IMAGE, photo.Type);
                Assert.Equal(1234, photo.Size);
                Assert.Equal(1, photo.NumberOfFiles);
                Assert.Equal(File.GetLastWriteTime(Path.Combine(storage, "a-photo.jpg")).ToString("yyyy/MM/dd HH:mm:ss.fff"), photo.ModifiedTimeDate);
                Assert.Equal(photo.ModifiedTimeDate, photo.CreateTimeDate);
                Assert.Equal(3, twain.GetFileInfo("/").NumberOfFiles);

                ImGearFileInfo entry = twain.GetFirstFile();
                Assert.Equal(("/a-photo.jpg", ImGearFileType.IMAGE), (entry.Name, entry.Type));
                twain.GetNextFile(entry);
                Assert.Equal(("/b-folder", ImGearFileType.DIRECTORY), (entry.Name, entry.Type));
                twain.GetNextFile(entry);
                Assert.Equal(("/c-notes.txt", ImGearFileType.UNKNOWN), (entry.Name, entry.Type));
                // Past the last entry the listing ends in an error.
                Assert.Throws<ImGearException>(() => twain.GetNextFile(entry));
                twain.CloseFile(entry);
                twain.CloseSource();
            }
        }

        [Fact]
        public void FormatMediaEmptiesTheStorageAndMissingPathsFail()
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                string storage = Path.Combine(scanners.Add("Camera"), "storage");
                Directory.CreateDirectory(Path.Combine(storage, "old", "older"));
                twain.OpenSource("Camera");
                string fileNotFound = Behind.Hidden("ValueFieldNames", 1958999560);
                Assert.EndsWith(fileNotFound, Assert.Throws<ImGearException>(() => twain.ChangeDirectory("/missing")).Message);
                Assert.EndsWith(fileNotFound, Assert.Throws<ImGearException>(() => twain.GetFileInfo("missing.bmp")).Message);
                twain.FormatMedia("Camera");
                Assert.Empty(Directory.GetFileSystemEntries(storage));
                Assert.EndsWith(fileNotFound, Assert.Throws<ImGearException>(() => twain.GetFirstFile()).Message);
                twain.CloseSource();
            }
        }
    }
}
