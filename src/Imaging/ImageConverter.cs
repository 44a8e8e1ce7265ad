using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using App.Core;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace Imaging;

/// <summary>
/// Helpers for building and combining images
/// </summary>
public class ImageConverter
{
    /// <summary>
    /// Generates an image from data
    /// </summary>
    /// <param name="data">The data</param>
    /// <param name="w">The image width</param>
    /// <param name="h">The image height</param>
    /// <param name="colorOrder">The color order of the raw image</param>
    /// <returns>An System.Drawing.Image for use anywhere</returns>
    public static System.Drawing.Bitmap FromRawBits(byte[] data, int w, int h, App.Core.PixelFormat colorOrder) =>
        System.Drawing.Bitmap.FromBits(data, w, h, colorOrder, true);

    public static void UpdateFromBits(ref System.Drawing.Bitmap bmp, byte[] data, App.Core.PixelFormat colorOrder)
    {
        // A null bitmap is left as is. Otherwise it is replaced by a new bitmap with the same
        // dimensions.
        if (bmp == null) return;

        bmp = System.Drawing.Bitmap.FromBits(
            data,
            bmp.Width,
            bmp.Height,
            colorOrder,
            true);
    }

    /// <summary>
    /// Smush two images side by side
    /// </summary>
    /// <param name="left">The left side image</param>
    /// <param name="right">The Right side image</param>
    /// <returns>An image consisting of both side by side</returns>
    public static System.Drawing.Image JoinSideBySide(System.Drawing.Image left, System.Drawing.Image right)
    {
        // The output takes the left image's width and half its height. Both images are scaled into
        // halves; a 200x100 left image gives 200x50 with 100x50 halves.
        var totalWidth = left.Width;
        var height = left.Height / 2;

        // Create a render target with the desired size
        var outputPixelSize = new PixelSize(totalWidth, height);
        var renderTarget = new RenderTargetBitmap(
            outputPixelSize,
            new Vector(96, 96)); // Use standard DPI

        using (var drawingContext = renderTarget.CreateDrawingContext())
        {
            // Draw the right image on the left half
            var leftDest = new Rect(0, 0, totalWidth / 2, height);
            var srcRect0 = new Rect(0, 0, right.Width, right.Height);
            drawingContext.DrawImage(right.TheImage, srcRect0, leftDest);

            // Draw the left image on the right half
            var rightDest = new Rect(totalWidth / 2, 0, totalWidth / 2, height);
            var srcRect1 = new Rect(0, 0, left.Width, left.Height);
            drawingContext.DrawImage(left.TheImage, srcRect1, rightDest);
        }

        // Convert RenderTargetBitmap to DrawingImage
        return new System.Drawing.Image(renderTarget);
    }

    /// <summary>
    /// Draws ttf bytes (in a byte array)
    /// onto a System.Drawing Image to be later turned into a final image
    /// </summary>
    /// <param name="data">The ttf bytes</param>
    /// <param name="size">Text size</param>
    /// <param name="img">img to draw upon</param>
    public static void RenderText(byte[] data, float size, ref System.Drawing.Image img)
    {
        try
        {
            var text = AppResources.Strings.dK();
            // Use SkiaSharp to load custom typeface from bytes and render text
            using var skTypeface = SKTypeface.FromData(SKData.CreateCopy(data), 0);
            if (skTypeface == null)
            {
                CoreHelpers.Log(AppResources.Strings.dk());
                return;
            }

            using var paint = new SKPaint
            {
                Typeface = skTypeface,
                TextSize = size,
                Color = SKColors.Black,
                IsAntialias = true
            };

            // Calculate text dimensions
            var lines = text.Split('\n');
            var maxWidth = 0f;
            var totalHeight = 0f;
            // Line spacing is 1.3 times the text size. For example, size 20 gives 26 per line.
            var lineHeight = paint.TextSize * 1.3f;

            foreach (var line in lines)
            {
                var textWidth = paint.MeasureText(line);
                if (textWidth > maxWidth)
                    maxWidth = textWidth;
                totalHeight += lineHeight;
            }

            // 5 pixels on each side, matching the x of 5 used when drawing.
            var width = (int)Math.Ceiling(maxWidth) + 10; // Add padding
            var height = (int)Math.Ceiling(totalHeight) + 10; // Add padding

            // Ensure minimum dimensions
            if (width <= 0) width = 400;
            if (height <= 0) height = 100;

            // Create a surface to draw on
            using var surface = SKSurface.Create(new SKImageInfo(
                width,
                height,
                SKColorType.Bgra8888,
                SKAlphaType.Premul));
            
            var canvas = surface.Canvas;
            canvas.Clear(SKColors.Transparent);
            
            // Draw each line
            var y = paint.TextSize;
            foreach (var line in lines)
            {
                canvas.DrawText(line, 5, y, paint);
                y += lineHeight;
            }

            // Convert SKSurface to Avalonia Bitmap
            using var skImage = surface.Snapshot();
            using var data2 = skImage.Encode(SKEncodedImageFormat.Png, 100);
            using var stream = new System.IO.MemoryStream(data2.ToArray());
            // img is replaced only when rendering succeeds. On any failure the caller's image is
            // kept.
            img = new System.Drawing.Image(new Bitmap(stream));
        }
        catch (Exception ex)
        {
            CoreHelpers.Log(AppResources.Strings.dL() + ex.Message);
        }
    }

