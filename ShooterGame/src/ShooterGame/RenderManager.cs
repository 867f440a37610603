/*
 * Holds shared rendering helpers built on one static SpriteBatch that the caller must assign
 * first. It keeps a list of floating 3D score texts: AddWorldText queues them, Update delays,
 * moves and expires them, and DrawWorldText projects them to the screen with fading. Other helpers
 * switch render targets, draw a textured fullscreen quad through an optional effect, and fill a
 * Gaussian blur effect's weight and offset arrays. Every sprite pass saves render state through
 * RenderStateManager before it starts and restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;
using ContentAssembly;

using Particle3D;

namespace ShooterGame
{
    /// <summary>
    /// RenderManager class.
    /// 
    /// Rendering state is saved and restored using the classes
    /// ContentAssembly.StateBlock and ContentAssembly.RenderStateManager.
    /// </summary>
    public class RenderManager
    {
        // Shared sprite batch
        public static SpriteBatch SpriteBatchRender
        {
            get;
            set;
        }

        /// <summary>
        /// One floating text. waittime is a delay in seconds before it moves or shows. lifetime is
        /// its remaining seconds after that delay. tweencolor turns on the fade over lifetime.
        /// </summary>
        private class worldText_t
        {
            public string text;
            public Color color;
            public Vector3 origin;
            public float waittime;
            public float lifetime;
            public float scale;
            public Vector3 velocity;
            public bool tweencolor;
        }

        /// <summary>
        /// This list is static, so all callers share one set of texts until BeginSession or
        /// ClearWorldText empties it.
        /// </summary>
        private static List<worldText_t> worldTextList = new List<worldText_t>();

        /*===============================================
         * World Text Begin Session
         * 
         * Clears prior world space text.
         *===============================================*/

        public static void BeginSession()
        {
            worldTextList.Clear();
        }

        public static void ClearWorldText()
        {
            worldTextList.Clear();
        }

        public static void AddWorldText(string text, Color color, Vector3 origin, float waittime, float lifetime, float scale, float velocity)
        {
            worldText_t newText = new worldText_t();

            newText.text = text;
            newText.origin = origin;
            newText.color = color;
            newText.waittime = waittime;
            newText.lifetime = lifetime;
            // Only texts that are given a positive lifetime fade out as time runs down. Otherwise
            // only the camera-angle fade applies.
            newText.tweencolor = (lifetime > 0);
            newText.scale = scale;
            // Texts drift away from the world origin, along the direction of their start point, at
            // velocity units per second.
            newText.velocity = Vector3.Normalize(origin) * velocity;

            worldTextList.Add(newText);
        }

        public static void DrawWorldText(string text, Color color, Vector3 origin)
        {
            // Projects with an identity world matrix, so origin is taken as a world-space point.
            Vector3 loc = Globals.GraphicDevice.Viewport.Project(origin, Globals.Camera.projection, Globals.Camera.view, Matrix.Identity);

            // SpriteBatch changes device states, so the prior render state is saved here and
            // restored once the batch ends.
            RenderStateManager.SaveRenderState();

            SpriteBatchRender.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);

            Fonts.DrawCenteredText(SpriteBatchRender, Fonts.DefaultFont, text, new Vector2(loc.X, loc.Y), color, 2);

            SpriteBatchRender.End();

            RenderStateManager.RestoreRenderState();
        }

        /*===============================================
         * Update World Text
         * 
         * Updates all world space text.
         *===============================================*/

        public static void Update(float frametime)
        {
            // Walks the list backwards so that RemoveAt does not shift entries that have not been
            // visited yet.
            for (int i = worldTextList.Count - 1; i >= 0; i--)
            {
                worldText_t textObj = worldTextList[i];

                // Update wait time if there is any
                if (textObj.waittime > 0)
                {
                    // While waiting, a text neither moves nor ages. Any time left over in the
                    // frame when the wait ends is dropped.
                    textObj.waittime -= frametime;
                    continue;
                }
                
                // Move the text away
                textObj.origin += textObj.velocity * frametime;
                // A text queued with a lifetime of 0 or less is removed on the first Update after
                // its wait ends.
                textObj.lifetime -= frametime;

                // Remove if lifetime expires
                if (textObj.lifetime <= 0)
                    worldTextList.RemoveAt(i);
            }
        }

        /*===============================================
         * Draw World Text
         * 
         * Draws all world space text.
         *===============================================*/

        public static void DrawWorldText()
        {
            // Returns before Begin/End and the state save when there is nothing to draw.
            if (worldTextList.Count <= 0)
                return;

            Vector3 loc = Vector3.Zero;
            Vector2 loc2 = Vector2.Zero;
            Color color = Color.White;

            // Direction from the world origin to the camera, taken from the translation of the
            // inverse view matrix.
            Vector3 dir = Vector3.Normalize(Globals.Camera.inv_view.Translation);

            RenderStateManager.SaveRenderState();

            SpriteBatchRender.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
            for (int i = worldTextList.Count - 1; i >= 0; i--)
            {
                worldText_t textObj = worldTextList[i];

                // Draw when wait is done
                if (textObj.waittime > 0 || textObj.lifetime < 0)
                    continue;

                loc = Globals.GraphicDevice.Viewport.Project(textObj.origin, Globals.Camera.projection, Globals.Camera.view, Matrix.Identity);

                // Fade out over time
                float lifetimeAlpha = Math.Min(textObj.lifetime / 1.5f, 1.0f);

                // Fade out more the farther back it is
                float camAlpha = Vector3.Dot(dir, Vector3.Normalize(textObj.origin));
                // The dot product of two unit vectors lies in [-1, 1] and is remapped to [-0.4,
                // 1], then clamped. A text on the camera's side of the origin gets 1, one at 90°
                // gets 0.3, and one far behind (dot ≤ -3/7) is invisible.
                camAlpha = MathHelper.Clamp(camAlpha * 0.7f + 0.3f, 0, 1);

                // The projected depth is not used, so Z is reused to carry the text scale.
                loc.Z = textObj.scale;
                color.R = textObj.color.R;
                color.G = textObj.color.G;
                color.B = textObj.color.B;
                // The text's own alpha is scaled by the camera fade, and below by the lifetime
                // fade when tweencolor is set.
                color.A = (byte)(textObj.color.A * camAlpha);
                if (textObj.tweencolor)
                    color.A = (byte)(color.A * lifetimeAlpha);

                loc2.X = loc.X;
                loc2.Y = loc.Y;
                Fonts.DrawCenteredText(SpriteBatchRender, Fonts.DefaultFont, textObj.text, loc2, color, loc.Z);
            }
            SpriteBatchRender.End();
            RenderStateManager.RestoreRenderState(); 
        }

        // sets the graphics device to render into the provided render target
        // instead of the back/frame buffer
        public static void BeginRenderTarget(RenderTarget2D renderTarget)
        {
            // Passing null draws to the back buffer again.
            Globals.GraphicDevice.SetRenderTarget(renderTarget);
        }

        // restores the graphics device to its default rendering mode (ie, render
        // into the back/frame buffer)
        public static void EndRenderTarget()
        {
            Globals.GraphicDevice.SetRenderTarget(null);
        }

        /// <summary>
        /// Renders a fullscreen quad using the specified texture and shader.
        /// If provided, the result is rendered directly to the given render target.
        /// </summary>
        public static void DrawFullscreenQuad(Texture2D texture, RenderTarget2D renderTarget,
                                               Effect effect, Color color, BlendState state)
        {
            // The viewport is read after switching targets, so the quad covers the target's size,
            // or the back buffer's when renderTarget is null.
            BeginRenderTarget(renderTarget);
            Viewport viewport = Globals.GraphicDevice.Viewport;
            DrawFullscreenQuad(texture, viewport.Width, viewport.Height, effect, color, state);
            // Always finishes on the back buffer, whatever target was set before the call.
            EndRenderTarget();
        }
        public static void DrawFullscreenQuad(Texture2D texture, int width, int height, Effect effect, Color color, BlendState state)
        {
            RenderStateManager.SaveRenderState();

            // Begin fullscreen quad
            SpriteBatchRender.Begin(SpriteSortMode.Immediate, state, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise, effect);

            SpriteBatchRender.Draw(texture, new Rectangle(0, 0, width, height), color);

            SpriteBatchRender.End();

            RenderStateManager.RestoreRenderState();
        }

        /// <summary>
        /// Computes the gaussian for the specified coordinates using
        /// the specified level of blur.
        /// </summary>
        private static float ComputeGaussian(float n, float theta)
        {
            // Any constant factor here cancels out, because SetBlurEffectParameters divides every
            // weight by their sum.
            return (float)((1.0 / Math.Sqrt(2 * Math.PI * theta)) *
                           Math.Exp(-(n * n) / (2 * theta * theta)));
        }


        /// <summary>
        /// Given a blur effect, sets its parameters for blurring in the
        /// given direction at the given amount.
        /// </summary>
        public static void SetBlurEffectParameters(Effect gaussianBlurEffect, float blurAmount, float dx, float dy)
        {
            // Look up the sample weight and offset effect parameters.
            EffectParameter weightsParameter = gaussianBlurEffect.Parameters["SampleWeights"];
            EffectParameter offsetsParameter = gaussianBlurEffect.Parameters["SampleOffsets"];

            // Calculate the number of samples to use.
            int sampleCount = weightsParameter.Elements.Count;

            // Create temporary arrays for computing our filter settings.
            float[] sampleWeights = new float[sampleCount];
            Vector2[] sampleOffsets = new Vector2[sampleCount];

            // The first sample always has a zero offset.
            sampleWeights[0] = ComputeGaussian(0, blurAmount);
            sampleOffsets[0] = new Vector2(0);

            // Maintain a sum of all the weighting values.
            float totalWeights = sampleWeights[0];

            // Add pairs of additional sample taps, positioned
            // along a line in both directions from the center.
            int halfBlur = sampleCount / 2;
            int i;
            for (i = 0; i < halfBlur / 2; i++)
            {
                // Store weights for the Positive and Negative taps.
                float weight = ComputeGaussian(i + 1, blurAmount);

                sampleWeights[(i * 2) + 1] = weight;
                sampleWeights[(i * 2) + 2] = weight;

                totalWeights += weight * 2;

                // To get the maximum amount of blurring from a limited number of
                // pixel shader samples, we take advantage of the bilinear filtering
                // hardware inside the texture fetch unit. If we position our texture
                // coordinates exactly halfway between two texels, the filtering unit
                // will average them for us, giving two samples for the price of one.
                float sampleOffset = (i * 2) + 1.5f;

                Vector2 delta = new Vector2(dx, dy) * sampleOffset;

                sampleOffsets[(i * 2) + 1] =  delta;
                sampleOffsets[(i * 2) + 2] = -delta;
            }

            // The first half of the taps runs along (dx, dy). The second half
            // reuses the same weights and offsets along the swapped axis (dy, dx).
            for (; i < halfBlur; i++)
            {
                // Reuses the weight that the first loop stored for the matching pair. For example,
                // at i = 3 this reads index 1.
                float weight = sampleWeights[((i - halfBlur / 2) * 2) + 1];

                sampleWeights[(i * 2) + 1] = weight;
                sampleWeights[(i * 2) + 2] = weight;

                totalWeights += weight * 2;

                float sampleOffset = ((i - halfBlur / 2) * 2) + 1.5f;

                Vector2 delta = new Vector2(dy, dx) * sampleOffset;

                sampleOffsets[(i * 2) + 1] =  delta;
                sampleOffsets[(i * 2) + 2] = -delta;
            }
            // Normalize the list of sample weightings, so they will always sum to one.
            for (int n = 0; n < sampleWeights.Length; n++)
            {
                // Dividing by the sum of all taps keeps the blurred image as bright as the
                // original.
                sampleWeights[n] /= totalWeights;
            }

            // Tell the effect about our new filter settings.
            weightsParameter.SetValue(sampleWeights);
            offsetsParameter.SetValue(sampleOffsets);
        }
    }
}
