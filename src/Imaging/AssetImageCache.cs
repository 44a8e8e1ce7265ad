using System;
using System.Collections.Generic;
using App.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Imaging;

/// <summary>
/// Provides static helper methods for loading and caching bitmaps from embedded assets.
/// </summary>
public static class AssetImageCache
{
    /// <summary>
    /// Gets the <see cref="Bitmap"/> for the specified path.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns></returns>
    public static Bitmap Load(string path)
    {
        // A hit returns the same Bitmap instance every time. Failures are not cached, so they are
        // retried on each call.
        if (Cache.TryGetValue(path, out var value))
            return value;

        try
        {
            using var uriStream = AssetLoader.Open(new Uri(AppResources.Strings.dN()+AssetRoot+AppResources.Strings.dn()+path));
            // Load bitmap from stream directly
            var image= new Bitmap(uriStream);

        Cache[path]=image;
        return image;
        }
        catch (Exception e)
        {
            // In the designer, load failures return null without logging.
            if (Avalonia.Controls.Design.IsDesignMode)
                return null;
            CoreHelpers.Log(AppResources.Strings.dO()+path+AppResources.Strings.@do()+e.Message);

            return null;
        }
    }

    /// <summary>
    /// Dictionary for the image data
    /// </summary>
    private static readonly Dictionary<string, Bitmap> Cache = new();

    /// <summary>
    /// Root for the asset path
    /// </summary>
    private static readonly string AssetRoot = ScanSettings.DefaultLabel;
}
