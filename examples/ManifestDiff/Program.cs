// Example: ManifestDiff <folder> <version> <manifest to write> <manifest to compare with>
// Writes the folder's manifest, then prints each file of the other manifest that the folder lacks or holds with another hash.
using System;
using AoHPatcher.Common;

namespace ManifestDiff
{
    static class Program
    {
        static void Main(string[] args)
        {
            Manifest folder = Manifest.GenerateManifestFromDirectory(args[0], args[1]);
            folder.WriteManifestFileToDisk(args[2]);

            Manifest other = Manifest.LoadFromFile(args[3]);
            foreach (string path in folder.GetDiffAndMissingFiles(other))
            {
                Console.WriteLine(path);
            }
        }
    }
}
