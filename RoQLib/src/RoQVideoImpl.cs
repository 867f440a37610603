/*
 * Reads a RoQ stream's frame rate and the first INFO chunk's frame size. It then rewinds to the
 * first chunk, so playback code can read frames from BaseStreamPosition.
 */
using System.IO;

namespace RoQLib
{
    /// <summary>
    /// Reads the RoQ file header and the INFO chunk: frame size, frame rate and where the frames start.
    /// </summary>
    internal class RoQVideoImpl : RoQVideo
    {
        public int FramesPerSecond { get; private set; }

        public long BaseStreamPosition { get; private set; }

        public bool HasVideoContent { get; private set; }

        public void LoadContent(Stream stream)
        {
            stream.Seek(0, SeekOrigin.Begin);
            if (RoQUtil.ReadShort(stream) != (int) RoQTag.RoQ_HEADER_TAG)
                throw new InvalidDataException("Not a RoQ stream");

            // Skips a 32-bit header field that is read but not used.
            RoQUtil.ReadInt(stream);
            FramesPerSecond = RoQUtil.ReadShort(stream);
            // A stored rate of zero falls back to 30 frames per second.
            if (FramesPerSecond == 0) FramesPerSecond = 30;
            BaseStreamPosition = stream.Position;

            // Find the first INFO chunk
            while (stream.Position + 8 <= stream.Length)
            {
                var chunkType = (RoQTag) RoQUtil.ReadShort(stream);
                var chunkSize = RoQUtil.ReadInt(stream);
                // Each chunk header is 8 bytes: type, size and a 16-bit argument, which is skipped
                // here.
                RoQUtil.ReadShort(stream);

                if (chunkType == RoQTag.RoQ_INFO)
                {
                    Width = RoQUtil.ReadShort(stream);
                    Height = RoQUtil.ReadShort(stream);
                    HasVideoContent = true;
                    break;
                }

                // Jumps over the chunk body, since only INFO is wanted.
                stream.Seek(chunkSize, SeekOrigin.Current);
            }

            // Leaves the stream at the first chunk whether or not INFO was found.
            stream.Seek(BaseStreamPosition, SeekOrigin.Begin);
        }
    }
}
