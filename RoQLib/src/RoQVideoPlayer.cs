/*
 * Plays RoQ video from a Stream: it parses chunks, decodes vector-quantized frames into RGB
 * buffers, feeds decoded sound to a DynamicSoundEffectInstance, and exposes the latest frame as a
 * Texture2D. FromFile or FromStream must run before Play does anything, since they read the header
 * through RoQVideoImpl, allocate the texture and three frame buffers, and rewind. Play passes a
 * per-frame interval to VideoThread.SetInterval. Each OnUpdateEvent call then decodes one frame
 * through _internal_update_buffer and _internal_read_next_frame, swapping the current and last
 * buffers so motion blocks can copy from an earlier image. Finished pixels are copied into
 * frame_copy under loadLock, and GetTexture uploads that copy only when the frame number has
 * changed. Codebooks persist across frames until a codebook chunk overwrites them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace RoQLib
{
    /// <summary>
    /// Two-bit block codes taken from the VQ flag mask; declaration order gives the values 0 to 3
    /// that the decoder casts to this enum. MOT leaves a block, FCC motion-copies it, SLD expands a
    /// codebook entry, and CCC subdivides or reads raw cells.
    /// </summary>
    internal enum RoQID
    {
        RoQ_ID_MOT,
        RoQ_ID_FCC,
        RoQ_ID_SLD,
        RoQ_ID_CCC
    };

    /// <summary>
    /// Chunk types read from the first 16-bit field of each chunk header; the frame reader handles
    /// the codebook, VQ and sound tags and seeks past any other value.
    /// </summary>
    internal enum RoQTag
    {
        RoQ_INFO = 0x1001,
        RoQ_QUAD_CODEBOOK = 0x1002,
        RoQ_QUAD_VQ = 0x1011,
        RoQ_SOUND_MONO = 0x1020,
        RoQ_SOUND_STEREO = 0x1021,

        RoQ_HEADER_TAG = 0x1084,
    };

    /// <summary>
    /// Owns the stream passed to FromStream and the texture and audio instance it creates, and
    /// disposes each when it is replaced, stopped or disposed.
    /// </summary>
    public class RoQVideoPlayer : IVideoThreadUpdatable, IDisposable
    {
        /// <summary>
        /// Recreated on every Play and disposed by _internal_stop, so it is null while stopped.
        /// </summary>
        private DynamicSoundEffectInstance audioInstance;
        private Stream stream;
        /// <summary>
        /// Serializes the update callback with the public controls and GetTexture; C# locks are
        /// reentrant, so the nested lock in _internal_update_buffer does not block its own thread.
        /// </summary>
        private object loadLock = new object();

        /// <summary>
        /// last_frame is the earlier image that motion blocks copy from, current_frame receives the
        /// frame being decoded, and frame_copy is the finished snapshot that GetTexture uploads.
        /// </summary>
        private RoQFrame last_frame,
            current_frame,
            frame_copy;

        /// <summary>
        /// Scratch buffer for one sound chunk's decoded bytes; the initial capacity is 32768 bytes.
        /// </summary>
        private List<byte> sndbuffer = new List<byte>(4 * 8192);
        /// <summary>
        /// 256 entries each, so any byte index read from the stream is in range.
        /// </summary>
        private roq_cell[] cb2x2 = new roq_cell[256];
        private roq_qcell[] cb4x4 = new roq_qcell[256];

        /// <summary>
        /// Frame number last uploaded to the texture; -1 makes the next GetTexture upload.
        /// </summary>
        private int gettexframe;
        /// <summary>
        /// Frames decoded since the last rewind; also drives PlayPosition.
        /// </summary>
        private int framenum;

        private Texture2D texture;
        private RoQVideoImpl video;

        /// <summary>
        /// A new player starts stopped, unlooped, unmuted and at full volume, and is passed to
        /// VideoThread.Add immediately.
        /// </summary>
        public RoQVideoPlayer()
        {
            Volume = 1.0f;
            IsDisposed = false;
            State = MediaState.Stopped;
            IsLooped = false;
            IsMuted = false;

            framenum = 0;
            gettexframe = -1;

            // Every slot gets an object up front so a lookup by any byte never returns a null
            // cell, even before the first codebook chunk.
            for (var i = 0; i < 256; i++)
            {
                cb2x2[i] = new roq_cell();
                cb4x4[i] = new roq_qcell();
            }

            // Add video to thread engine
            VideoThread.Add(this);
        }

        ~RoQVideoPlayer()
        {
            // The finalizer passes false, so only Stop and VideoThread.Remove run; the texture and
            // stream are left alone.
            Dispose(false);
        }

        public bool IsDisposed { get; protected set; }

        public bool IsLooped { get; set; }

        public bool IsMuted { get; set; }

        public TimeSpan PlayPosition
        {
            // Derived from the decoded frame count: 45 frames at 30 fps gives 1.5 seconds.
            get { return TimeSpan.FromSeconds(framenum / (double) video.FramesPerSecond); }
        }

        public MediaState State { get; protected set; }

        public RoQVideo Video
        {
            get { return video; }
        }

        public float Volume { get; set; }

        public int CurrentFrameNum
        {
            get { return framenum; }
        }

        /// <summary>
        /// Disposes the video player.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the video player.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls do nothing.
            if (IsDisposed) return;

            // Stop video
            Stop();

            // Remove video from thread engine
            VideoThread.Remove(this);

            // The texture and stream are released only on an explicit Dispose, not from the
            // finalizer.
            if (disposing)
            {
                if (texture != null)
                {
                    texture.Dispose();
                    texture = null;
                }

                if (stream != null)
                {
                    stream.Dispose();
                    stream = null;
                }

                GC.SuppressFinalize(this);
            }

            IsDisposed = true;
        }

        public Texture2D GetTexture()
        {
            // Uploads only when a newer frame has been decoded, so repeated calls within one frame
            // reuse the texture; the lock keeps the decoder from writing frame_copy during the
            // upload. Returns null until a video is loaded.
            if (texture != null && video != null && framenum != gettexframe)
                lock (loadLock)
                {
                    texture.SetData(frame_copy.data);
                    gettexframe = framenum;
                }

            return texture;
        }

        void IVideoThreadUpdatable.OnUpdateEvent()
        {
            lock (loadLock)
            {
                // Decodes at most one frame per call, and only while a loaded video is playing.
                if (video == null
                    || State != MediaState.Playing
                    || IsDisposed)
                    return;

                _internal_update_buffer();

                if (audioInstance != null)
                {
                    // Sound is silenced when muted or while MediaPlayer is playing; the volume is
                    // reapplied on every update, so a Volume change takes effect on the next call.
                    var muteChk = IsMuted || MediaPlayer.State == MediaState.Playing;

                    audioInstance.Volume = (muteChk) ? 0.0f : Volume;
                }
            }
        }

        /// <summary>
        /// Plays the video.
        /// </summary>
        public void Play()
        {
            // Stop video
            Stop();

            lock (loadLock)
            {
                // Stop has already disposed the old audio instance, so Play always restarts from
                // the first frame with fresh audio.
                _internal_play();
            }
        }

        /// <summary>
        /// Caller must hold loadLock. With no video loaded nothing happens and State stays Stopped.
        /// </summary>
        private void _internal_play()
        {
            if (video != null)
            {
                // Milliseconds per frame, truncated: 15 fps gives 66.
                var delay = (int) (1000f/video.FramesPerSecond);

                _internal_rewind();
                // Both mono and stereo sound chunks are submitted to this one stereo instance.
                audioInstance = new DynamicSoundEffectInstance(22050, AudioChannels.Stereo);
                audioInstance.Play();
                State = MediaState.Playing;

                VideoThread.SetInterval(this, delay);
            }
        }

        /// <summary>
        /// Pauses the video.
        /// </summary>
        public void Pause()
        {
            lock (loadLock)
            {
                // Pausing only flags the state and pauses audio; the stream position is kept, so
                // Resume continues at the same frame.
                if (video != null && State == MediaState.Playing)
                {
                    State = MediaState.Paused;

                    if (audioInstance != null)
                        audioInstance.Pause();
                }
            }
        }

        /// <summary>
        /// Resume the video.
        /// </summary>
        public void Resume()
        {
            lock (loadLock)
            {
                // Only a paused player resumes; a stopped one needs Play, which rewinds.
                if (video != null && State == MediaState.Paused)
                {
                    State = MediaState.Playing;

                    if (audioInstance != null)
                        audioInstance.Resume();
                }
            }
        }

        /// <summary>
        /// Stop the video.
        /// </summary>
        public void Stop()
        {
            lock (loadLock)
            {
                _internal_stop();
            }
        }

        /// <summary>
        /// Caller must hold loadLock. Leaves the stream position and frame counters untouched; only
        /// the audio instance is discarded.
        /// </summary>
        private void _internal_stop()
        {
            State = MediaState.Stopped;
            if (audioInstance != null)
            {
                audioInstance.Stop();
                audioInstance.Dispose();
                audioInstance = null;
            }
        }

        public void FromFile(string filename, bool forceMemoryStream,
            GraphicsDevice graphicDevice)
        {
            // A null stream from the loader makes FromStream dispose this player.
            FromStream(RoQUtil.LoadVideoStream(filename, forceMemoryStream),
                graphicDevice);
        }

        public void FromStream(Stream s, GraphicsDevice graphicDevice)
        {
            // Releases the audio of any earlier video before the new one is loaded.
            Stop();

            // After this Dispose the player sets IsDisposed, so OnUpdateEvent ignores it from then
            // on.
            if (s == null)
            {
                Dispose();
                return;
            }

            lock (loadLock)
            {
                // The player owns the stream, so the one being replaced is disposed here.
                if (stream != null) stream.Dispose();
                stream = s;
                framenum = 0;
                gettexframe = -1;
                video = new RoQVideoImpl();
                // Width, Height and BaseStreamPosition, which come from the video object filled by
                // LoadContent, size every buffer below and set the rewind point.
                video.LoadContent(stream);

                // Create GPU texture
                if (texture != null) texture.Dispose();
                // One Color texture with no mipmaps, the same size as the frame buffers, so
                // frame_copy.data can be uploaded directly.
                texture = new Texture2D(graphicDevice, video.Width, video.Height, false, SurfaceFormat.Color);

                last_frame = new RoQFrame(video.Width, video.Height);
                current_frame = new RoQFrame(video.Width, video.Height);
                frame_copy = new RoQFrame(video.Width, video.Height);

                // Rewind
                _internal_rewind();
            }
        }

        /// <summary>
        /// Decodes a vector with codebook entry 2x2
        /// </summary>
        private void ApplyVector2x2(int x, int y, roq_cell cell)
        {
            ApplyVector2x2AtRow(x, y*video.Width, cell);
        }

        /// <summary>
        /// Decodes a vector with codebook entry 2x2, at row stored.
        /// </summary>
        private void ApplyVector2x2AtRow(int x, int row, roq_cell cell)
        {
            // row is a pixel offset (y times Width), not a row index. A cell is dropped whole if
            // its right column passes the edge or its lower row passes the buffer: with Width 64,
            // x 63 fails x + 1 >= 64 and nothing is drawn.
            if (x < 0 || row < 0 || x + 1 >= video.Width ||
                row + video.Width + x + 1 >= current_frame.data.Length)
                return;

            // c11 and c21 fill the top row left to right; c12 and c22 fill the row below.
            current_frame.data[row + x] = cell.c11;
            current_frame.data[row + x + 1] = cell.c21;
            current_frame.data[row + video.Width + x] = cell.c12;
            current_frame.data[row + video.Width + x + 1] = cell.c22;
        }

        /// <summary>
        /// Decodes a vector with codebook entry 4x4
        /// </summary>
        private void ApplyVector4x4(int x, int y, roq_cell cell)
        {
            // Each pixel of the cell covers 2x2 pixels
            for (var j = 0; j < 4; j++)
                for (var i = 0; i < 4; i++)
                    current_frame.data[(y + j)*video.Width + x + i] = j < 2 ? (i < 2 ? cell.c11 : cell.c21) : (i < 2 ? cell.c12 : cell.c22);
        }

        /// <summary>
        /// Copies an sz-by-sz block from last_frame at (x + deltax, y + deltay) into current_frame
        /// at (x, y), passing pixel offsets of the form y*Width + x with Width as the stride. A
        /// source that would reach outside the frame leaves the destination unchanged: with Width
        /// 64 and sz 8, mx 57 exceeds 56 and the copy is skipped.
        /// </summary>
        private void ApplyMotionGeneric(int x, int y, int deltax, int deltay, int sz)
        {
            var mx = x + deltax;
            var my = y + deltay;

            if (mx < 0 || mx > (video.Width - sz) || my < 0 || my > (video.Height - sz))
                return;

            if (last_frame.data == null) return;

            RoQUtil.BlockCopy(ref current_frame, ref last_frame,
                y*video.Width + x,
                my*video.Width + mx,
                video.Width, sz);
        }

        private void ApplyMotion4x4(int x, int y, int deltax, int deltay)
        {
            ApplyMotionGeneric(x, y, deltax, deltay, 4);
        }

        private void ApplyMotion8x8(int x, int y, int deltax, int deltay)
        {
            ApplyMotionGeneric(x, y, deltax, deltay, 8);
        }

        /// <summary>
        /// Seeks back to BaseStreamPosition and clears both decode buffers; the codebooks and
        /// frame_copy keep their contents.
        /// </summary>
        private void _internal_rewind()
        {
            stream.Seek(video.BaseStreamPosition, SeekOrigin.Begin);

            last_frame.Reset();
            current_frame.Reset();
            framenum = 0;
            gettexframe = -1;
        }

        /// <summary>
        /// Decodes one frame and publishes it to frame_copy. At the end of the stream it waits
        /// until queued audio has drained before stopping and, if looped, restarting.
        /// </summary>
        private void _internal_update_buffer()
        {
            if (stream.Position >= stream.Length)
            {
                /* El problema del return temprano es, que posiblemente no se actualizo el audio */
                if (audioInstance == null || audioInstance.State == SoundState.Stopped ||
                    audioInstance.PendingBufferCount <= 0)
                {
                    // Fully consumed
                    _internal_stop();

                    // Restart video if looped
                    if (IsLooped && stream.Length > video.BaseStreamPosition)
                    {
                        // Looping requires data past the header. The recursive call decodes the
                        // first frame in the same tick, and it goes only one level deep because
                        // the rewind puts Position below Length.
                        _internal_play();
                        _internal_update_buffer();
                    }
                }

                // Returning while audio is still pending keeps the last frame on screen until the
                // sound finishes.
                return;
            }

            // False means the stream ended without another VQ chunk; the frame count and snapshot
            // stay as they were.
            if (!_internal_read_next_frame())
                return;

            // Blit frame
            lock (loadLock)
            {
                // Snapshot for GetTexture; the next tick decodes into the other buffer.
                Array.Copy(current_frame.data, frame_copy.data, frame_copy.data.Length);
                // The second frame starts from the first one, the later ones from the frame before last
                if (framenum == 0) Array.Copy(current_frame.data, last_frame.data, last_frame.data.Length);
                // Incremented under the same lock as the copy, so GetTexture never sees the new
                // number with old data.
                framenum++;
            }
        }

        /// <summary>
        /// Lee cuadro.
        /// </summary>
        private bool _internal_read_next_frame()
        {
            // The following variables are grouped for video frame
            var chunkType = RoQTag.RoQ_INFO;
            var chunkArg = 0;
            var chunkSize = 0;

            // Codebook res
            int cbsz, cbhfsz, j, k;

            // Movement idx
            var mmask = 0;
            // -1 forces a mask read before the first block code.
            var mcount = -1;

            // Blitting
            int vqx, vqy,
                mvecx, mvecy,
                mvx, mvy;

            // Quad temporal
            roq_qcell qc;

            // Video codebook
            byte yuv_y0, yuv_y1, yuv_y2, yuv_y3, yuv_cru, yuv_crv;

            // Reads chunks until a VQ chunk, which carries one frame's block data; codebook and
            // sound chunks before it are handled along the way.
            while (stream.Position < stream.Length)
            {
                // Read chunk header
                chunkType = (RoQTag) RoQUtil.ReadShort(stream);
                // Header order: 16-bit type, 32-bit payload size, 16-bit argument.
                chunkSize = RoQUtil.ReadInt(stream);
                chunkArg = RoQUtil.ReadShort(stream);

                if (chunkType == RoQTag.RoQ_QUAD_VQ)
                {
                    // Arrive to end of video frame
                    break;
                }

                if (chunkType == RoQTag.RoQ_QUAD_CODEBOOK)
                {
                    // The high byte of the argument counts 2x2 entries and the low byte counts 4x4
                    // entries, with 0 meaning 256. The 4x4 count becomes 256 only if the payload
                    // exceeds the 2x2 part: with arg 0 and size 2560, 256 six-byte entries take
                    // 1536 bytes, and the remaining 1024 hold 256 four-index entries.
                    cbsz = chunkArg >> 8;
                    if (cbsz == 0) cbsz = 256;

                    cbhfsz = chunkArg & 0xff;
                    if (cbhfsz == 0 && cbsz*6 < chunkSize) cbhfsz = 256;

                    // Read 2x2 codebook cache
                    for (j = 0; j < cbsz; j++)
                    {
                        // Each 2x2 entry has four luma bytes and two chroma bytes shared by all
                        // four pixels.
                        yuv_y0 = (byte) stream.ReadByte();
                        yuv_y1 = (byte) stream.ReadByte();
                        yuv_y2 = (byte) stream.ReadByte();
                        yuv_y3 = (byte) stream.ReadByte();
                        yuv_cru = (byte) stream.ReadByte();
                        yuv_crv = (byte) stream.ReadByte();

                        // Convert each YUV block into 4 RGB
                        cb2x2[j].c11 = Colorspace.yuv_to_rgb24(yuv_y0, yuv_cru, yuv_crv);
                        cb2x2[j].c21 = Colorspace.yuv_to_rgb24(yuv_y1, yuv_cru, yuv_crv);
                        cb2x2[j].c12 = Colorspace.yuv_to_rgb24(yuv_y2, yuv_cru, yuv_crv);
                        cb2x2[j].c22 = Colorspace.yuv_to_rgb24(yuv_y3, yuv_cru, yuv_crv);
                    }

                    // Read 4x4 codebook cache
                    for (j = 0; j < cbhfsz; j++)
                        for (k = 0; k < 4; k++)
                            cb4x4[j].idx[k] = (byte) stream.ReadByte();
                }
                else if (chunkType == RoQTag.RoQ_SOUND_MONO)
                {
                    sndbuffer.Clear();

                    // The payload size and chunk argument go to the decoder with the stream.
                    RoQUtil.RllDecodeMonoToStereo(stream, sndbuffer, (uint) chunkSize, false, (ushort) chunkArg);
                    audioInstance.SubmitBuffer(sndbuffer.ToArray());

                    // With no video content, each sound chunk counts as one frame, so playback
                    // advances one chunk per tick.
                    if (!video.HasVideoContent)
                        return true;
                }
                else if (chunkType == RoQTag.RoQ_SOUND_STEREO)
                {
                    sndbuffer.Clear();

                    RoQUtil.RllDecodeStereoToStereo(stream, sndbuffer, (uint) chunkSize, false, (ushort) chunkArg);
                    audioInstance.SubmitBuffer(sndbuffer.ToArray());

                    if (!video.HasVideoContent)
                        return true;
                }
                else
                {
                    // Unknown/reserved, jump
                    stream.Seek(chunkSize, SeekOrigin.Current);
                }
            }

            // The stream ran out before any VQ chunk, so there is no frame to decode.
            if (chunkType != RoQTag.RoQ_QUAD_VQ)
                return false;

            // Swap frame buffers
            var tmp = current_frame;
            // After the swap, last_frame is the most recent image and motion copies read from it.
            current_frame = last_frame;
            last_frame = tmp;

            // Decode VQ and apply codebooks to image data
            var my_yp = 0;
            var my_xp = 0;
            // Marks the payload start so the loop and the final seek can measure how much of
            // chunkSize has been consumed.
            var cpos = stream.Position;
            // Each pass decodes one 16x16 macroblock as four 8x8 blocks: top-left, top-right,
            // bottom-left, bottom-right.
            while (stream.Position < stream.Length && (stream.Position - cpos) < chunkSize)
            {
                // Loop over block rows
                for (var vqyp = my_yp; vqyp < my_yp + 16; vqyp += 8)
                {
                    // Loop over block columns
                    for (var vqxp = my_xp; vqxp < my_xp + 16; vqxp += 8)
                    {
                        // Get flags for 8x8
                        if (mcount < 0)
                        {
                            // Refill mask
                            mmask = RoQUtil.ReadShort(stream);
                            // A 16-bit mask holds eight 2-bit codes, read from the top pair down:
                            // mcount 7 shifts by 14, mcount 0 by 0.
                            mcount = 7;
                        }

                        var cit = (mmask >> (mcount*2)) & 3;
                        mcount--;
                        switch ((RoQID) cit)
                        {
                            case RoQID.RoQ_ID_MOT: // 8x8 MOT
                                // MOT leaves the block's current pixels as they are.
                                continue;
                            case RoQID.RoQ_ID_FCC: // 8x8 FCC
                                yuv_y0 = (byte) stream.ReadByte();
                                // The byte packs 4-bit x and y offsets, each biased by 8 and
                                // shifted by the signed bytes of chunkArg (high for x, low for y).
                                // With byte 0x9A and arg 0: mvecx = 8 - 9 = -1 and mvecy = 8 - 10
                                // = -2.
                                mvecx = 8 - (yuv_y0 >> 4) - (sbyte) (chunkArg >> 8);
                                mvecy = 8 - (yuv_y0 & 0xf) - (sbyte) chunkArg;
                                ApplyMotion8x8(vqxp, vqyp, mvecx, mvecy);
                                continue;
                            case RoQID.RoQ_ID_SLD:
                                // One 4x4 entry selects four 2x2 cells, each drawn at double size
                                // over a 4x4 quadrant of the 8x8 block.
                                qc = cb4x4[(byte) stream.ReadByte()];
                                ApplyVector4x4(vqxp, vqyp, cb2x2[qc.idx[0]]);
                                ApplyVector4x4(vqxp + 4, vqyp, cb2x2[qc.idx[1]]);
                                ApplyVector4x4(vqxp, vqyp + 4, cb2x2[qc.idx[2]]);
                                ApplyVector4x4(vqxp + 4, vqyp + 4, cb2x2[qc.idx[3]]);
                                continue;
                            case RoQID.RoQ_ID_CCC:
                                // CCC falls through to split the block into four 4x4 blocks, each
                                // taking its own code from the same mask stream.
                                break;
                            default:
                                // Impossible
                                continue;
                        }

                        // Loop over the 4 4x4 blocks
                        for (var i = 0; i < 4; i++)
                        {
                            vqx = vqxp;
                            vqy = vqyp;

                            // Bit 0 of i selects the right column and bit 1 the lower row, giving
                            // the same quadrant order as the 8x8 loop.
                            if ((i & 1) != 0)
                                vqx += 4;

                            if ((i & 2) != 0)
                                vqy += 4;

                            // Get flags for 4x4
                            if (mcount < 0)
                            {
                                // Refill mask
                                mmask = RoQUtil.ReadShort(stream);
                                mcount = 7;
                            }

                            cit = (mmask >> (mcount*2)) & 3;
                            mcount--;
                            switch ((RoQID) cit)
                            {
                                case RoQID.RoQ_ID_MOT: // 4x4 MOT
                                    continue;
                                case RoQID.RoQ_ID_FCC: // 4x4 FCC
                                    yuv_y0 = (byte) stream.ReadByte();
                                    mvecx = 8 - (yuv_y0 >> 4) - (sbyte) (chunkArg >> 8);
                                    mvecy = 8 - (yuv_y0 & 0xf) - (sbyte) chunkArg;
                                    ApplyMotion4x4(vqx, vqy, mvecx, mvecy);
                                    continue;
                                case RoQID.RoQ_ID_SLD:
                                    // At this level the 4x4 entry is drawn at normal size as four
                                    // 2x2 cells.
                                    qc = cb4x4[(byte) stream.ReadByte()] /*4x4 SLD*/;

                                    /* Inlined */
                                    var qrx = vqy*video.Width;
                                    ApplyVector2x2AtRow(vqx, qrx, cb2x2[qc.idx[0]]);
                                    ApplyVector2x2AtRow(vqx + 2, qrx, cb2x2[qc.idx[1]]);
                                    // Moves the offset down two rows for the lower pair of cells.
                                    qrx += video.Width + video.Width;
                                    ApplyVector2x2AtRow(vqx, qrx, cb2x2[qc.idx[2]]);
                                    ApplyVector2x2AtRow(vqx + 2, qrx, cb2x2[qc.idx[3]]);
                                    continue;
                                case RoQID.RoQ_ID_CCC:
                                    break;
                                default:
                                    // Impossible
                                    continue;
                            }

                            // CCC at 4x4 reads four raw 2x2 codebook indices straight from the
                            // stream, one per cell.
                            var qry = vqy*video.Width;
                            ApplyVector2x2AtRow(vqx, qry, cb2x2[(byte) stream.ReadByte()]);
                            ApplyVector2x2AtRow(vqx + 2, qry, cb2x2[(byte) stream.ReadByte()]);
                            qry += video.Width + video.Width;
                            ApplyVector2x2AtRow(vqx, qry, cb2x2[(byte) stream.ReadByte()]);
                            ApplyVector2x2AtRow(vqx + 2, qry, cb2x2[(byte) stream.ReadByte()]);
                        }
                    }
                }

                // Next block
                my_xp += 16;
                // Wraps to the next macroblock row: with Width 48, the third step makes my_xp 48,
                // which becomes 0 while my_yp grows by 16.
                if (my_xp >= video.Width)
                {
                    my_xp -= video.Width;
                    my_yp += 16;
                }

                // Check end of video
                if (my_yp >= video.Height)
                    break;
            }

            // Skip rest of data (discarding dummy byte)
            stream.Seek(chunkSize - (stream.Position - cpos), SeekOrigin.Current);
            // The preceding seek moves to the end of the chunk payload whether decoding stopped
            // after the last macroblock or at the payload's end.
            return true;
        }
    }
}
