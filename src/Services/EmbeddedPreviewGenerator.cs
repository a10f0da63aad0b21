using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace RevKit.Services
{
    public static class EmbeddedPreviewGenerator
    {
        /// <summary>
        /// Writes the file's embedded preview into dir as a PNG scaled to fit size, and returns its path.
        /// Throws when the file holds no preview.
        /// </summary>
        public static string ExtractThumbnailFromOpenProject(UIApplication uiApp, string path, string dir, System.Drawing.Size size)
        {
            var png = RfaPreviewExtractor.ExtractPreviewPng(path)
                ?? throw new InvalidOperationException("The file holds no preview image.");
            BitmapSource image;
            using (var ms = new MemoryStream(png))
                image = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            double scale = Math.Min((double)size.Width / image.PixelWidth, (double)size.Height / image.PixelHeight);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(new TransformedBitmap(image, new ScaleTransform(scale, scale))));
            var outPath = Path.Combine(dir, Path.GetFileNameWithoutExtension(path) + ".png");
            using (var fs = File.Create(outPath)) encoder.Save(fs);
            return outPath;
        }
    }
}
