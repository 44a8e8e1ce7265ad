using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Core;
using App.Views;
using Archive;
using Xunit;

namespace FileSystemAnalyzer.Tests
{
    /// <summary>
    /// Physical drives: the helper daemon started by ServerLauncher (the stand-in in stubs/daemon),
    /// DaemonClient and DiskDevice reading a disk image file, and a volume read through the daemon.
    /// </summary>
    public class DeviceTests
    {
        /// <summary>The stand-in daemon, built once with gcc from stubs/daemon/daemon.c.</summary>
        private static readonly Lazy<string> Daemon = new Lazy<string>(() =>
        {
            string folder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "stubs", "daemon", "daemon.c")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            }
            string program = Path.Combine(Images.NewFolder(), "fsa-daemon");
            Images.Run("gcc", "-O2 -o " + program + " " + Path.Combine(folder, "stubs", "daemon", "daemon.c"));
            return program;
        });

        /// <summary>
        /// A new folder as the current one, with FSA_DAEMON naming the stand-in: the daemon's socket
        /// path has no folder of its own, so the client and the daemon meet in the current folder.
        /// Removing the socket at the end stops the daemon.
        /// </summary>
        private sealed class DaemonFolder : IDisposable
        {
            public readonly string Folder = Images.NewFolder();
            private readonly string previousFolder = Directory.GetCurrentDirectory();
            private readonly string previousProgram = Environment.GetEnvironmentVariable(ServerLauncher.ProgramVariable);

            public DaemonFolder()
            {
                Directory.SetCurrentDirectory(Folder);
                Environment.SetEnvironmentVariable(ServerLauncher.ProgramVariable, Daemon.Value);
            }

            public string SocketPath => Path.Combine(Folder, new DaemonClient().GetSocketPath());

            public void Dispose()
            {
                File.Delete(SocketPath);
                Directory.SetCurrentDirectory(previousFolder);
                Environment.SetEnvironmentVariable(ServerLauncher.ProgramVariable, previousProgram);
            }
        }

        private static readonly long[] Offsets = { 0, 512 * 9, (1 << 20) + 3, (3 << 20) - 4096 };

        private static string MakeImage(string folder, out byte[] data)
        {
            data = Images.Bytes((3 << 20) + 1000, 16);
            string path = Path.Combine(folder, "disk.img");
            File.WriteAllBytes(path, data);
            return path;
        }

        private static void AssertReadsAsFile(IStreamAccess access, byte[] data)
        {
            byte[] buffer = new byte[4096];
            foreach (long offset in Offsets)
            {
                Assert.Equal(0, access.Transfer(offset, buffer, buffer.Length));
                Assert.Equal(data.Skip((int)offset).Take(buffer.Length), buffer);
            }
        }

        [Fact]
        public void LinuxDriveListStartsTheDaemonAndProbesTheHiddenDeviceNames()
        {
            using DaemonFolder daemon = new DaemonFolder();
            Assert.Equal("not running", ServerLauncher.GetStatus());

            List<DiskVolume> drives = DriveEnumerator.OpenVolumes();

            // OpenVolumes started the program named by FSA_DAEMON on the client's socket path.
            Assert.True(File.Exists(daemon.SocketPath));
            Assert.Equal("running", ServerLauncher.GetStatus());
            // The device names it probes and the command that lists more are hidden strings
            // (Strings.aq, aR, ar, aS, as, au, aT): no such device opens, so the list is empty.
            Assert.Empty(drives);
            Assert.False(DriveEnumerator.AccessDenied);
        }

        [Fact]
        public void DaemonClientReadsAnImageFileAsItIs()
        {
            using DaemonFolder daemon = new DaemonFolder();
            string image = MakeImage(daemon.Folder, out byte[] data);
            Assert.True(ServerLauncher.EnsureServerRunning(60));

            using DaemonClient client = new DaemonClient();
            FileInfoRecord info = client.Open(image, 512);
            Assert.Equal(data.Length, info.Size);
            // A file has no sector size of its own, so the caller's one is kept.
            Assert.Equal(512, info.ChunkSize);
            Assert.Equal(data.Length / 512, info.ChunkCount);

            Assert.True(client.Exists(image));
            AssertReadsAsFile(client, data);
            // A read over the end gets what there is, and the client clears the rest.
            byte[] tail = new byte[4096];
            Assert.Equal(0, client.Transfer(data.Length - 100, tail, tail.Length));
            Assert.Equal(data.Skip(data.Length - 100), tail.Take(100));
            Assert.All(tail.Skip(100), b => Assert.Equal(0, b));

            string missing = Path.Combine(daemon.Folder, "missing.img");
            DaemonException error = Assert.Throws<DaemonException>(() => client.Open(missing, 512));
            Assert.Equal(2, error.GetErrorCode());
            Assert.False(client.Exists(missing));
            Assert.Equal(2, client.Position());
            Assert.Equal(-1, client.Transfer(0, tail, tail.Length));
        }

        [Fact]
        public void DiskDeviceReadsAnImageFileAsItIs()
        {
            string folder = Images.NewFolder();
            string image = MakeImage(folder, out byte[] data);

            using DiskDevice device = new DiskDevice();
            FileInfoRecord info = device.Open(image, 512);
            Assert.Equal(data.Length, info.Size);
            Assert.Equal(512, info.ChunkSize);
            Assert.Equal(data.Length / 512, info.ChunkCount);
            Assert.Equal(AppResources.Strings.DiskTypeRemovable(), info.Access);

            Assert.True(device.Exists(image));
            AssertReadsAsFile(device, data);

            string missing = Path.Combine(folder, "missing.img");
            Assert.Throws<ApplicationException>(() => device.Open(missing, 512));
            Assert.False(device.Exists(missing));
            Assert.Equal(2, device.Position);
        }
    }
}
