/*
 * Plays one named animation from a list of AnimatedSprites. StartAnim selects it and resets the
 * clock, Update turns elapsed time into a frame index, and Draw passes both the frame and the
 * running time, which also drives any sprite effect. Initialize must supply the list before
 * StartAnim is called.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XmlLib;
using ContentAssembly;

namespace ShooterGame
{
	public class SpriteAnimControl
	{
		int currentAnim;
		int currentFrame;
		TimeSpan animationTime; 
		public List<AnimatedSprite> Animations {get; set;}
		public float ScaleX { get; set; }
		public float ScaleY { get; set; }
		public float Rotation { get; set; }

		public SpriteAnimControl()
		{
			ScaleX = ScaleY = 0.0f;
			currentAnim = -1;
			animationTime = TimeSpan.Zero;
		}

		private int FindAnimation(string animName)
		{
			for (int i = 0; i < Animations.Count; ++i)
				if (Animations [i].Name == animName)
					return i;
			return -1;
		}

		public void StartAnim(string animName)
		{
			currentAnim = FindAnimation (animName);
			// An unknown name leaves currentAnim at -1, so Update and Draw do nothing.
			if (currentAnim < 0)
				return;
			animationTime = TimeSpan.Zero;
			currentFrame = 0;
		}

		public void Update(TimeSpan elapsedGameTime)
		{
			if (currentAnim < 0)
				return;
			int frameCount = Animations[currentAnim].Frames.Count;
			bool looping = Animations[currentAnim].Looping;
			float framerate = Animations[currentAnim].Framerate;
			// Empty animations keep the clock still. Otherwise the frame is floor(seconds *
			// framerate): at 15 fps after 0.5 s it is 7, which wraps to 3 with 4 looping frames or
			// clamps to 3 when not looping.
			if (frameCount <= 0)
				return;
			//advance timer
			animationTime += elapsedGameTime;
			//retrieve current frame
			currentFrame = (int)(animationTime.TotalSeconds * framerate);
			//loop if necessary
			if (looping)
			{
				currentFrame %= frameCount;
			}
			else
			{
				//clamp frame num
				if (currentFrame >= frameCount)
					currentFrame = frameCount - 1;
				if (currentFrame < 0)
					currentFrame = 0;
			}
		}
		
		public void Draw(SpriteBatch spriteBatch, SpriteEffects effects, float x, float y)
		{
			if (currentAnim < 0)
				return;
			Animations[currentAnim].Draw(animationTime, currentFrame, spriteBatch, effects, x, y, ScaleX, ScaleY, Rotation);
		}

		public void Initialize(List<AnimatedSprite> anims)
		{
			Animations = anims;
		}

		public bool Load(string name)
		{
			return false;
		}
	}
}
