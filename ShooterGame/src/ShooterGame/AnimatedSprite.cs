/*
 * Loads sprite animations from XML and draws them. An AnimatedSprite holds an ordered list of
 * frames, filled from Frame, GridFrames and FrameSequence elements in document order, and an
 * optional DrawSpriteEffect used by all of its frames. Each Frame is a list of textured layers
 * drawn at the same position. Frame.Draw either draws each layer once or passes to a motion or
 * zoom blur that repeats each layer, the number of copies growing with the effect's time lapse.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XmlLib;
using ContentAssembly;

namespace ShooterGame
{
	public class AnimatedSprite
	{
		protected internal string Name;
		protected internal float Framerate { get; set; }
		protected internal bool Looping { get; set; }
		protected internal List<Frame> Frames { get; set; }
		DrawSpriteEffect DrawEffect;

		public AnimatedSprite()
		{
			Name = "";
			Framerate = 15.0f;
			Looping = false;
			Frames = new List<Frame>();
		}

		/// <summary>
		/// Settings for a timed blur, filled by member name from a SpriteEffect element.
		/// </summary>
		public class DrawSpriteEffect
		{
			public enum EffectType
			{
				None = 0,
				MotionBlur,
				ZoomBlur,
			};
			public EffectType Type;
			public float Start; //start time of effect 
			public float Duration; // seconds that effect takes place (if >0 then init value fades to 0, if <0 then 0 fades to init value) 
			public Vector4 Param; //initial effect params @see EffectType

			/// <summary>
			/// Returns how far through the effect the time is, clamped to 0..1 and reversed for a
			/// negative Duration. Example: Start 2, Duration 4, time 3 gives (3 - 2) / 4 = 0.25;
			/// Duration -4 gives 0.75. A zero Duration gives 1.
			/// </summary>
			public double calcTimeLapse(TimeSpan time)
			{
				double timelapse;
				if (Duration != 0) {
					timelapse = (time.TotalSeconds - Start) / Math.Abs(Duration);
					timelapse = Math.Min (Math.Max (timelapse, 0), 1);
				} else {
					timelapse = 1;
				}
				//if decreasing effect, reverse timelapse
				if (Duration < 0)
					timelapse = 1 - timelapse;
				return timelapse;
			}
		}
		
		/// <summary>
		/// Reads children by element name, ignores unknown names and returns true in every case.
		/// Looping, HFlip and VFlip go through Boolean.Parse, which throws FormatException on text
		/// other than true or false.
		/// </summary>
		protected internal bool ParseTemplate(XmlNode node)
		{
			for (XmlNode config = node.FirstChild; config != null; config = config.NextSibling)
			{
				if (config.Name == "Name")
				{
					Name = config.GetNodeText();
				}
				else if (config.Name == "Looping")
				{
					Looping = Boolean.Parse(config.GetNodeText());
				}
				else if (config.Name == "Framerate")
				{
					Framerate = XmlString.StringToFloat(config.GetNodeText());
				}
				else if (config.Name == "SpriteEffect")
				{
					DrawEffect = new DrawSpriteEffect();
					// If the member template fails to parse, the sprite draws with no effect.
					if (!XMLUtil.ParseMemberTemplate(DrawEffect, config)) DrawEffect = null;
				}
				else if (config.Name == "Frame")
				{
					Frame frame = new Frame();
					// Frame.ParseTemplate returns true in every case, so each Frame element adds a
					// frame, even one with no layers.
					if (frame.ParseTemplate(config))
					{
						Frames.Add(frame);
					}
				}
				else if (config.Name == "GridFrames")
				{
					GridFrames gridFrames = new GridFrames();
					XMLUtil.SetMemberValue(gridFrames, config, "Texture");
					XMLUtil.SetMemberValue(gridFrames, config, "StartFrame");
					XMLUtil.SetMemberValue(gridFrames, config, "NumFrames");
					XMLUtil.SetMemberValue(gridFrames, config, "GridSize");
					XMLUtil.SetMemberValue(gridFrames, config, "Origin");
					SpriteEffects effects = SpriteEffects.None;
					XmlNode node2 = config.GetNodeByName("HFlip");
					if (node2 != null && Boolean.Parse (node2.GetNodeText ()))
						effects |= SpriteEffects.FlipHorizontally;
					node2 = config.GetNodeByName("VFlip");
					if (node2 != null && Boolean.Parse (node2.GetNodeText ()))
						effects |= SpriteEffects.FlipVertically;
					
					// Grid cells count left to right and then top to bottom, starting at
					// StartFrame. Example: a 256-wide texture with a 64x64 GridSize has 4 columns;
					// StartFrame 5 with i 0 is cell 5, so x = (5 % 4) * 64 = 64 and y = (5 / 4) *
					// 64 = 64. If the texture fails to load, no frames are added.
					Texture2D gridTexture = ThreadSafeContentManager.LoadContent<Texture2D>(gridFrames.Texture);
					int gridXFrames = gridTexture != null ? gridTexture.Width / (int)gridFrames.GridSize.X : 0;
					for (int i = 0; gridTexture != null && i < gridFrames.NumFrames; i++)
					{
						int x = ((i + gridFrames.StartFrame) % gridXFrames) * (int)gridFrames.GridSize.X;
						int y = ((i + gridFrames.StartFrame) / gridXFrames) * (int)gridFrames.GridSize.Y;
						Rectangle region = new Rectangle(x, y, (int)gridFrames.GridSize.X, (int)gridFrames.GridSize.Y);
						Frames.Add(new Frame(gridTexture, region, gridFrames.Origin, effects));
					}
				}
				else if (config.Name == "FrameSequence")
				{
					GridFrames gridFrames = new GridFrames();
					XMLUtil.SetMemberValue(gridFrames, config, "Texture");
					XMLUtil.SetMemberValue(gridFrames, config, "StartFrame");
					XMLUtil.SetMemberValue(gridFrames, config, "NumFrames");
					XMLUtil.SetMemberValue(gridFrames, config, "Origin");
					SpriteEffects effects = SpriteEffects.None;
					XmlNode node2 = config.GetNodeByName("HFlip");
					if (node2 != null && Boolean.Parse (node2.GetNodeText ()))
						effects |= SpriteEffects.FlipHorizontally;
					node2 = config.GetNodeByName("VFlip");
					if (node2 != null && Boolean.Parse (node2.GetNodeText ()))
						effects |= SpriteEffects.FlipVertically;
					
					// Each frame is its own texture, named by appending the number: Texture "run"
					// with StartFrame 1 and NumFrames 3 loads run1, run2 and run3, each used
					// whole. Textures that fail to load are skipped, so fewer than NumFrames
					// frames may be added.
					for(int i = 0; i < gridFrames.NumFrames; ++i)
					{
						String texname = gridFrames.Texture + (gridFrames.StartFrame + i).ToString();
						Texture2D texture = ThreadSafeContentManager.LoadContent<Texture2D>(texname);
						if (texture != null)
						{
							Rectangle region = new Rectangle(0, 0, texture.Width, texture.Height);
							Frames.Add(new Frame(texture, region, gridFrames.Origin, effects));
						}
					}
				}
			}
			return true;
		}
		
		public void Draw(TimeSpan time, int frame, SpriteBatch spriteBatch, SpriteEffects effects, float x, float y, float sx, float sy, float rotation)
		{
			// An index out of range draws nothing rather than throwing.
			if (Frames.Count <= 0 || frame < 0 || frame >= Frames.Count) 
				return;
			Frames[frame].Draw(time, spriteBatch, DrawEffect, effects, x, y, sx, sy, rotation);
		}
		
		/// <summary>
		/// One animation frame; its layers are drawn in list order at the same position, rotation
		/// and scale.
		/// </summary>
		public class Frame                        
		{
			protected class Layer
			{
				public Texture2D Texture;
				public Rectangle Region;
				public Vector2 Origin;
				public SpriteEffects Effects;
			};
			
			List<Layer> Layers = new List<Layer>();
			
			public Frame()
			{
			}

			public Frame(Texture2D tex, Rectangle rect, Vector2 pos, SpriteEffects effects)
			{
				Layer layer = new Layer();
				layer.Texture = tex;
				layer.Region = rect;
				layer.Origin = pos;
				layer.Effects = effects;
				Layers.Add(layer);
			}

			/// <summary>
			/// Adds a layer for each Layer child and ignores other children; with no Texture
			/// element the layer's texture stays null.
			/// </summary>
			protected internal bool ParseTemplate(XmlNode node)
			{
				for (XmlNode config = node.FirstChild; config != null; config = config.NextSibling)
				{
					if (config.Name == "Layer")
					{
						Layer newLayer = new Layer();
						XmlNode node2 = config.GetNodeByName("HFlip");
						if (node2 != null && Boolean.Parse (node2.GetNodeText ()))
							newLayer.Effects |= SpriteEffects.FlipHorizontally;
						node2 = config.GetNodeByName("VFlip");
						if (node2 != null && Boolean.Parse (node2.GetNodeText ()))
							newLayer.Effects |= SpriteEffects.FlipVertically;
						node2 = config.GetNodeByName("Texture");
						if (node2 != null)
						{
							string GridTexture = node2.GetNodeText();
							newLayer.Texture  = ThreadSafeContentManager.LoadContent<Texture2D>(GridTexture);
						}
						XMLUtil.SetMemberValue(newLayer, config, "Region");
						XMLUtil.SetMemberValue(newLayer, config, "Origin");
						Layers.Add(newLayer);
					}
				}
				return true;
			}

			/// <summary>
			/// Uses the first layer's region as the frame size, or zero when the frame has no
			/// layers.
			/// </summary>
			public Point Size() 
			{
				if (Layers.Count > 0)
					return new Point(Layers [0].Region.Width, Layers [0].Region.Height);
				return Point.Zero;
			}

			public void DrawMotionBlur(TimeSpan time, SpriteBatch spriteBatch, DrawSpriteEffect drawEffect, SpriteEffects effects, float x, float y, float sx, float sy, float rotation )
			{
				Vector2 position = new Vector2(x, y);
				Vector2 scale = new Vector2 (sx, sy);
				for (int k = 0; k < Layers.Count; ++k)
				{
					Layer layer = Layers[k];
					Vector2 blurOffset = new Vector2(drawEffect.Param.X, drawEffect.Param.Y);
					double l = drawEffect.calcTimeLapse(time);
					// The caller's flips are XORed with the layer's own, so mirroring the sprite
					// turns an already mirrored layer back; the blur offset is negated on each
					// flipped axis so it follows the image.
					SpriteEffects e = effects ^ layer.Effects;
					if((e & SpriteEffects.FlipHorizontally) != 0) blurOffset.X = -blurOffset.X;
					if((e & SpriteEffects.FlipVertically) != 0) blurOffset.Y = -blurOffset.Y;
					// The r copies share opacity evenly. Example: Param.Z 4 at time lapse 0.5
					// gives r = 3 and alpha 255 / 3 = 85; copies sit at 0, plus and minus 1, and
					// plus and minus 2 times the blur offset, the zero offset drawn twice.
					int r = (int) (l * drawEffect.Param.Z) + 1;
					byte a = (byte)(255 / r);
					for (int t = 0; t < r; ++t) {
						spriteBatch.Draw(layer.Texture,
						                 position + blurOffset * t,
						                 layer.Region,
						                 new Color(255,255,255, (int)a),
						                 rotation,
						                 layer.Origin,
						                 scale, 
						                 e, 
						                 1.0f - position.Y/Globals.ScreenResolution.VirtualHeight);
						spriteBatch.Draw(layer.Texture,
						                 position + blurOffset * -t,
						                 layer.Region,
						                 new Color(255,255,255, (int)a),
						                 rotation,
						                 layer.Origin,
						                 scale, 
						                 e, 
						                 1.0f - position.Y/Globals.ScreenResolution.VirtualHeight);
					}
				}
			}
			
			public void DrawZoomBlur(TimeSpan time, SpriteBatch spriteBatch, DrawSpriteEffect drawEffect, SpriteEffects effects, float x, float y, float sx, float sy, float rotation)
			{
				Vector2 position = new Vector2(x, y);
				Vector2 offset;
				offset.X = 0;
				offset.Y = 0;
				Vector2 scale = new Vector2 (sx, sy);
				for (int i = 0; i < Layers.Count; ++i)
				{
					Layer layer = Layers[i];
					double a = drawEffect.calcTimeLapse(time);
					SpriteEffects effects2 = effects ^ layer.Effects;
					// The t copies fade from alpha 255 toward 16 and move down by half of Param.X
					// per step. Example: Param.Y 3 at time lapse 1 gives t = 4; copy j = 2 has p =
					// 0.5, alpha (byte)(8 + 127.5) = 135 and offset.Y = Param.X.
					int t = (int) (a * drawEffect.Param.Y) + 1;
					for (int j = 0; j < t; ++j) 
					{
						float p = (float) j / (float) t;
						byte c = (byte) (16.0f * p + 255.0f * (1.0f - p));
						float f = j * drawEffect.Param.X;
						offset.X = 0.0f;
						offset.Y = f * 0.5f;
						spriteBatch.Draw(layer.Texture,
						                 position + offset,
						                 layer.Region,
						                 new Color(255,255,255, (int)c),
						                 rotation,
						                 layer.Origin,
						                 scale, 
						                 effects2, 
						                 1.0f - y/Globals.ScreenResolution.VirtualHeight);
					}
				}
			}
			
			public void Draw(TimeSpan time, SpriteBatch spriteBatch, DrawSpriteEffect drawEffect, SpriteEffects effects, float x, float y, float sx, float sy, float rotation)
			{
				// A null effect, type None, or any type without a case here falls through to one
				// plain draw per layer.
				if (drawEffect != null && drawEffect.Type != DrawSpriteEffect.EffectType.None)
				{
					switch(drawEffect.Type)
					{
					case DrawSpriteEffect.EffectType.MotionBlur:
						DrawMotionBlur(time, spriteBatch, drawEffect, effects, x, y, sx, sy, rotation);
						return;
					case DrawSpriteEffect.EffectType.ZoomBlur:
						DrawZoomBlur(time, spriteBatch, drawEffect, effects, x, y, sx, sy, rotation);
						return;
					}
				}
				// As in the blur paths, depth is 1 - y / VirtualHeight: y = 0 gives 1.0 and y =
				// VirtualHeight gives 0.
				Vector2 position = new Vector2(x, y);
				Vector2 scale = new Vector2 (sx, sy);
				for (int k = 0; k < Layers.Count; ++k)
				{
					Layer layer = Layers[k];
					SpriteEffects e =  effects ^ layer.Effects;
					spriteBatch.Draw(layer.Texture,
					                 position,
					                 layer.Region,
					                 Color.White,
					                 rotation,
					                 layer.Origin,
					                 scale, 
					                 e, 
					                 1.0f - position.Y/Globals.ScreenResolution.VirtualHeight);
				}
			}
		};
		
		/// <summary>
		/// Holds the settings of a GridFrames or FrameSequence element; FrameSequence never reads
		/// GridSize.
		/// </summary>
		private class GridFrames
		{
			public string Texture = "";
			public int StartFrame;
			public int NumFrames;
			public Vector2 GridSize = Vector2.Zero;
			public Vector2 Origin = Vector2.Zero;
		};
	};
}
