using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using App.Core;
using App.Dialogs;
using Archive;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Imaging;
using Xunit;

namespace FileSystemAnalyzer.Tests
{
    public class FormatViewerTests
    {
        /// <summary>A 4 x 3 Sun raster of 32-bit pixels.</summary>
        private static byte[] SunRaster()
        {
            using MemoryStream data = new MemoryStream();
            foreach (uint value in new uint[] { 0x59a66a95, 4, 3, 32, 48, 1, 0, 0 })
            {
                data.Write(BitConverter.GetBytes(value).Reverse().ToArray());
            }
            data.Write(Images.Bytes(48, 1));
            return data.ToArray();
        }

        /// <summary>A FAT volume holding the files, and its scanner as the program finds it.</summary>
        private static (DiskVolume, PartitionScanner) Volume(params (string Name, byte[] Data)[] files)
        {
            string folder = Images.NewFolder();
            string image = Images.Blank(folder, "fat.img", 8L << 20);
            Images.Run("mkfs.vfat", "-F 16 -s 1 " + image);
            foreach (var file in files)
            {
                File.WriteAllBytes(Path.Combine(folder, file.Name), file.Data);
                Images.Run("mcopy", "-i " + image + " " + Path.Combine(folder, file.Name) + " ::/" + file.Name);
            }
            DiskVolume volume = Images.Scan(image);
            return (volume, volume.Extents.Single());
        }

        private static EntryBase Entry(PartitionScanner scanner, string name, string extension)
        {
            return scanner.ListEntries().Single(e => e.entryName == name + AppResources.Strings.CD() + extension);
        }

        /// <summary>Loads the entry in the viewer as the browse screen does, and waits for it.</summary>
        private static FileViewer View(DiskVolume volume, EntryBase entry)
        {
            TestApp.LoadLocale();
            FileViewer viewer = new FileViewer(volume);
            new Window { Content = viewer }.Show();
            viewer.LoadEntry(entry);
            ScreenTests.Wait(() => viewer.ViewModel.GetResults().Count > 0 ? viewer : null);
            return viewer;
        }

        [AvaloniaFact]
        public void ViewerIdentifiesAPictureAndATextFileAndShowsThem()
        {
            byte[] page = System.Text.Encoding.ASCII.GetBytes("<html><body>Hello from the viewer test</body></html>\n");
            (DiskVolume volume, PartitionScanner scanner) = Volume(("PIC.RAS", SunRaster()), ("PAGE.HTM", page));

            FileViewer picture = View(volume, Entry(scanner, "PIC", "RAS"));
            Bitmap shown = (Bitmap)picture.PreviewImage.Source ?? (Bitmap)picture.DraggableImage.Source;
            Assert.Equal(new Avalonia.PixelSize(4, 3), shown.PixelSize);
            Assert.Contains(picture.ViewModel.GetResults(), i => i.GetKey() == AppResources.Strings.KV() && i.GetValue() == "4");

            FileViewer text = View(volume, Entry(scanner, "PAGE", "HTM"));
            Assert.Contains("Hello from the viewer test", text.ContentBox.Text);
        }

        [AvaloniaFact]
        public void FitsImageIsDetectedAndReadBottomRowFirst()
        {
            // Header cards, then 2 x 2 big-endian 16-bit samples: bottom row 0 and 100, top row 200 and 300.
            string cards = string.Concat(new[] { "SIMPLE  =                    T", "BITPIX  =                   16", "NAXIS   =                    2",
                "NAXIS1  =                    2", "NAXIS2  =                    2", "END" }.Select(c => c.PadRight(80)));
            byte[] file = new byte[2880 + 8];
            System.Text.Encoding.ASCII.GetBytes(cards).CopyTo(file, 0);
            new byte[] { 0, 0, 0, 100, 0, 200, 1, 44 }.CopyTo(file, 2880);

            FormatHandler handler = FormatRegistry.Handlers().Single(h => h.Detect(file, null, 0) != null);
            System.Drawing.Image image = null;
            string text = null;
            Variant kind = Variant.Unknown;
            handler.Read2(new MemoryStream(file), ref image, ref text, ref kind, new InfoReport(), false);

            Assert.Equal((2, 2), (image.Width, image.Height));
            using MemoryStream png = new MemoryStream();
            image.TheImage.Save(png);
            png.Position = 0;
            using var pixels = Avalonia.Media.Imaging.WriteableBitmap.Decode(png);
            using var buffer = pixels.Lock();
            byte[] grey = new byte[16];
            System.Runtime.InteropServices.Marshal.Copy(buffer.Address, grey, 0, 16);
            // Top-left is the largest-but-one sample, bottom-left the smallest.
            Assert.Equal(new byte[] { 170, 255, 0, 85 }, new[] { grey[0], grey[4], grey[8], grey[12] });
        }

        [Fact]
        public void ZipListingNamesTheEntriesAndEndsWithTheArchive()
        {
            using MemoryStream zip = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry("a.txt").Open()))
            {
                writer.Write("hello");
            }
            zip.Position = 0;
            System.Drawing.Image image = null;
            string text = null;
            Variant kind = Variant.Unknown;
            new FileSystems.ZipFormatDetector().Read2(zip, ref image, ref text, ref kind, new InfoReport(), false);
            Assert.Contains("a.txt", text);
        }

        [Fact]
        public void EveryRegisteredHandlerLeavesRandomBytesUnidentified()
        {
            byte[] noise = Images.Bytes(4096, 7);
            noise[0] = 0x01;
            Assert.DoesNotContain(FormatRegistry.Handlers(), h => h.Detect(noise, null, 0) != null);
        }

        [AvaloniaFact]
        public void HexTabShowsTheSectorsOfTheSelection()
        {
            byte[] data = Images.Bytes(1024, 3);
            (DiskVolume volume, PartitionScanner scanner) = Volume(("DATA.BIN", data));
            FileViewer viewer = View(volume, Entry(scanner, "DATA", "BIN"));
            viewer.NumericTab.IsSelected = true;
            viewer.OnPageNumberChanged(null, null);
            ScreenTests.Wait(() => string.IsNullOrEmpty(viewer.TextOutput.Text) ? null : viewer);
            string firstLine = viewer.TextOutput.Text.Split("\r\n")[0];
            Assert.StartsWith("00000000  " + string.Join(" ", data.Take(16).Select(b => b.ToString("X2"))), firstLine);
        }
    }
}
