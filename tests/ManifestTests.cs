/*
 * Tests Manifest generation, writing, parsing and diffing on files in a fresh temporary folder.
 * xunit builds a new instance per test, so each test gets its own folder and Dispose deletes it.
 */
using System;
using System.IO;
using System.Linq;
using AoHPatcher.Common;
using Xunit;

namespace AoHPatcher.Tests
{
    public class ManifestTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ManifestTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Saves manifest text under a random name and returns the path for LoadFromFile.
        /// </summary>
        string ManifestOf(string text)
        {
            string file = Path.Combine(_dir, Path.GetRandomFileName());
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void GeneratedManifestWrittenAndReadBackKeepsVersionAndHashes()
        {
            string game = Path.Combine(_dir, "game");
            Directory.CreateDirectory(game);
            File.WriteAllText(Path.Combine(game, "a.txt"), "abc");
            string written = Path.Combine(_dir, "written.txt");

            Manifest.GenerateManifestFromDirectory(game, "2.5").WriteManifestFileToDisk(written);
            Manifest read = Manifest.LoadFromFile(written);

            Assert.Equal("2.5", read.Version);
            ManifestFile file = read.Files.Values.Single();
            // Paths are stored relative to the scanned folder, with a leading separator.
            Assert.Equal(Path.DirectorySeparatorChar + "a.txt", file.FilePath);
            // This is the standard MD5 of "abc", written in lowercase hex.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", file.Md5Hash);
        }

        [Fact]
        public void LoadFromFileKeepsOnlyWellFormedHeaderAndRows()
        {
            // A header with only two fields is rejected whole. The version falls back to 1.0 and
            // no rows are read.
            Manifest badHeader = Manifest.LoadFromFile(ManifestOf("version,2.0\nfile,a.txt,1111\n"));
            Assert.Equal("1.0", badHeader.Version);
            Assert.Empty(badHeader.Files);

            // Rows with too few fields, or not starting with file, are dropped. a.txt and d.txt
            // stay.
            Manifest badRows = Manifest.LoadFromFile(ManifestOf("version,2.0,4 files\nfile,a.txt,1111\nfile,b.txt\nfolder,c,2222\nfile,d.txt,3333\n"));
            Assert.Equal("2.0", badRows.Version);
            Assert.Equal(new[] { "a.txt", "d.txt" }, badRows.Files.Keys.OrderBy(k => k));
        }

        [Fact]
        public void DiffListsChangedAndMissingFilesButNotEqualOnes()
        {
            Manifest local = Manifest.LoadFromFile(ManifestOf("version,1.0,2 files\nfile,same.txt,1111\nfile,changed.txt,2222\n"));
            Manifest remote = Manifest.LoadFromFile(ManifestOf("version,1.1,3 files\nfile,same.txt,1111\nfile,changed.txt,3333\nfile,missing.txt,4444\n"));

            // same.txt hashes alike on both sides, so it is left out. The results are sorted
            // before comparing, so their order is not tested.
            Assert.Equal(new[] { "changed.txt", "missing.txt" }, local.GetDiffAndMissingFiles(remote).OrderBy(p => p));
        }

        [Fact]
        public void GeneratingFromAMissingFolderThrows()
        {
            Assert.Throws<DirectoryNotFoundException>(() => Manifest.GenerateManifestFromDirectory(Path.Combine(_dir, "none"), "1.0"));
        }
    }
}
