/*
 * Drives gamepad vibration for one player as a rumble that fades linearly from a starting strength
 * to zero over a set time. RumbleController starts a rumble and merges it with any rumble already
 * running. Update must be called every frame to advance the timer and send the faded strengths.
 * Progress is tracked in whole milliseconds.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ShooterGame
{
	/// <summary>
	/// Helper class for rumbling the gamepad.
	/// </summary>
	internal class RumbleHelper
	{
		/// <summary>
		/// The controller that was last rumbled. Update keeps sending vibration to it, including
		/// zeros after the rumble has ended.
		/// </summary>
		private  PlayerIndex				mPlayer;

		private float	mLeftMotor;
		private float	mRightMotor;

		/// <summary>
		/// Milliseconds elapsed out of mLifeTime. Both start at 0, so a new helper reports no
		/// rumble.
		/// </summary>
		private int		mCurrentTime;
		private int		mLifeTime;


		public RumbleHelper()
		{
        }

		public bool IsRumbling()
		{
			// Update clamps mCurrentTime to mLifeTime, so the two become equal exactly when the
			// fade finishes.
			return mCurrentTime != mLifeTime;
		}

		/// <summary>
		/// Rumbles a controller with specified intensity for specified time.
		/// Overlaps with an already rumbling controller by either extending
		/// the time or increasing the intensity of the rumble.
		/// </summary>
		/// <param name="playerIndex">Player index to sway.</param>
		/// <param name="leftMotor">Intensity of left motor</param>
		/// <param name="rightMotor">Intensity of right motor</param>
		/// <param name="milliseconds">Duration of rumble in milliseconds</param>
		public  void RumbleController(PlayerIndex playerIndex, float leftMotor,  float rightMotor, int milliseconds)
		{
			// When a rumble is still running, each motor takes the larger of the new strength and
			// the old strength faded so far. For example, an old strength of 1.0 at 300 of 1000 ms
			// is now 0.7, so a new request of 0.5 becomes 0.7.
			if (mCurrentTime < mLifeTime)
			{
				float leftMotorCurrent = MathHelper.Lerp(mLeftMotor, 0, (float) mCurrentTime / (float) mLifeTime);
				float rightMotorCurrent = MathHelper.Lerp(mRightMotor, 0, (float) mCurrentTime / (float) mLifeTime);

				leftMotor = Math.Max(leftMotor, leftMotorCurrent);
				rightMotor = Math.Max(rightMotor, rightMotorCurrent);

				// The remaining old time (700 ms in the example above) wins over a shorter new
				// duration. The merged rumble then restarts its fade from these values.
				milliseconds = Math.Max(mLifeTime - mCurrentTime, milliseconds);
			}

			mLeftMotor = leftMotor;
			mRightMotor = rightMotor;
			mLifeTime = milliseconds;
			mCurrentTime = 0;
			mPlayer = playerIndex;

			GamePad.SetVibration(mPlayer, leftMotor, rightMotor);
		}

		/// <summary>
		/// Updates the rumble state.
		/// </summary>
		/// <param name="frametime">Elapsed time</param>
		public void Update(float frametime)
		{
			float currentLeftMotor, currentRightMotor;
			currentLeftMotor = currentRightMotor = 0.0f;

			if (mCurrentTime < mLifeTime)
			{
				// Frame time is truncated to whole milliseconds and capped at the lifetime, so the
				// fade fraction below never goes past 1.
				mCurrentTime = Math.Min(mCurrentTime + (int)(frametime * 1000), mLifeTime);

				currentLeftMotor = MathHelper.Lerp(mLeftMotor, 0, (float) mCurrentTime / (float) mLifeTime);
				currentRightMotor = MathHelper.Lerp(mRightMotor, 0, (float) mCurrentTime / (float) mLifeTime);
			}
        
			// This is sent every call. Once the rumble has ended, it writes zeros, which keeps the
			// motors off.
			GamePad.SetVibration(mPlayer, currentLeftMotor, currentRightMotor);
		}
	}
}