    /// <summary>
    /// Grab an ICO bytestream and make a png
    /// </summary>
    /// <param name="stream1">The ICO file's bytes</param>
    /// <param name="count">The ICO header count entry</param>
    /// <param name="ms">The DICONDIRENTRY bytes store</param>
    public static System.Drawing.Image ReadIcon(System.IO.Stream stream1, int count, byte[] ms)
    {
        // The stream must sit at the first directory entry. ms needs at least 16 bytes, one entry
        // per read.
        try
        {
            // Read all entries first to find max dimensions and store image data
            var entries = new List<IconEntry>();
            int maxWidth = 0, maxHeight = 0;

            for (var i = 0; i < count; i++)
            {
                var matcher = new SizeMatcher();
                stream1.ReadExactly(ms, 0, 16);

                // A zero width or height byte means 256.
                matcher.Width = ms[0] != 0 ? ms[0] : 256;
                matcher.Height = ms[1] != 0 ? ms[1] : 256;

                // Store the entry for later processing
                var bytesInRes = BitConverter.ToUInt32(ms, 8);
                var imageOffset = BitConverter.ToUInt32(ms, 12);

                // Later entries repeating a size are skipped, as are entries with no data size or
                // offset. The first of each size is kept.
                if (entries.Exists(matcher.Matches) || bytesInRes == 0 || imageOffset == 0) continue;
                entries.Add(new IconEntry
                {
                    Width = matcher.Width,
                    Height = matcher.Height,
                    DataSize = bytesInRes,
                    DataOffset = imageOffset
                });

                if (matcher.Width > maxWidth)
                    maxWidth = matcher.Width;
                if (matcher.Height > maxHeight)
                    maxHeight = matcher.Height;
            }

            if (entries.Count == 0 || maxWidth == 0 || maxHeight == 0)
                return null;

            // Calculate total width for side-by-side layout
            var totalWidth = 0;
            foreach (var ent in entries)
                totalWidth += ent.Width;
            // Adds a 1-pixel gap between images. For example, widths 16, 32 and 48 give 98.
            totalWidth += (entries.Count - 1); // Add spacing between images

            // Create the output bitmap using RenderTargetBitmap
            var outputPixelSize = new PixelSize(totalWidth, maxHeight);
            var renderTarget = new RenderTargetBitmap(
                outputPixelSize,
                new Vector(96, 96)); // Use standard DPI

            using (var drawingContext = renderTarget.CreateDrawingContext())
            {
                var currentX = 0;
                foreach (var entry in entries)
                {
                    try
                    {
                        // Offsets are absolute from the start of the stream.
                        stream1.Seek(entry.DataOffset, SeekOrigin.Begin);
                        var imageData = new byte[entry.DataSize];
                        stream1.ReadExactly(imageData, 0, (int)entry.DataSize);

                        // Determine if it's PNG or BMP
                        Bitmap bitmap = null;

                        // Check if it's a PNG (starts with PNG signature)
                        if (imageData.Length > 8 &&
                            imageData[0] == 0x89 && imageData[1] == 0x50 &&
                            imageData[2] == 0x4E && imageData[3] == 0x47)
                        {
                            using (var pngStream = new System.IO.MemoryStream(imageData))
                            {
                                bitmap = new Bitmap(pngStream);
                            }
                        }
                        else if (imageData.Length > 40)
                        {
                            bitmap = toBMP(imageData);
                        }

                        if (bitmap != null)
                        {
                            // Calculate target rectangle - aligned to the bottom
                            var srcRect = new Rect(0, 0, bitmap.Size.Width, bitmap.Size.Height);
                            // Bottom-aligned. For example, a 16-high image in a 48-high strip is
                            // drawn at y 32.
                            var destRect = new Rect(currentX, maxHeight - bitmap.Size.Height, bitmap.Size.Width, bitmap.Size.Height);

                            // Draw the bitmap
                            drawingContext.DrawImage(bitmap, srcRect, destRect);

                            // Dispose the bitmap after drawing
                            bitmap.Dispose();
                        }
                    }
                    catch
                    {
                        // Skip failed entries
                    }

                    // Advances even when an entry failed, so each image keeps its slot.
                    currentX += entry.Width + 1; // 1 pixel spacing between icons
                }
            }

            // Convert RenderTargetBitmap to DrawingImage
            return new System.Drawing.Image(renderTarget);
        }
        catch (Exception ex)
        {
            CoreHelpers.Log(AppResources.Strings.dl() + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Convert an ICO bitmap into a regular bitmap
    /// </summary>
    /// <param name="icoData">The ICO bitmap</param>
    /// <returns>A standard bitmap</returns>
    private static Bitmap toBMP(byte[] icoData)
    {
        try
        {
            // ICO bitmap data doesn't have the BMP file header
            // We need to reconstruct it
            var height = BitConverter.ToInt32(icoData, 8) / 2;

            // Create a standard BMP file structure
            var bmpData = new byte[14 + icoData.Length];

            // BMP File Header (14 bytes)
            bmpData[0] = 0x42; // "B"
            bmpData[1] = 0x4D; // "M"
            // File size (4 bytes)
            BitConverter.GetBytes((uint)bmpData.Length).CopyTo(bmpData, 2);
            // Reserved (4 bytes) - already 0
            // Pixel data offset (4 bytes) - file header + DIB header + palette
            // Read the actual DIB header size from the data
            var dibHeaderSize = BitConverter.ToInt32(icoData, 0);
            var bitsPerPixel = BitConverter.ToUInt16(icoData, 14);
            var paletteSize = 0;
            if (bitsPerPixel <= 8)
            {
                // 8 bits per pixel gives 256 entries, or 1024 bytes, so a 40-byte header puts the
                // pixel data at 1078.
                paletteSize = (1 << bitsPerPixel) * 4; // 4 bytes per palette entry (BGRA)
            }
            BitConverter.GetBytes((uint)(14 + dibHeaderSize + paletteSize)).CopyTo(bmpData, 10);

            // Copy the DIB data after the file header
            Array.Copy(icoData, 0, bmpData, 14, icoData.Length);

            // Fix the height in the BMP header (it's stored as 2x in ICO format)
            BitConverter.GetBytes(height).CopyTo(bmpData, 22);

            // Now load it as a BMP
            using (var ms = new System.IO.MemoryStream(bmpData))
            {
                return new Bitmap(ms);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Get the image of an icon handle
    /// </summary>
    /// <param name="iconPtr">The icon handle</param>
    /// <returns>The icon as a System.Drawing.Image, or null if not available</returns>
    public static System.Drawing.Image CaptureWindow(nint iconPtr)
    {
        // Returns null off Windows or for a null handle.
        if (!CoreHelpers.IsWindows || iconPtr == nint.Zero)
            return null;

        try
        {
            // Get icon info from HICON

            if (!NativeMethods.GetIconInfo(iconPtr, out var iconInfo))
                return null;

            try
            {
                // Get bitmap info
                var bmp = new NativeMethods.BitmapObject();
                // GetObject returns 0 on failure.
                if (NativeMethods.GetObject(iconInfo.ColorBitmap, Marshal.SizeOf(typeof(NativeMethods.BitmapObject)), ref bmp) == 0)
                    return null;

                int width = bmp.Width;
                int height = bmp.Height;

                // Create device context and select bitmap
                var screenDC = NativeMethods.GetDC(nint.Zero);
                var memDC = NativeMethods.CreateCompatibleDC(screenDC);
                var oldBitmap = NativeMethods.SelectObject(memDC, iconInfo.ColorBitmap);

                // Get bitmap bits
                var bi = new NativeMethods.BitmapInfo();
                bi.Header.Size = (uint)Marshal.SizeOf(typeof(NativeMethods.BitmapInfoHeader));
                bi.Header.Width = width;
                // A negative height asks for rows top-down, which is the row order passed to
                // FromRawBits.
                bi.Header.Height = -height; // Top-down DIB
                bi.Header.Planes = 1;
                bi.Header.BitCount = 32;
                bi.Header.Compression = 0u;

                // 4 bytes per pixel. For example, 32x32 needs 4096 bytes.
                var pixelData = new byte[width * height * 4];
                NativeMethods.GetDIBits(memDC, iconInfo.ColorBitmap, 0u, (uint)height, pixelData, ref bi, 0u);

                // Cleanup GDI objects
                NativeMethods.SelectObject(memDC, oldBitmap);
                NativeMethods.DeleteDC(memDC);
                NativeMethods.ReleaseDC(nint.Zero, screenDC);

                // Check if we have alpha channel
                var hasAlpha = false;
                // Alpha counts only if some alpha byte is non-zero. All-zero alpha is treated as
                // an opaque RGB image.
                for (var i = 3; i < pixelData.Length; i += 4)
                {
                    if (pixelData[i] == 0) continue;
                    hasAlpha = true;
                    break;
                }

                // Create bitmap with appropriate pixel format
                return FromRawBits(pixelData, width, height,
                    hasAlpha ? App.Core.PixelFormat.Format32bppArgb : App.Core.PixelFormat.Format32bppRgb);
            }
            finally
            {
                // Cleanup icon info bitmaps
                if (iconInfo.ColorBitmap != nint.Zero)
                    NativeMethods.DeleteObject(iconInfo.ColorBitmap);
                if (iconInfo.MaskBitmap != nint.Zero)
                    NativeMethods.DeleteObject(iconInfo.MaskBitmap);
            }
        }
        catch (Exception ex)
        {
            CoreHelpers.Log(AppResources.Strings.dM() + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Concatenates a bunch of images
    /// </summary>
    /// <param name="images">The icons</param>
    /// <returns>Everyting bunched together</returns>
    public static System.Drawing.Image TileImages(List<System.Drawing.Image> images)
    {
        RenderTargetBitmap renderTarget = null;
        DrawingContext drawingContext = null;
        var iconWidth = 0;
        var iconHeight = 0;
        // A fixed 4x4 grid, so at most 16 images are drawn and later ones are ignored.
        const int imagesPerRow = 4;
        const int rowsNeeded = 4;
        var currentImageIndex = 0;
        var currentRow = 0;

        try
        {
            for (var imgIndex = 0; imgIndex < images.Count; imgIndex++)
            {
                try
                {
                    var currentImage = images[imgIndex];
                    if (currentImage == null)
                        continue;

                    // Initialize the bitmap with the first valid icon size
                    if (renderTarget == null && currentImage.Width >= 16 && currentImage.Width < 1024)
                    {
                        iconWidth = currentImage.Width;
                        iconHeight = currentImage.Height;

                        if (iconHeight > iconWidth)
                        {
                            iconWidth = currentImage.Height;
                            iconHeight = currentImage.Width;
                        }

                        // Create the output bitmap using RenderTargetBitmap
                        var outputPixelSize = new PixelSize(iconWidth * imagesPerRow, iconHeight * rowsNeeded);
                        renderTarget = new RenderTargetBitmap(
                            outputPixelSize,
                            new Vector(96, 96)); // Use standard DPI
                        drawingContext = renderTarget.CreateDrawingContext();
                    }

                    if (iconWidth < 16 || iconHeight < 16 || drawingContext == null)
                        continue;

                    // Calculate source and destination rectangles
                    var srcRect = new Rect(0, 0, currentImage.Width, currentImage.Height);
                    // Each image is stretched to fill its cell.
                    var destRect = new Rect(
                        currentImageIndex * iconWidth,
                        currentRow * iconHeight,
                        iconWidth,
                        iconHeight);

                    // Draw the current bitmap into the specified rectangle
                    drawingContext.DrawImage(currentImage.TheImage, srcRect, destRect);

                    // Update indices for next icon
                    currentImageIndex++;
                    if (currentImageIndex >= imagesPerRow)
                    {
                        currentImageIndex = 0;
                        currentRow++;
                    }

                    if (currentRow >= rowsNeeded)
                        break;
                }
                catch
                {
                    // Skip failed icons
                }
            }
        }
        finally
        {
            // The drawing context is disposed before renderTarget is wrapped and returned.
            drawingContext?.Dispose();
        }

        if (renderTarget == null)
            return null;

        // Convert RenderTargetBitmap to DrawingImage
        return new System.Drawing.Image(renderTarget);
    }

    /// <summary>
    /// Matches icon entries of the same size
    /// </summary>
    private sealed class SizeMatcher
    {
        public int Width;
        public int Height;

        internal bool Matches(IconEntry entry) => entry.Width == Width && entry.Height == Height;
    }

    /// <summary>
    /// Carrier for an individual icon entry
    /// </summary>
    private struct IconEntry
    {
        public int Width;
        public int Height;
        public uint DataSize;
        public uint DataOffset;
    }
}
