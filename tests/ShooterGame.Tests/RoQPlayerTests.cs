/*
 * Checks RoQ movie decoding against reference data files. Sound chunks are walked by hand and
 * decoded through RoQUtil, then compared byte for byte to reference PCM widened to stereo. Frames
 * played by RoQVideoPlayer inside the running game are compared pixel by pixel to reference RGB;
 * that test sits in GameTests because it needs the game's graphics device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using RoQLib;
using Xunit;

namespace ShooterGame.Tests
{
    // Data/clip.roq (64x64, 15 frames, stereo) and Data/mono.roq (32x32, mono) were made once with Debian's ffmpeg:
    //   ffmpeg -f lavfi -i testsrc2=size=64x64:rate=30:duration=0.5 -f lavfi -i sine=frequency=440:sample_rate=22050:duration=0.5
    //          -ac 2 -c:v roqvideo -c:a roq_dpcm clip.roq
    // Data/sld8.roq was written by hand: two 32x32 frames, the first of 8x8 blocks each drawn from one 4x4 codebook entry;
    // and their reference frames and sound as ffmpeg decodes them: -f rawvideo -pix_fmt rgb24 clip.rgb; -f s16le clip.pcm
    public class RoQPlayerTests
    {
        internal static string Data(string name)
        {
            // Test data is looked up in a Data folder beside the test assembly.
            return Path.Combine(AppContext.BaseDirectory, "Data", name);
        }

        [Theory]
        [InlineData("clip", 2)]
        [InlineData("mono", 1)]
        public void DecodesSoundAsFfmpegDoes(string name, int channels)
        {
            var reference = File.ReadAllBytes(Data(name + ".pcm"));
            var decoded = new List<byte>();
            using (var stream = File.OpenRead(Data(name + ".roq")))
            {
                // Skips the 8-byte file header; each chunk then has a 2-byte type, a 4-byte size
                // of its body and a 2-byte argument.
                stream.Seek(8, SeekOrigin.Begin);
                while (stream.Position < stream.Length)
                {
                    var type = RoQUtil.ReadShort(stream);
                    var size = RoQUtil.ReadInt(stream);
                    var arg = (ushort) RoQUtil.ReadShort(stream);
                    // Mono and stereo sound chunks are both decoded to stereo bytes appended to
                    // decoded; any other chunk is skipped by its size.
                    if (type == 0x1020)
                        RoQUtil.RllDecodeMonoToStereo(stream, decoded, (uint) size, false, arg);
                    else if (type == 0x1021)
                        RoQUtil.RllDecodeStereoToStereo(stream, decoded, (uint) size, false, arg);
                    else
                        stream.Seek(size, SeekOrigin.Current);
                }
            }

            // The player always gets stereo: mono samples stand in both channels
            var expected = new List<byte>();
            // Each sample frame of 2*channels bytes becomes two 16-bit samples; c%channels takes
            // channel 0 twice for mono. Mono bytes a0 a1 b0 b1 give a0 a1 a0 a1 b0 b1 b0 b1.
            for (var i = 0; i < reference.Length; i += 2*channels)
                for (var c = 0; c < 2; c++)
                {
                    expected.Add(reference[i + (c % channels)*2]);
                    expected.Add(reference[i + (c % channels)*2 + 1]);
                }
            Assert.Equal(expected, decoded);
        }

        [Fact]
        public void MissingMovieIsReported()
        {
            var player = new RoQVideoPlayer();
            // A missing file must throw FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => player.FromFile(Data("missing.RoQ"), true, null));
            player.Dispose();
        }
    }

    public partial class GameTests
    {
        [Theory]
        [InlineData("clip", 64)]
        [InlineData("sld8", 32)]
        public void PlaysClipAsFfmpegDecodesIt(string name, int size)
        {
            var reference = File.ReadAllBytes(RoQPlayerTests.Data(name + ".rgb"));
            // The player's private sound instance is read by reflection to see whether any sound
            // buffer was queued.
            var audioField = typeof(RoQVideoPlayer).GetField("audioInstance", BindingFlags.NonPublic | BindingFlags.Instance);
            {
                var player = new RoQVideoPlayer();
                // The game names its movies ".RoQ" whatever the case on disk
                player.FromFile(RoQPlayerTests.Data(name + ".RoQ"), false, game.Game.GraphicsDevice);
                Assert.Equal(size, player.Video.Width);
                Assert.Equal(size, player.Video.Height);

                player.Play();
                var pixels = new Color[size*size];
                var compared = 0;
                var soundQueued = false;
                var clock = Stopwatch.StartNew();
                // Polls every 5 ms while playing, for at most 20 seconds.
                while (player.State == MediaState.Playing && clock.Elapsed < TimeSpan.FromSeconds(20))
                {
                    var frame = player.CurrentFrameNum;
                    var texture = player.GetTexture();
                    var audio = (DynamicSoundEffectInstance) audioField.GetValue(player);
                    soundQueued |= audio != null && audio.PendingBufferCount > 0;
                    // Frame 0 means nothing decoded yet; the frame number is read again after the
                    // texture so a frame that moved on mid-read is not compared.
                    if (frame > 0 && frame == player.CurrentFrameNum)
                    {
                        texture.GetData(pixels);
                        // Frames count from 1 and the reference packs 3 bytes a pixel; frame 2 of
                        // a 64x64 clip starts at 1*4096*3 = 12288.
                        var offset = (frame - 1)*pixels.Length*3;
                        for (var i = 0; i < pixels.Length; i++)
                        {
                            // Each channel may differ from the reference by up to 3, and alpha
                            // must be fully opaque.
                            Assert.InRange(pixels[i].R, reference[offset + i*3] - 3, reference[offset + i*3] + 3);
                            Assert.InRange(pixels[i].G, reference[offset + i*3 + 1] - 3, reference[offset + i*3 + 1] + 3);
                            Assert.InRange(pixels[i].B, reference[offset + i*3 + 2] - 3, reference[offset + i*3 + 2] + 3);
                            Assert.Equal(255, pixels[i].A);
                        }
                        compared++;
                    }
                    Thread.Sleep(5);
                }

                Assert.Equal(MediaState.Stopped, player.State);
                // Playback must stop on the reference's last frame: its length divided by the
                // bytes of one frame.
                Assert.Equal(reference.Length/(pixels.Length*3), player.CurrentFrameNum);
                Assert.True(compared > 0);
                // Queued sound is only required for clip.
                Assert.True(soundQueued || name != "clip", "no sound reached the sound instance");
                player.Dispose();
            }
        }
    }
}
