using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using App.Core;
using Archive;

namespace FileSystemAnalyzer.Tests
{
    /// <summary>Disk images made at test time by Debian's tools, and reading them back through a scanner.</summary>
    public static class Images
    {
        /// <summary>A new empty folder under the system's temporary folder.</summary>
        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "fsa-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Runs a tool and fails the test with its output when it exits with an error.</summary>
        public static string Run(string file, string arguments, string workingDirectory = null)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDirectory ?? Path.GetTempPath(),
            };
            start.Environment["MTOOLS_SKIP_CHECK"] = "1";
            using Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"{file} {arguments} exited with {process.ExitCode}: {output}");
            }
            return output;
        }

        /// <summary>
        /// The image opened as the program opens it: DiskVolume.Create as the first screen adds it, Open as
        /// it is chosen, and ScanDisk as the partition list fills disk.Extents.
        /// </summary>
        public static DiskVolume Scan(string image, int sectorSize = 512)
        {
            DiskVolume volume = DiskVolume.Create(image, sectorSize, true);
            volume.Open();
            PartitionScanner.ScanDisk(volume, true);
            return volume;
        }

        /// <summary>A file of the given size, all zeros.</summary>
        public static string Blank(string folder, string name, long size)
        {
            string path = Path.Combine(folder, name);
            using (FileStream stream = new FileStream(path, FileMode.Create))
            {
                stream.SetLength(size);
            }
            return path;
        }

        /// <summary>A file of pseudo-random bytes from a fixed seed.</summary>
        public static byte[] Bytes(int length, int seed)
        {
            byte[] data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>Every entry below the given ones, loading each folder's children through its scanner.</summary>
        public static List<EntryBase> All(PartitionScanner scanner, IEnumerable<EntryBase> entries)
        {
            List<EntryBase> all = new List<EntryBase>();
            foreach (EntryBase entry in entries)
            {
                all.Add(entry);
                if (scanner.IsContainer(entry))
                {
                    scanner.PrepareEntry(entry);
                    if (entry.children != null)
                    {
                        all.AddRange(All(scanner, entry.children));
                    }
                }
            }
            return all;
        }

        public static EntryBase Find(PartitionScanner scanner, string name)
        {
            return All(scanner, scanner.ListEntries()).First(e => e.entryName == name);
        }

        /// <summary>The entry's content as the scanner writes it.</summary>
        public static byte[] Content(PartitionScanner scanner, EntryBase entry)
        {
            using MemoryStream stream = new MemoryStream();
            scanner.WriteContent(entry, stream, 0);
            return stream.ToArray();
        }
    }
}
