using System;
using System.Collections.Generic;
using System.IO;

namespace RoQLib
{
    internal static class RoQUtil
    {
        /// <summary>
        /// Opens a video file as a seekable stream, looked up beside the program too and without regard to case.
        /// </summary>
        public static Stream LoadVideoStream(string file, bool forceMemoryStream)
        {
            var path = FindFile(file) ?? FindFile(Path.Combine(AppContext.BaseDirectory, file));
            if (path == null)
                throw new FileNotFoundException("Video not found", file);

            if (forceMemoryStream)
                return new MemoryStream(File.ReadAllBytes(path));

            return File.OpenRead(path);
        }

        private static string FindFile(string file)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(file));
            if (!Directory.Exists(dir)) return null;

            foreach (var entry in Directory.GetFiles(dir))
                if (string.Equals(Path.GetFileName(entry), Path.GetFileName(file), StringComparison.OrdinalIgnoreCase))
                    return entry;

            return null;
        }

        /// <summary>
        /// Copies a size x size block of pixels from one frame into another.
        /// </summary>
        public static void BlockCopy(ref RoQFrame dst, ref RoQFrame src, int dstIndex, int srcIndex, int stride, int size)
        {
            for (var row = 0; row < size; row++)
                Array.Copy(src.data, srcIndex + row*stride, dst.data, dstIndex + row*stride, size);
        }

        /// <summary>
        /// Reads an unsigned 16 bit little endian value.
        /// </summary>
        public static int ReadShort(Stream stream)
        {
            var lo = stream.ReadByte();
            return lo | (stream.ReadByte() << 8);
        }

        /// <summary>
        /// Reads a 32 bit little endian value.
        /// </summary>
        public static int ReadInt(Stream stream)
        {
            return ReadShort(stream) | (ReadShort(stream) << 16);
        }

        /// <summary>
        /// Decodes mono DPCM sound into 16 bit stereo samples.
        /// </summary>
        public static void RllDecodeMonoToStereo(Stream stream, List<byte> output, uint size, bool signedOutput, ushort flag)
        {
            var prev = signedOutput ? flag - 0x8000 : (short) flag;

            for (uint i = 0; i < size; i++)
            {
                prev = DecodeSample(prev, stream.ReadByte());
                AddSample(output, prev);
                AddSample(output, prev);
            }
        }

        /// <summary>
        /// Decodes interleaved stereo DPCM sound into 16 bit stereo samples.
        /// </summary>
        public static void RllDecodeStereoToStereo(Stream stream, List<byte> output, uint size, bool signedOutput, ushort flag)
        {
            int left = (short) (flag & 0xff00), right = (short) ((flag & 0xff) << 8);
            if (signedOutput)
            {
                left -= 0x8000;
                right -= 0x8000;
            }

            for (uint i = 0; i + 1 < size; i += 2)
            {
                left = DecodeSample(left, stream.ReadByte());
                right = DecodeSample(right, stream.ReadByte());
                AddSample(output, left);
                AddSample(output, right);
            }
        }

        private static int DecodeSample(int prev, int code)
        {
            var delta = code < 128 ? code*code : -(code - 128)*(code - 128);
            return Math.Clamp(prev + delta, short.MinValue, short.MaxValue);
        }

        private static void AddSample(List<byte> output, int sample)
        {
            output.Add((byte) sample);
            output.Add((byte) (sample >> 8));
        }
    }
}
