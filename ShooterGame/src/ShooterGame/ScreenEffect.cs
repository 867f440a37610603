/*
 * Keeps a list of timed screen overlays. Dissolve, ZoomBlur and DrawEffect each build a node with
 * its timing and colors, call Update(0) once so its first color and alpha are ready, and append
 * it. Update advances every node and drops the finished ones, and Draw renders the rest in the
 * order they were added. Each node does its own SpriteBatch Begin and End, so Draw saves and
 * restores render state around them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using ContentAssembly;

namespace ShooterGame
{
    public static class ScreenEffect
    {
        /// <summary>
        /// Base timed node: Update computes color and alpha from elapsed time, and Draw does
        /// nothing unless overridden.
        /// </summary>
        class ScreenEffectNode
        {
            public BlendState blendMode;
            public double elapsedTime,
                fadeOutTime,
                stayAtPeakTime,
                fadeInTime;
            public Color startcolor,
                endcolor,
                color;

            /// <summary>
            /// Alpha rises from 0 to 1 over fadeOutTime, holds for stayAtPeakTime, then falls to 0
            /// over fadeInTime. For example, with 0.5, 1 and 0.5 it is 0.5 at 0.25 s, 1 at 1 s and
            /// 0.5 at 1.75 s, and at 2 s the node returns false so it is removed. A phase of length
            /// 0 fails its comparison, so it is never divided by.
            /// </summary>
            public virtual bool Update(float frametime)
            {
                elapsedTime += frametime;
                float alpha;

                if (elapsedTime < fadeOutTime)
                    alpha = (float)(elapsedTime / fadeOutTime);
                else if (elapsedTime < fadeOutTime + stayAtPeakTime)
                    alpha = 1.0f;
                else if (elapsedTime < fadeOutTime + stayAtPeakTime + fadeInTime)
                {
                    double tTime = elapsedTime - (fadeOutTime + stayAtPeakTime);
                    alpha = 1.0f - (float)(tTime / fadeInTime);
                }
                else
                    return false; //we're done    

                //color lerp
                float total = (float)(elapsedTime / (fadeOutTime + stayAtPeakTime + fadeInTime));
                // The color lerp spans the whole duration, so at 1 s of a 2 s effect the color is
                // halfway from startcolor to endcolor.
                color = Color.Lerp(startcolor, endcolor, (float)total);

                // clamp
                alpha = Math.Max(0, Math.Min(1, alpha));
                // The alpha channel is overwritten after the lerp, so the alpha of startcolor and
                // endcolor has no effect.
                color.A = (byte)(alpha * 255.0f);

                return true;
            }

            public virtual void Draw(SpriteBatch spriteBatch)
            {

            }
        }

        /// <summary>
        /// Draws Sprite several times over Region with growing scale to give a radial blur, drawing
        /// fewer layers as alpha falls.
        /// </summary>
        class ZoomBlurEffectNode : ScreenEffectNode
        {
            public Texture2D Sprite { get; set; }
            public float BlurDisplacement { get; set; }
            public float BlurLayers { get; set; }
            public Rectangle Region { get; set; }

            public ZoomBlurEffectNode()
                : base()
            {
                BlurDisplacement = 4.0f;
                BlurLayers = 10.0f;
            }

            public override void Draw(SpriteBatch spriteBatch)
            {
                spriteBatch.Begin(SpriteSortMode.Deferred, blendMode, SamplerState.LinearClamp,
                    DepthStencilState.None, RasterizerState.CullNone, null, Globals.ScreenResolution.Scale);

                Vector2 originScale, screenScale, spriteOrigin;
                float layerStep, displace;
                // Layer count follows alpha: A = 128 with 10 BlurLayers gives ceil(5.02) = 6
                // layers, and alpha 0 draws none.
                int layers = (int)Math.Ceiling((color.A / 255.0f) * BlurLayers);

                spriteOrigin = new Vector2(Sprite.Width / 2.0f, Sprite.Height/ 2.0f);
                screenScale = new Vector2((float)Region.Width / (float)Sprite.Width, (float)Region.Height / (float)Sprite.Height);
                originScale = Vector2.Zero;
                Vector2 position = new Vector2(Region.Center.X, Region.Center.Y);

                for (int layer = 0; layer < layers; layer++)
                {
                    layerStep = (float)layer / (float)layers;

                    // Growth per layer, rounded up. With 6 layers and a BlurDisplacement of 4,
                    // layers 0 to 5 get 0, 1, 2, 2, 3 and 4.
                    displace = (float)Math.Ceiling(layerStep * BlurDisplacement);

                    // screenScale alone stretches the sprite exactly to Region, and the added term
                    // makes each layer displace units wider and taller, centered on Region.
                    originScale.X = screenScale.X + (displace / Sprite.Width);
                    originScale.Y = screenScale.Y + (displace / Sprite.Height);

                    // layerStep is passed as the layer depth, but Deferred mode draws in call
                    // order, so depth does not reorder the layers.
                    spriteBatch.Draw(Sprite, position, null, color, 0.0f,
                        spriteOrigin,
                        originScale, SpriteEffects.None, layerStep);
                }

                spriteBatch.End();
            }
        }

        /// <summary>
        /// Tints the whole virtual screen with the node's color by drawing the white texture over
        /// it.
        /// </summary>
        class DissolveEffectNode : ScreenEffectNode
        {
            public override void Draw(SpriteBatch spriteBatch)
            {
                spriteBatch.Begin(SpriteSortMode.Immediate, blendMode,
                    SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, null, Globals.ScreenResolution.Scale);

                spriteBatch.Draw(ThreadSafeContentManager.White, new Rectangle(0, 0, Globals.ScreenResolution.VirtualWidth, Globals.ScreenResolution.VirtualHeight), color);

                spriteBatch.End();
            }
        }

        class CustomEffectNode : ScreenEffectNode
        {
            public Effect effect;
            public Texture2D texture;
            public Rectangle srcrect, destrect;

            public override void Draw(SpriteBatch spriteBatch)
            {
                // A null effect skips these parameters and draws with SpriteBatch's default
                // shader. A non-null effect must declare DiffuseColor, Alpha, Time and
                // MatrixTransform.
                if (effect != null)
                {
                    effect.Parameters["DiffuseColor"].SetValue(color.ToVector3());
                    effect.Parameters["Alpha"].SetValue(color.A / 255.0f);
                    effect.Parameters["Time"].SetValue(Globals.TotalGameTime);

                    Matrix projection = Matrix.CreateOrthographicOffCenter(
                        0.0f, Globals.ScreenResolution.VirtualWidth,
                        Globals.ScreenResolution.VirtualHeight, 0.0f,
                        -1.0f, 1.0f);

                    // The projection maps virtual pixels to clip space with y pointing down. The
                    // -0.5 translation is applied first, to line texel centers up with pixel
                    // centers.
                    Matrix halfPixelOffset = Matrix.CreateTranslation(-0.5f, -0.5f, 0.0f);

                    effect.Parameters["MatrixTransform"].SetValue(halfPixelOffset * projection);
                }

                // Begin a new sprite batch and draw the post processing quad using the post processing material

                spriteBatch.Begin(SpriteSortMode.Immediate, blendMode,
                    SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, 
                    effect, Globals.ScreenResolution.Scale);

                spriteBatch.Draw(texture, destrect, srcrect, color);

                spriteBatch.End();
            }
        }

        /// <summary>
        /// Active nodes in insertion order, which is also the draw order.
        /// </summary>
        static List<ScreenEffectNode> effects = new List<ScreenEffectNode>();

        public static void Dissolve(BlendState mode,
            double fadeOutTime,
            double stayAtFadeTime, double fadeInTime,
            Color startcolor, Color endcolor)
        {
            DissolveEffectNode node = new DissolveEffectNode();

            node.blendMode = mode;
            node.elapsedTime = 0;

            node.fadeInTime = fadeInTime;
            node.fadeOutTime = fadeOutTime;
            node.stayAtPeakTime = stayAtFadeTime;

            node.startcolor = startcolor;
            node.endcolor = endcolor;
            node.color = startcolor;

            // The node is appended even if this first Update already reports it finished; the next
            // Update then removes it.
            node.Update(0.0f);

            effects.Add(node);
        }

        public static void ZoomBlur(BlendState mode,
            double fadeOutTime,
            double stayAtFadeTime, double fadeInTime,
            Rectangle position, Texture2D image,
            Color startcolor, Color endcolor, float magnitude, int numLayers)
        {
            ZoomBlurEffectNode node = new ZoomBlurEffectNode();
            // A null image queues nothing.
            if (image == null)
                return;

            node.blendMode = mode;
            node.elapsedTime = 0;

            node.fadeInTime = fadeInTime;
            node.fadeOutTime = fadeOutTime;
            node.stayAtPeakTime = stayAtFadeTime;

            node.startcolor = startcolor;
            node.endcolor = endcolor;
            node.color = startcolor;

            node.Sprite = image;
            node.BlurDisplacement = magnitude;
            node.BlurLayers = numLayers;
            node.Region = position;

            node.Update(0.0f);

            effects.Add(node);
        }

        public static void DrawEffect(BlendState mode, Texture2D texture, Effect effect,
            Rectangle? srcrect,
            double fadeOutTime,
            double stayAtFadeTime, double fadeInTime,
            Color startcolor, Color endcolor)
        {
            CustomEffectNode node = new CustomEffectNode();
            // A null texture falls back to the white texture, and a missing source rectangle to
            // the whole texture. The destination always covers the virtual screen.
            if (texture == null)
                texture = ThreadSafeContentManager.White;

            node.blendMode = mode;
            node.elapsedTime = 0;

            node.fadeInTime = fadeInTime;
            node.fadeOutTime = fadeOutTime;
            node.stayAtPeakTime = stayAtFadeTime;

            node.startcolor = startcolor;
            node.endcolor = endcolor;
            node.color = startcolor;

            node.effect = effect;
            node.texture = texture;
            node.destrect = new Rectangle(0, 0, Globals.ScreenResolution.VirtualWidth, Globals.ScreenResolution.VirtualHeight);
            node.srcrect = srcrect.HasValue ? srcrect.Value : new Rectangle(0, 0, texture.Width, texture.Height);

            node.Update(0.0f);

            effects.Add(node);
        }

        public static void Update(float frametime)
        {
            //backwards to remove while looping
            for (int i = effects.Count - 1; i >= 0; i--)
            {
                if (!effects[i].Update(frametime))
                    effects.RemoveAt(i);// done with this node
            }
        }

        public static void Draw(SpriteBatch spriteBatch)
        {
            RenderStateManager.SaveRenderState();
            for(int i = 0; i < effects.Count; i++)
                effects[i].Draw(spriteBatch);

            RenderStateManager.RestoreRenderState();
        }
    }
}
