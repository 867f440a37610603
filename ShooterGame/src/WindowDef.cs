/*
 * Represents one node of a UI window tree: layout, colour, text and background settings, plus a
 * parent link and a child list whose Rect values are relative to the parent. LoadContent resolves
 * the font and background. A background path containing /Videos/ becomes a looping RoQ video, and
 * its current frame serves as the texture. Draw, hit testing, name lookup and the pause, highlight
 * and dispose methods all recurse depth-first through Children. WordWrapText measures every
 * character with the window's font, so the font must be loaded before it runs.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using ContentAssembly;
using ShooterGame;

public class WindowDef
{
    /// <summary>
    /// Common surface over video players, so a window can drive playback and fetch frames without
    /// knowing which player it holds.
    /// </summary>
    public interface UIVideoPlayer
    {
        // Properties
        bool IsLooped { get; set; }
        bool IsMuted { get; set; }
        bool IsDisposed { get; }
        MediaState State { get; }
        int Width { get; }
        int Height { get; }

        // Methods
        void Pause();
        void Resume();
        void Stop();
        Texture2D GetTexture();
        void Dispose();
    }

    /// <summary>
    /// Forwards each member to an XNA VideoPlayer. The members are explicit interface
    /// implementations, so only GetTexture is reachable without a UIVideoPlayer reference.
    /// </summary>
    private class XNAPlayer : UIVideoPlayer
    {
        private VideoPlayer video;
        public XNAPlayer(VideoPlayer vp) { video = vp; }
        bool UIVideoPlayer.IsDisposed { get { return video.IsDisposed; } }
        bool UIVideoPlayer.IsLooped { get { return video.IsLooped; } set { video.IsLooped = value; } }
        bool UIVideoPlayer.IsMuted { get { return video.IsMuted; } set { video.IsMuted = value; } }
        MediaState UIVideoPlayer.State { get { return video.State; } }
        int UIVideoPlayer.Width { get { return video.Video.Width; } }
        int UIVideoPlayer.Height { get { return video.Video.Height; } }
        void UIVideoPlayer.Pause() { video.Pause(); }
        void UIVideoPlayer.Resume() { video.Resume(); }
        void UIVideoPlayer.Stop() { video.Stop(); }
        public Texture2D GetTexture() { return video.GetTexture(); }
        void UIVideoPlayer.Dispose() { video.Dispose(); }
    }

    /// <summary>
    /// Same forwarding over a RoQ player; UpdateBackgroundImage wraps every background video it
    /// opens in this type.
    /// </summary>
    private class RoQPlayer : UIVideoPlayer
    {
        private RoQLib.RoQVideoPlayer video;
        public RoQPlayer(RoQLib.RoQVideoPlayer vp) { video = vp; }
        bool UIVideoPlayer.IsDisposed { get { return video.IsDisposed; } }
        bool UIVideoPlayer.IsLooped { get { return video.IsLooped; } set { video.IsLooped = value; } }
        bool UIVideoPlayer.IsMuted { get { return video.IsMuted; } set { video.IsMuted = value; } }
        MediaState UIVideoPlayer.State { get { return video.State; } }
        int UIVideoPlayer.Width { get { return video.Video.Width; } }
        int UIVideoPlayer.Height { get { return video.Video.Height; } }
        void UIVideoPlayer.Pause() { video.Pause(); }
        void UIVideoPlayer.Resume() { video.Resume(); }
        void UIVideoPlayer.Stop() { video.Stop(); }
        public Texture2D GetTexture() { return video.GetTexture(); }
        void UIVideoPlayer.Dispose() { video.Dispose(); }
    }
    #region Properties

    public string Type = "Sprite";
    /// <summary>
    /// A non-empty value makes the window a hit target for TraceActiveButton.
    /// </summary>
    public string Event = "";
    public string Name = "NoName";
    public string Tooltip = string.Empty;
    public Color Backcolor = Color.Transparent;
    /// <summary>
    /// Text fade rate in full cycles per unit of Globals.TotalGameTime; 0 turns blinking off.
    /// </summary>
    public float Blink = 0.0f;
    public string Background = string.Empty;
    public string Font = string.Empty;
    public Color Forecolor = Color.White;
    /// <summary>
    /// Replaces Forecolor when Draw is given this window as the focused one; WindowDefLoader copies
    /// it from Forecolor after parsing.
    /// </summary>
    public Color FocusForecolor;
    public Color Matcolor = Color.White;
    /// <summary>
    /// Replaces Matcolor while focused, and is copied from Matcolor after parsing in the same way.
    /// </summary>
    public Color FocusMatcolor;
    /// <summary>
    /// Offset and scale of the image's source area, as fractions of the texture size; a negative
    /// scale flips the image on that axis.
    /// </summary>
    public float Matoffsetx = 0.0f;
    public float Matoffsety = 0.0f;
    public float Matscalex = 1.0f;
    public float Matscaley = 1.0f;
    /// <summary>
    /// Position relative to the parent's top-left corner, plus the window's size.
    /// </summary>
    public Rectangle Rect = Rectangle.Empty;
    public string Text = "";
    public float Textscale = 1.0f;
    /// <summary>
    /// 0 is left, 1 right and 2 centred; any other value draws left aligned.
    /// </summary>
    public int Textalign = 0;
    public float Textalignx = 0;
    public float Textaligny = 0;
    public bool Visible = true;
    public bool Enabled = true;
    public bool Nowrap = false;
    public List<WindowDef> Children = new List<WindowDef>();
    public WindowDef Parent;
    public string Up = string.Empty;
    public string Down = string.Empty;
    public string Left = string.Empty;
    public string Right = string.Empty;

    /// <summary>
    /// The texture's Name is set to the Background path it came from, and UpdateBackgroundImage
    /// compares the two to detect a changed background.
    /// </summary>
    private Texture2D _Background;
    private SpriteFont _Font;
    private UIVideoPlayer _BackgrounVideo = null;
    #endregion

    // Called only by active window.
    public event EventHandler<EventArgs> Selected;
    /// <summary>
    /// The finalizer releases the video tree through Dispose.
    /// </summary>
    ~WindowDef()
    {
        Dispose();
    }

    protected internal virtual void OnSelectEntry()
    {
        if (Selected != null)
        {
            Selected(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Resumes the background video in this window and its whole subtree when highlighted, and
    /// pauses it otherwise.
    /// </summary>
    protected internal virtual void OnHighlightEntry(bool enabled)
    {
        if (_BackgrounVideo != null)
        {
            if (enabled)
                _BackgrounVideo.Resume();
            else
                _BackgrounVideo.Pause();
        }
        foreach (WindowDef child in Children)
        {
            child.OnHighlightEntry(enabled);
        }
    }
    #region Methods

    /// <summary>
    /// Drops the cached background references and loads the font before wrapping, because
    /// WordWrapText measures with _Font. Hidden windows skip background loading here; Draw loads
    /// the background once the window is visible.
    /// </summary>
    public void LoadContent(bool forceMemoryStream)
    {
        _BackgrounVideo = null;
        _Background = null;

        _Font = Fonts.GetFont(Font);
        Text = WordWrapText(this, Text);

        if (Visible)
            UpdateBackgroundImage(forceMemoryStream);
    }

    /// <summary>
    /// A window without video counts as stopped.
    /// </summary>
    public bool IsVideoStopped()
    {
        return _BackgrounVideo == null || _BackgrounVideo.State == MediaState.Stopped;
    }

    public UIVideoPlayer GetVideoPlayer()
    {
        return _BackgrounVideo;
    }
    /// <summary>
    /// Reloads when a background is named but nothing is loaded, or when the loaded texture's Name
    /// no longer matches Background. Names starting with $ come from the procedural texture table,
    /// and other non-video names load as Texture2D content. A video is created only if no player
    /// exists yet. Whenever a player exists, its current frame replaces _Background on every call,
    /// and that is how Draw shows playback.
    /// </summary>
    public void UpdateBackgroundImage(bool forceMemoryStream)
    {
        if ((Background != string.Empty && _Background == null) ||
            (_Background != null && _Background.Name != Background))
        {
            if (Background.IndexOf("/Videos/") < 0)
            {
                if (Background.StartsWith("$"))
                {
                    _Background = ThreadSafeContentManager.ProceduralTextures[Background] as Texture2D;
                }
                else
                {
                    _Background = ThreadSafeContentManager.LoadContent<Texture2D>(Background);
                }
                if (_Background != null)
                    _Background.Name = Background;
            }
            else if (_BackgrounVideo == null)
            {
                try
                {
                    // A Background of X is opened as Content/X.RoQ, then set to loop and started.
                    RoQLib.RoQVideoPlayer player = ThreadSafeContentManager.SafeCall<RoQLib.RoQVideoPlayer>(
                        delegate()
                        {
                            string name = "Content/" + Background + ".RoQ";
                            RoQLib.RoQVideoPlayer v1 = new RoQLib.RoQVideoPlayer();
                            v1.FromFile(name, forceMemoryStream, ThreadSafeContentManager.GetGraphicsDevice());
                            return v1;
                        });
                    player.IsLooped = true;
                    player.Play();

                    _BackgrounVideo = new RoQPlayer(player);
                }
                catch (Exception e)
                {
                    _BackgrounVideo = null;
                    Highscores2.DebugTrace.WriteLine(e.ToString());
                    // Not the video, ignore
                }
            }
        }
        if (_BackgrounVideo != null)
        {
            try
            {
                _Background = _BackgrounVideo.GetTexture();
                // Naming the frame after Background keeps the reload check above from firing
                // again.
                _Background.Name = Background;
            }
            catch (Exception e)
            {
                _Background = null;
                Highscores2.DebugTrace.WriteLine(e.ToString());
                // Not the video, ignore
            }
        }
    }

    /// <summary>
    /// Checks the path as well as the player, so it reports video even before content is loaded;
    /// the search of descendants stops at the first match.
    /// </summary>
    public bool HasVideoContent()
    {
        if (_BackgrounVideo != null || Background.IndexOf("/Videos/") >= 0)
            return true;
        for (int i = 0; i < Children.Count; i++)
        {
            if (Children[i].HasVideoContent())
                return true;
        }
        return false;
    }

    /// <summary>
    /// Pauses or resumes every background video in the subtree.
    /// </summary>
    public void PauseVideos(bool pause)
    {
        if (_BackgrounVideo != null)
        {
            if (pause)
                _BackgrounVideo.Pause();
            else
                _BackgrounVideo.Resume();
        }
        for (int i = 0; i < Children.Count; i++)
        {
            Children[i].PauseVideos(pause);
        }
    }
    /// <summary>
    /// Stops and disposes the video unless it is already disposed, then does the same for every
    /// child; textures and fonts are left alone.
    /// </summary>
    public void Dispose()
    {
        if (_BackgrounVideo != null && !_BackgrounVideo.IsDisposed)
        {
            _BackgrounVideo.Stop();
            _BackgrounVideo.Dispose();
        }
        _BackgrounVideo = null;
        for (int i = 0; i < Children.Count; i++)
        {
            Children[i].Dispose();
        }
    }
    /// <summary>
    /// Rect is parent-relative, so the absolute origin is the sum of Rect.X and Rect.Y from this
    /// window up to the root. The test is half-open: with a parent at (100, 50) and a Rect of (10,
    /// 20, 30, 40), the window covers x 110 to 139 and y 70 to 109, so (140, 80) misses.
    /// </summary>
    public bool Intersects(Point point)
    {
        Point parentBase = Point.Zero;

        for (WindowDef p = this; p != null; p = p.Parent)
        {
            parentBase.X += p.Rect.X;
            parentBase.Y += p.Rect.Y;
        }

        if (point.X >= parentBase.X && point.X < parentBase.X + Rect.Width &&
            point.Y >= parentBase.Y && point.Y < parentBase.Y + Rect.Height)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the first visible window with a non-empty Event under the point, testing a window
    /// before its children and the children in list order. A hidden window hides its whole subtree.
    /// A window without an Event still passes the search on to its children.
    /// </summary>
    public WindowDef TraceActiveButton(Point point)
    {
        if (!Visible)
            return null;

        if (Event != string.Empty && Intersects(point))
            return this;

        int i;
        for (i = 0; i < Children.Count; i++)
        {
            WindowDef wnd;
            if ((wnd = Children[i].TraceActiveButton(point)) != null)
                return wnd;
        }
        return null;
    }

    public void Draw(Rectangle parentRect, SpriteBatch spriteBatch, WindowDef hasFocus)
    {
        if (!Visible)
            return;

        // parentRect is the parent's absolute rectangle, so this gives the window's screen
        // position.
        Rectangle rect = new Rectangle(Rect.X + parentRect.X, Rect.Y + parentRect.Y, Rect.Width, Rect.Height);

        // Windows entirely above or below the virtual screen are skipped along with their
        // children; nothing is culled horizontally.
        if (rect.Y >= Globals.ScreenResolution.VirtualHeight || rect.Y + rect.Height <= 0)
        {
            return;
        }

        Color forecolor, matcolor;

        if (hasFocus == this)
        {
            forecolor = FocusForecolor;
            matcolor = FocusMatcolor;
        }
        else
        {
            forecolor = Forecolor;
            matcolor = Matcolor;
        }

        // X and Y hold the source offset and Z and W the source size, all as fractions of the
        // texture; negative sizes become positive and set a flip flag.
        Vector4 rm = new Vector4(Matoffsetx, Matoffsety, Matscalex, Matscaley);
        SpriteEffects flip = SpriteEffects.None;
        if (rm.Z < 0.0f)
        {
            rm.Z = -rm.Z;
            flip |= SpriteEffects.FlipHorizontally;
        }
        if (rm.W < 0.0f)
        {
            rm.W = -rm.W;
            flip |= SpriteEffects.FlipVertically;
        }

        if (Backcolor.A > 0)
            spriteBatch.Draw(ThreadSafeContentManager.White, rect, Backcolor);

        // Called every frame so that video frames advance and a changed Background is picked up.
        UpdateBackgroundImage(false);

        if (matcolor.A > 0 && _Background != null)
        {
            // Example: a 256 by 128 texture with offset x 0.5, scale x 0.5 and scale y -1 gives a
            // source of x 128, width 128 and height 128, drawn flipped vertically. Offsets round
            // down and sizes round up.
            rm.X *= _Background.Width;
            rm.Y *= _Background.Height;
            rm.Z *= _Background.Width;
            rm.W *= _Background.Height;

            Rectangle sourceRect = new Rectangle((int)Math.Floor(rm.X), (int)Math.Floor(rm.Y),
                (int)Math.Ceiling(rm.Z), (int)Math.Ceiling(rm.W));
            spriteBatch.Draw(_Background, rect, sourceRect, matcolor, 0, Vector2.Zero, flip, 0.0f);
        }

        if (forecolor.A > 0 && Blink > 0.0f)
        {
            // t follows a sine wave between 0 and 1, so with Blink 1 the text is fully opaque at
            // time 0.25 and invisible at 0.75. Only the text fades, not the image.
            float n = Blink * 2.0f * MathHelper.Pi * Globals.TotalGameTime;
            float t = (float)Math.Sin(n) * 0.5f + 0.5f;
            forecolor.A = (byte)(forecolor.A * t);
        }

        if (forecolor.A > 0 && Text.Length > 0)
        {
            // Textalignx and Textaligny offset the anchor inside the window; a focused window
            // draws its text 0.1 larger.
            Vector2 textalign = new Vector2(Textalignx + rect.X, Textaligny + rect.Y);
            float scl = Textscale + (hasFocus == this ? 0.1f : 0.0f);

            if (Textalign == 1)
            {
                // Right and centre alignment move the anchor to the window's right edge or its
                // middle.
                textalign.X += Rect.Width;
                Fonts.DrawRightAlignedText(spriteBatch, _Font, Text, textalign, forecolor, scl);
            }
            else if (Textalign == 2)
            {
                textalign.X += Rect.Width * 0.5f;
                Fonts.DrawCenteredText(spriteBatch, _Font, Text, textalign, forecolor, scl);
            }
            else
            {
                Fonts.DrawLeftAlignedText(spriteBatch, _Font, Text, textalign, forecolor, scl);
            }
        }

        // Children draw after this window's content, so they appear on top, placed relative to
        // this window's absolute rect.
        for (int i = 0; i < Children.Count; i++)
        {
            Children[i].Draw(rect, spriteBatch, hasFocus);
        }
    }

    /// <summary>
    /// Depth-first search that includes this window. With duplicate names the first in preorder
    /// wins, and null means no match.
    /// </summary>
    public WindowDef GetWindowByName(string name)
    {
        if (Name == name)
            return this;

        for (int i = 0; i < Children.Count; i++)
        {
            WindowDef wnd;
            if ((wnd = Children[i].GetWindowByName(name)) != null)
                return wnd;
        }

        return null;
    }

    /// <summary>
    /// A missing window is ignored without error.
    /// </summary>
    public void SetWindowText(string name, string text)
    {
        WindowDef wnd = GetWindowByName(name);
        if (wnd != null)
            wnd.Text = text;
    }

    /// <summary>
    /// Unlike LoadContent, this disposes the current video first and loads the background at once
    /// even when hidden; children are not refreshed.
    /// </summary>
    public void RefreshImages()
    {
        if (_BackgrounVideo != null && !_BackgrounVideo.IsDisposed)
        {
            _BackgrounVideo.Stop();
            _BackgrounVideo.Dispose();
        }
        _BackgrounVideo = null;
        _Background = null;

        _Font = Fonts.GetFont(Font);
        UpdateBackgroundImage(false);
    }

    /// <summary>
    /// Returns the input unchanged for a null window or when Nowrap is set. Each character's width
    /// at Textscale is added to the current line, and a newline or reaching Rect.Width ends the
    /// line. A width break turns the last space or tab after index 0 into a newline and rescans
    /// from there. With no such space, it inserts a newline before the current character. The
    /// linewidth &gt; width test lets a single character wider than the window sit alone on its
    /// line.
    /// </summary>
    public static string WordWrapText(WindowDef wnd, string input)
    {
        if (wnd == null || wnd.Nowrap)
            return input;

        float linewidth = 0;
        int last = 0;

        for (int i = 0; i < input.Length; i++)
        {
            float width = wnd._Font.MeasureString(input.Substring(i, 1)).X * wnd.Textscale;
            linewidth += width;

            // Example: with Rect.Width 100, characters 10 wide and "aaaa bbbbbbb", the line
            // reaches 100 at index 9. The space at index 4 becomes a newline and scanning restarts
            // at index 5 with an empty line, giving "aaaa\nbbbbbbb".
            if (input[i] == '\n' || (linewidth >= wnd.Rect.Width && linewidth > width))
            {
                if (input[i] != '\n')
                {
                    if (last > 0)
                    {
                        input = input.Remove(last, 1).Insert(last, "\n");
                        i = last;
                    }
                    else
                    {
                        // The newline takes index i, so the loop's next step measures the
                        // overflowing character again, now on the new line.
                        input = input.Insert(i, "\n");
                    }
                }
                last = 0;
                linewidth = 0;
            }
            else if (input[i] == ' ' || input[i] == '\t')
                last = i;
        }
        return input;
    }

    #endregion

}
