/*
 * Models a patch manifest: a version plus a path-keyed set of files with their MD5 hashes. A
 * manifest is read from a local text file or a URL through one shared line parser, or built by
 * hashing every file under a directory. It can be written back in the same comma-separated format.
 * Comparing the local manifest with a remote one lists the remote files whose hash differs or that
 * are absent locally.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Security.Cryptography;

namespace AoHPatcher.Common
{
    public class ManifestFile
    {
        public string FilePath { get; set; }
        public string Md5Hash { get; set; }

        public ManifestFile()
        {
        }
    }

    public class Manifest
    {
        public const string AoHPatcherManifestName = "ManifestFileList.txt";
        public const string AoHLauncherManifestName = "PatcherManifest.txt";

        public string Version { get; set; }
        /// <summary>
        /// Keyed by FilePath; AddFile keeps the first entry for a path, so later duplicates are
        /// silently dropped.
        /// </summary>
        public Dictionary<string, ManifestFile> Files { get; set; }

        public Manifest()
        {
            Version = "1.0";
            Files = new Dictionary<string, ManifestFile>();
        }

        /// <summary>
        /// A missing file gives an empty manifest with the default version "1.0" rather than an
        /// error; any read or parse exception is printed and also gives a fresh empty manifest.
        /// </summary>
        public static Manifest LoadFromFile(string fullFileName)
        {
            Manifest manifest = new Manifest();

            try
            {
                if (File.Exists(fullFileName))
                {
                    string[] lines = File.ReadAllLines(fullFileName);
                    ParseFileFromLines(lines, manifest);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return new Manifest();
            }

            return manifest;
        }

        /// <summary>
        /// Any network or read failure is swallowed and returns the manifest as built so far,
        /// normally the empty default, so callers cannot tell a failure from an empty remote list.
        /// </summary>
        public static Manifest LoadFromUrl(string url)
        {
            Manifest manifest = new Manifest();

            try
            {
                WebRequest req = WebRequest.Create(url);
                WebResponse resp = req.GetResponse();

                string results;

                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                {
                    results = sr.ReadToEnd();
                    sr.Close();
                }

                // Removing carriage returns before splitting on newlines handles both CRLF and LF
                // bodies; a trailing newline leaves a final empty line, which the parser logs as
                // an invalid row and skips.
                results = results.Replace("\r", "");

                string[] lines = results.Split('\n');
                ParseFileFromLines(lines, manifest);

                return manifest;
            }
            catch
            {
                return manifest;
            }
        }

        /// <summary>
        /// The first line must have exactly three comma fields starting with "version"; only the
        /// second becomes Version, and the count field is not checked. Each later line needs
        /// exactly three fields starting with "file", or it is logged and skipped, so a path
        /// containing a comma is rejected.
        /// </summary>
        private static void ParseFileFromLines(string[] lines, Manifest manifest)
        {
            if (lines == null || lines.Length == 0)
            {
                Console.WriteLine("Invalid manifest file - No data was found");
                return ;
            }

            //Header = version, [x.x..], [# of files]
            string[] header = lines[0].Split(new char[] { ',' });

            if (header.Length != 3 || header[0] != "version")
            {
                Console.WriteLine("Invalid manifest file - Header information is missing or invalid");
                return;
            }

            // Set only after the header is validated; a bad header leaves Version at "1.0" with no
            // files.
            manifest.Version = header[1];

            //Line Items: file, [filepath], [md5 hash]
            if (lines.Length > 1)
            {
                for (int x = 1; x < lines.Length; x++)
                {
                    string currentLine = lines[x];
                    string[] lineData = currentLine.Split(new char[] { ',' });

                    if (lineData.Length != 3 || lineData[0] != "file")
                    {
                        Console.WriteLine("Invalid file row - Information is missing or invalid");
                        continue;
                    }

                    ManifestFile manifestFile = new ManifestFile();
                    manifestFile.FilePath = lineData[1];
                    manifestFile.Md5Hash = lineData[2];
                    manifest.AddFile(manifestFile);
                }
            }
        }

        private void AddFile(ManifestFile manifestFile)
        {
            if (Files.ContainsKey(manifestFile.FilePath))
                return;

            Files.Add(manifestFile.FilePath, manifestFile);
        }

        public static Manifest GenerateManifestFromDirectory(string rootPath, string buildVersionNumber)
        {
            DirectoryInfo root = new DirectoryInfo(rootPath);

            if (!root.Exists)
                throw new DirectoryNotFoundException("Error creating manifest - the root path directory does not exist.");

            string[] files = Directory.GetFiles(rootPath, "*", SearchOption.AllDirectories);
            Manifest manifest = new Manifest() { Version = buildVersionNumber };

            for (int x = 0; x < files.Length; x++)
            {
                // Replace removes every occurrence of rootPath, not only the prefix, and keeps the
                // leading separator: root "C:\build" and file "C:\build\Images\a.png" give
                // "\Images\a.png".
                ManifestFile manifestFile = new ManifestFile()
                {
                    FilePath = files[x].Replace(rootPath, string.Empty),
                    Md5Hash = GetMd5HashFromFile(files[x])
                };

                manifest.AddFile(manifestFile);
            }

            return manifest;
        }

        public void WriteManifestFileToDisk(string filename)
        {
            //version,0.1,3 files
            //file,Images/bibleofraziel.png,5ae6cc8f11fafb9d978046bb18fe85c8
            //file,Images/blessingoftyr.png,4d50a89f08f18fe5a2ac73c30e4dbdc1
            //file,Images/fireofrage.png,5be9c55630b67fb6f92bd1deaf8554c4

            StringBuilder sb = new StringBuilder();
            // Writes the count as "N files", e.g. "version,0.1,3 files"; the parser only requires
            // three fields, so this reads back.
            sb.AppendFormat("version,{0},{1} files{2}", Version, Files.Count, Environment.NewLine);

            foreach (ManifestFile manifestFile in Files.Values)
            {
                sb.AppendFormat("file,{0},{1}{2}", manifestFile.FilePath, manifestFile.Md5Hash, Environment.NewLine);
            }

            File.WriteAllText(filename, sb.ToString());
        }

        /// <summary>
        /// Hex-encodes the 16-byte MD5 digest as 32 lowercase characters, two per byte via "x2".
        /// IsChecksumMatch compares hashes case-sensitively, so remote hashes must also be
        /// lowercase.
        /// </summary>
        protected static string GetMd5HashFromFile(string fileName)
        {
            byte[] retVal;

            using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                MD5 md5 = new MD5CryptoServiceProvider();
                retVal = md5.ComputeHash(file);
                file.Close();
            }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < retVal.Length; i++)
            {
                sb.Append(retVal[i].ToString("x2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Call this on the local manifest and pass the remote one; files that exist only locally
        /// are never reported.
        /// </summary>
        public string[] GetDiffAndMissingFiles(Manifest remoteManifest)
        {
            List<string> diffFiles = new List<string>();

            foreach (ManifestFile remoteFile in remoteManifest.Files.Values)
            {
                if (!IsChecksumMatch(remoteFile))
                {
                    //This will include files missing too
                    diffFiles.Add(remoteFile.FilePath);
                }
            }

            return diffFiles.ToArray();
        }

        /// <summary>
        /// The path key must match exactly, so the separator style and leading separator have to
        /// agree between the two manifests.
        /// </summary>
        private bool IsChecksumMatch(ManifestFile remoteFile)
        {
            if (Files.ContainsKey(remoteFile.FilePath))
            {
                ManifestFile localFile = Files[remoteFile.FilePath];

                if (localFile != null)
                {
                    if (localFile.Md5Hash == remoteFile.Md5Hash)
                        return true;
                }
            }

            return false;
        }
    }
}
