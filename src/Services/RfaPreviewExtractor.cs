using System;
using System.IO;

namespace RevKit.Services
{
    /// <summary>Reads the preview image a Revit file carries inside it as a PNG.</summary>
    public static class RfaPreviewExtractor
    {
        private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        private static readonly byte[] EndChunk = { 0x49, 0x45, 0x4E, 0x44 }; // "IEND", then its 4-byte CRC

        /// <summary>The bytes from the PNG signature to the end of its IEND chunk; null when there is none.</summary>
        public static byte[] ExtractPreviewPng(string path)
        {
            var bytes = File.ReadAllBytes(path);
            int start = bytes.AsSpan().IndexOf(Signature);
            if (start < 0) return null;
            int end = bytes.AsSpan(start + Signature.Length).IndexOf(EndChunk);
            if (end < 0) return null;
            int stop = start + Signature.Length + end + EndChunk.Length + 4;
            return stop > bytes.Length ? null : bytes[start..stop];
        }
    }
}
