/*
 * Shows one local highscore record as a scannable QR code linking to a score-submission address,
 * and lets the player switch between the most recent and the personal-best record. BuildQRCode
 * picks the record for the current filter and builds a query string, flipping the lowest bit of
 * every character. It wraps that string in an escaped URL and encodes it at the smallest QR size
 * from 4 to 17 that fits. The modules are drawn into a texture registered under a shared
 * procedural-texture name that the GUI layout reads. Each filter change rebuilds that texture and
 * refreshes the window images, and UnloadContent disposes the texture and removes its entry.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RoQLib;
using QRCode4CS;

using ContentAssembly;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Particle3D;
using Color = Microsoft.Xna.Framework.Color;

namespace ShooterGame
{
    internal class QRCodeScreen : PromptScreen
    {
        /// <summary>
        /// HandleInput cycles through these values in the order EnumUtil.GetValues returns them,
        /// wrapping at both ends.
        /// </summary>
        private enum ScoreCode
        {
            QRC_MOSTRECENT,
            QRC_ALLTIMEBEST
        }

        /// <summary>
        /// Key in ThreadSafeContentManager.ProceduralTextures under which the generated code is
        /// stored, replaced and finally removed.
        /// </summary>
        private const string QRCODE_TEXNAME = "$qrcode";
        private ScoreCode ScoreFilter;

        public QRCodeScreen(PlayerIndex controller)
            : base("GUI/QRCode", controller)
        {
            this.ScoreFilter = ScoreCode.QRC_MOSTRECENT;
            ScreenEffect.Dissolve(BlendState.NonPremultiplied, 0.0d, 0.0d, 0.2d, Color.Black, Color.Black);
        }

        ~QRCodeScreen()
        {
        }

        /// <summary>
        /// Sets the label for the current filter, then refreshes the "QRCode" window so it redraws
        /// from the texture BuildQRCode just replaced; the refresh is skipped while desktop is
        /// still null.
        /// </summary>
        private void UpdateFilterText()
        {
            switch (this.ScoreFilter)
            {
                case ScoreCode.QRC_MOSTRECENT:
                    this.SetWindowText("FilterName", "Most Recent");
                    break;
                case ScoreCode.QRC_ALLTIMEBEST:
                    this.SetWindowText("FilterName", "Personal Best");
                    break;
            }

            if (this.desktop != null)
            {
                this.desktop.GetWindowByName("QRCode").RefreshImages();
            }
        }

        private void BuildQRCode()
        {
            Highscores2.Highscore record;
            switch (this.ScoreFilter)
            {
                case ScoreCode.QRC_MOSTRECENT:
                    record = Program.game.Highscores.MostRecent;
                    break;
                case ScoreCode.QRC_ALLTIMEBEST:
                    record = Program.game.Highscores.HighestLocalScore;
                    break;
                // Not reached with the two current values, but any other value falls back to the
                // most recent record.
                default:
                    record = Program.game.Highscores.MostRecent;
                    break;
            }
            const string url = "http://scores.example/addscore.php?";
            var qrcodeURL = string.Empty;
            qrcodeURL += "game=" + "retribution";
            qrcodeURL += "&user=" + record.Gamertag;
            qrcodeURL += "&mode=" + record.Gametype;
            qrcodeURL += "&date=" + record.Date.ToString("yyyy-MM-dd");
            qrcodeURL += "&stat=" + record.Statistic.ToString();
            qrcodeURL += "&score=" + record.Score.ToString();

            // XORs each character code with 1, so 'a' (0x61) becomes '`' (0x60) and '=' (0x3D)
            // becomes '<' (0x3C); applying the same XOR again restores the text.
            var arr = new char[qrcodeURL.Length];
            for (var i = 0; i < qrcodeURL.Length; i++)
            {
                arr[i] = (char) (qrcodeURL[i] ^ 1);
            }

            // Only the transformed query is sent, as the value of a single "code" parameter.
            qrcodeURL = "code=" + new string(arr);

            //escape the URL so its browser friendly
            var builder = new UriBuilder(url + qrcodeURL);
            // AbsoluteUri percent-escapes characters that are not allowed in a URI, such as spaces
            // in a gamertag.
            var link = builder.Uri.AbsoluteUri;

            QRCode4CS.QRCode qrcode = null;
            var opt = new Options(link);
            Texture2D texture = null;
            opt.CorrectLevel = QRErrorCorrectLevel.M;
            // Tries type numbers 4 through 17 in order and keeps the first one where Make
            // succeeds, so the code is the smallest size in that range that holds the link at
            // level M.
            for (var x = 4; qrcode == null && x < 18; ++x)
            {
                opt.TypeNumber = x;
                qrcode = new QRCode((opt));
                try
                {
                    qrcode.Make();
                }
                catch (Exception)
                {
                    // the data is too long for this size
                    qrcode = null;
                }
            }

            if (qrcode != null)
            {
                // Adds one pixel on every side as a white border; type 4 has 33 modules, giving a
                // 35x35 texture.
                texture = new Texture2D(Globals.GraphicDevice, qrcode.GetModuleCount() + 2,
                    qrcode.GetModuleCount() + 2);
                var pixels = new Color[texture.Width * texture.Height];

                for (var i = 0; i < pixels.Length; i++)
                {
                    pixels[i] = Color.White;
                }

                for (var y = 0; y < qrcode.GetModuleCount(); ++y)
                {
                    for (var x = 0; x < qrcode.GetModuleCount(); ++x)
                    {
                        // Module (row y, column x) goes to the pixel shifted one right and one
                        // down past the border.
                        pixels[(y + 1)*texture.Width + (x + 1)] = qrcode.IsDark(y, x) ? Color.Black : Color.White;
                    }
                }
                texture.SetData(pixels);
            }
            else
            {
                // When no size up to 17 fits, a 2x2 magenta and dark-gray checker is stored
                // instead, so the key always holds a texture.
                texture = new Texture2D(Globals.GraphicDevice, 2, 2);
                var pixels = new[]
                {
                    Color.Magenta,
                    Color.DarkGray,
                    Color.DarkGray,
                    Color.Magenta
                };
                texture.SetData(pixels);
            }



            // Disposes the texture from the previous build before overwriting it, because this
            // method runs again on every filter change.
            if (ThreadSafeContentManager.ProceduralTextures[QRCODE_TEXNAME] != null)
                ThreadSafeContentManager.ProceduralTextures[QRCODE_TEXNAME].Dispose();
            ThreadSafeContentManager.ProceduralTextures[QRCODE_TEXNAME] = texture;
        }

        public override void LoadContent()
        {
            // The texture is stored before base.LoadContent runs, and the label is set afterwards.
            this.BuildQRCode();
            base.LoadContent();

            this.UpdateFilterText();

            this.CustomEffect = ThreadSafeContentManager.LoadContent<Effect>("Shaders/UserInterface").Clone();
            this.CustomEffect.CurrentTechnique = this.CustomEffect.Techniques["Unfiltered"];
        }

        public override void UnloadContent()
        {
            base.UnloadContent();
            if (ThreadSafeContentManager.ProceduralTextures[QRCODE_TEXNAME] != null)
                ThreadSafeContentManager.ProceduralTextures[QRCODE_TEXNAME].Dispose();
            ThreadSafeContentManager.ProceduralTextures.Remove(QRCODE_TEXNAME);
        }

        public override void HandleInput()
        {
            if (InputManager.IsActionTriggered(this.Controller, InputManager.Action.ComboBoxPrevious))
            {
                var values = EnumUtil.GetValues<ScoreCode>();
                // Steps back with wraparound: from index 0 of two values, (0 - 1 + 2) % 2 = 1.
                this.ScoreFilter = values[(values.IndexOf(this.ScoreFilter) - 1 + values.Count)%values.Count];
                AudioManager.PlayCue("Sort");
                this.BuildQRCode();
                this.UpdateFilterText();
            }
            if (InputManager.IsActionTriggered(this.Controller, InputManager.Action.ComboBoxNext))
            {
                var values = EnumUtil.GetValues<ScoreCode>();
                // Steps forward with wraparound: from index 1 of two values, (1 + 1) % 2 = 0.
                this.ScoreFilter = values[(values.IndexOf(this.ScoreFilter) + 1)%values.Count];
                AudioManager.PlayCue("Sort");
                this.BuildQRCode();
                this.UpdateFilterText();
            }

            if (InputManager.IsActionTriggered(this.Controller, InputManager.Action.Back))
            {
                AudioManager.PlayCue("Cancel");
                this.ExitScreen();
            }
        }
    }
}
