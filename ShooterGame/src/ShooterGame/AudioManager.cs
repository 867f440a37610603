#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
#endregion

namespace ShooterGame
{
	/// <summary>
	/// A game component that provides audio support using a Cues system
	/// </summary>
	public class AudioManager : GameComponent
	{
		// Not really a singleton pattern, but only one is ever created
		private static AudioManager audioManager;
		
		// Managed or referenced objects
		private AudioEngine audioEngine;
		private SoundBank soundBank;
		private WaveBank waveBank;
		// The currently playing music, if anything
		private Cue musicCue;
		
		// Sounds that are currently active
		Dictionary<string, List<Cue>> activeSounds = new Dictionary<string,List<Cue>>();
		Dictionary<string, List<SoundEffectInstance>> activeSoundEffects = new Dictionary<string, List<SoundEffectInstance>>();
		// Stack for storing previous music for pop to return to
		Stack<string> musicCueNameStack = new Stack<string>();
		// Paused state of the music
		bool musicIsPaused = false;

		/// <summary>
		/// Load the audio manager
		/// </summary>
		/// <param name="game"></param>
		/// <param name="settingsFile"></param>
		/// <param name="waveBankFile"></param>
		/// <param name="soundBankFile"></param>
		private AudioManager(Game game, string settingsFile, string waveBankFile, string soundBankFile)
			: base(game)
		{
			try
			{
				audioEngine = new AudioEngine(settingsFile);
                waveBank = new WaveBank(audioEngine, waveBankFile);
                soundBank = new SoundBank(audioEngine, soundBankFile);
			}
			catch (NoAudioHardwareException)
			{
				// No audio card - fail quietly
				audioEngine = null;
				waveBank = null;
				soundBank = null;
			}
		}
		
		/// <summary>
		/// Helper to initialize the audio manager
		/// </summary>
        public static void Initialize(Game game, string settingsFile, string waveBankFile, string soundBankFile)
        {
            settingsFile = "Content\\Audio\\" + settingsFile;
            soundBankFile = "Content\\Audio\\" + soundBankFile;
            waveBankFile = "Content\\Audio\\" + waveBankFile;
            audioManager = new AudioManager(game, settingsFile, waveBankFile, soundBankFile);
            if (game != null)
            {
                game.Components.Add(audioManager);
            }
        }
		
		/// <summary>
		/// Get a cue to play it
		/// </summary>
		public static Cue GetCue(string cueName)
		{
			if ((string.IsNullOrEmpty(cueName)) || (audioManager == null) || (audioManager.audioEngine == null) || (audioManager.soundBank == null) || (audioManager.waveBank == null))
			{
				return null;
			}
			
			return audioManager.soundBank.GetCue(cueName);
		}

		/// <summary>
		/// Helper to start a cue and queue it in activeSounds
		/// </summary>
		/// <returns></returns>
		private static Cue StartActiveCue(string cueName)
		{
			Cue cue = audioManager.soundBank.GetCue(cueName);
			if (cue != null)
			{
				if (!audioManager.activeSounds.ContainsKey(cueName))
				{
					audioManager.activeSounds[cueName] = new List<Cue>();
				}
				audioManager.activeSounds[cueName].Add(cue);
				cue.Play();
			}
			return cue;
		}

		/// <summary>
		/// Helper to remove active sounds in the active sounds queue and stop them
		/// </summary>
		private static void StopActiveCue(string cueName, AudioStopOptions option)
		{
			if (audioManager.activeSounds.ContainsKey(cueName))
			{
				List<Cue> cues = audioManager.activeSounds[cueName];
				while (cues.Count > 0)
				{
					Cue cue = cues[cues.Count - 1];
					cues.RemoveAt(cues.Count - 1);
					cue.Stop(option);
				}
			}
		}

		public static bool HasActiveCue(string cueName)
		{
			if (audioManager.activeSounds.ContainsKey(cueName))
			{
				return (audioManager.activeSounds[cueName].Count > 0);
			}
			else if (audioManager.activeSoundEffects.ContainsKey(cueName))
			{
				return (audioManager.activeSoundEffects[cueName].Count > 0);
			}
			return false;
		}

		/// <summary>
		/// Play a cue
		/// </summary>
		public static Cue PlayCue(string cueName)
		{
			return PlayCue(cueName, true);
		}
		public static Cue PlayCue(string cueName, bool allowDuplicates)
		{
			if ((cueName == null) || (cueName == string.Empty))
			{
				return null;
			}

			if ((audioManager != null) && (audioManager.audioEngine != null) && (audioManager.soundBank != null) && (audioManager.waveBank != null))
			{
				try
				{
					if (!allowDuplicates)
					{
						if (audioManager.activeSounds.ContainsKey(cueName))
						{
							List<Cue> cues = audioManager.activeSounds[cueName];
							if (cues.Count > 0)
							{
								return cues[0];
							}
						}
					}
					return StartActiveCue(cueName);
				}
				catch (InvalidOperationException inv)
				{
					Console.WriteLine(inv.ToString());
				}
			}
			return null;
		}
		
		/// <summary>
		/// Stop the given cue
		/// </summary>
		public static void StopCue(string cueName)
		{
			StopActiveCue(cueName, AudioStopOptions.AsAuthored);
		}
		
		/// <summary>
		/// Stop all sounds
		/// </summary>
		public static void StopAllSounds()
		{
			if ((audioManager != null) && (audioManager.audioEngine != null) && (audioManager.soundBank != null) && (audioManager.waveBank != null))
			{
				try
				{
					foreach (string cueName in audioManager.activeSounds.Keys)
					{
						List<Cue> cues = audioManager.activeSounds[cueName];
						foreach (Cue cue in cues)
						{
							cue.Stop(AudioStopOptions.AsAuthored);
						}
					}
					foreach (string soundName in audioManager.activeSoundEffects.Keys)
					{
						List<SoundEffectInstance> instances = audioManager.activeSoundEffects[soundName];
						foreach (SoundEffectInstance instance in instances)
						{
							instance.Stop();
						}
					}
				}
				catch (InvalidOperationException inv)
				{
					Console.WriteLine(inv.ToString());
				}
				audioManager.activeSounds.Clear();
				audioManager.activeSoundEffects.Clear();
			}
		}
		
		/// <summary>
		/// Create and play the cue for the given music.
		/// </summary>
		public static void PlayMusic(string cueName)
		{
			if (audioManager != null)
			{
				audioManager.musicCueNameStack.Clear();
				PushMusic(cueName);
			}
		}

		/// <summary>
		/// Return the currently active music cue, if any
		/// </summary>
		public static Cue GetActiveMusicCue()
		{
			return audioManager.musicCue;
		}

		public static void SetMusicVolume(float volume)
		{
			SetCatagoryVolume("Music", volume);
		}
		public static void SetCatagoryVolume(string name, float volume)
		{
			if ((audioManager != null) && (audioManager.audioEngine != null))
			{
				audioManager.audioEngine.GetCategory(name).SetVolume(volume);
			}
		}

		/// <summary>
		/// Push another piece of music on the stack and play it
		/// </summary>
		public static void PushMusic(string cueName)
		{
			if ((audioManager != null) && (audioManager.audioEngine != null) && (audioManager.soundBank != null) && (audioManager.waveBank != null))
			{
				audioManager.musicCueNameStack.Push(cueName);
				if ((audioManager.musicCue == null) || (audioManager.musicCue.Name != cueName))
				{
					if (audioManager.musicCue != null)
					{
						audioManager.musicCue.Stop(AudioStopOptions.AsAuthored);
						audioManager.musicCue = null;
					}
					audioManager.musicCue = GetCue(cueName);
					if (audioManager.musicCue != null)
					{
						audioManager.musicCue.Play();
					}
				}
			}
		}

		/// <summary>
		/// Pop a piece of music off the stack and play whatever is now on the top of the stack, if anything
		/// </summary>
		public static void PopMusic()
		{
			if ((audioManager != null) && (audioManager.audioEngine != null) && (audioManager.soundBank != null) && (audioManager.waveBank != null))
			{
				string nextCueName = null;
				if (audioManager.musicCueNameStack.Count > 0)
				{
					audioManager.musicCueNameStack.Pop();
					if (audioManager.musicCueNameStack.Count > 0)
					{
						nextCueName = audioManager.musicCueNameStack.Peek();
					}
				}
				if ((audioManager.musicCue == null) || (audioManager.musicCue.Name != nextCueName))
				{
					if (audioManager.musicCue != null)
					{
						audioManager.musicCue.Stop(AudioStopOptions.AsAuthored);
						audioManager.musicCue = null;
					}
					if (!string.IsNullOrEmpty(nextCueName))
					{
						audioManager.musicCue = GetCue(nextCueName);
						if (audioManager.musicCue != null)
						{
							audioManager.musicCue.Play();
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Stop the currently playing music, whatever it is.
		/// </summary>
		public static void StopMusic()
		{
			if (audioManager != null)
			{
				audioManager.musicCueNameStack.Clear();
				if (audioManager.musicCue != null)
				{
					audioManager.musicCue.Stop(AudioStopOptions.AsAuthored);
					audioManager.musicCue = null;
				}
			}
		}
		
		/// <summary>
		/// Play a sound effect by name. The option to disallow duplicates lets
		/// the user choose whether the same sound can be played simultaneously.
		/// </summary>
		/// <returns></returns>
		public static SoundEffectInstance PlaySoundEffect(string name, bool allowDuplicates)
		{
			if ((name == null) || (name == string.Empty))
			{
				return null;
			}
			
			if ((audioManager != null) && (audioManager.audioEngine != null) && (audioManager.soundBank != null) && (audioManager.waveBank != null))
			{
				try
				{
					if (!allowDuplicates)
					{
						if (audioManager.activeSoundEffects.ContainsKey(name))
						{
							List<SoundEffectInstance> instances = audioManager.activeSoundEffects[name];
							if (instances.Count > 0)
							{
								return instances[0];
							}
						}
					}
					SoundEffect effect = ContentAssembly.ThreadSafeContentManager.LoadContent<SoundEffect>(name);
					if (effect != null)
					{
						SoundEffectInstance instance = effect.CreateInstance();
						instance.Play();
						if (!audioManager.activeSoundEffects.ContainsKey(name))
						{
							audioManager.activeSoundEffects[name] = new List<SoundEffectInstance>();
						}
						audioManager.activeSoundEffects[name].Add(instance);
						return instance;
					}
				}
				catch (InvalidOperationException inv)
				{
					Console.WriteLine(inv.ToString());
				}
			}
			return null;
		}
		
		/// <summary>
		/// Stop a sound effect by name
		/// </summary>
		public static void StopSoundEffect(string name)
		{
			if (audioManager.activeSoundEffects.ContainsKey(name))
			{
				List<SoundEffectInstance> effects = audioManager.activeSoundEffects[name];
				while (effects.Count > 0)
				{
					SoundEffectInstance instance = effects[effects.Count - 1];
					effects.RemoveAt(effects.Count - 1);
					instance.Stop();
				}
			}
		}

		/// <summary>
		/// Fetch the duration of a sound effect by name
		/// </summary>
		public static float GetSoundEffectDuration(string name)
		{
			SoundEffect effect = ContentAssembly.ThreadSafeContentManager.LoadContent<SoundEffect>(name);
			if (effect != null)
			{
				return (float)effect.Duration.TotalSeconds;
			}
			return 0;
		}
		
		/// <summary>
		/// Pause all music that's playing and freeze the state - not consolidated because
		/// sounds need to be handled differently
		/// </summary>
		public static void PauseMusic()
		{
			if (audioManager.musicCue != null)
			{
				try
				{
					audioManager.musicCue.Pause();
					audioManager.musicIsPaused = true;
				}
				catch (Exception)
				{
					// Ignore
				}
			}
		}

		/// <summary>
		/// Pause ALL cues
		/// </summary>
		public static void PauseAllCues()
		{
			PauseMusic();
			try
			{
				foreach (string cueName in audioManager.activeSounds.Keys)
				{
					List<Cue> cues = audioManager.activeSounds[cueName];
					for (int i = cues.Count - 1; i >= 0; --i)
					{
						if (!cues[i].IsStopped)
						{
							cues[i].Pause();
						}
					}
				}
				foreach (string soundName in audioManager.activeSoundEffects.Keys)
				{
					List<SoundEffectInstance> instances = audioManager.activeSoundEffects[soundName];
					for (int i = instances.Count - 1; i >= 0; --i)
					{
						if (instances[i].State != SoundState.Stopped)
						{
							instances[i].Pause();
						}
					}
				}
			}
			catch (Exception)
			{
				// Ignore
			}
		}
		
		/// <summary>
		/// Resume all paused music
		/// </summary>
		public static void ResumeMusic()
		{
			if (audioManager.musicCue != null)
			{
				try
				{
					audioManager.musicCue.Resume();
					audioManager.musicIsPaused = false;
				}
				catch (Exception)
				{
					// Ignore
				}
			}
		}

		/// <summary>
		/// Resume everything that's paused
		/// </summary>
		public static void ResumeAllCues()
		{
            if (Program.game.NotInFocus || Program.game.ScreenManager.HasPauseScreen())
            {
                return;
            }
            ResumeMusic();
			try
			{
				foreach (string cueName in audioManager.activeSounds.Keys)
				{
					List<Cue> cues = audioManager.activeSounds[cueName];
					for (int i = cues.Count - 1; i >= 0; --i)
					{
						if (cues[i].IsPaused)
						{
							cues[i].Resume();
						}
					}
				}
				foreach (string soundName in audioManager.activeSoundEffects.Keys)
				{
					List<SoundEffectInstance> instances = audioManager.activeSoundEffects[soundName];
					for (int i = instances.Count - 1; i >= 0; --i)
					{
						if (instances[i].State == SoundState.Paused)
						{
							instances[i].Resume();
						}
					}
				}
			}
			catch (Exception)
			{
				// Ignore
			}
		}
		
		/// <summary>
		/// Update the GameComponent and remove cues that are no longer being played.
		/// </summary>
		public override void Update(GameTime gameTime)
		{
			bool isPaused = Program.game.NotInFocus;
            bool isMenu = Program.game.ScreenManager.HasPauseScreen();
			try
			{
				if (audioEngine != null)
				{
					audioEngine.Update();
				}
				if ((musicCue != null) && !isMenu && !musicIsPaused)
				{
					if (isPaused && musicCue.IsPlaying)
					{
						musicCue.Pause();
					}
					else if (!isPaused && musicCue.IsPaused)
					{
						musicCue.Resume();
					}
				}
				foreach (string cueName in audioManager.activeSounds.Keys)
				{
					List<Cue> cues = activeSounds[cueName];
					for (int i = cues.Count - 1; i >= 0; --i)
					{
						if (cues[i].IsStopped)
						{
							cues.RemoveAt(i);
						}
						else if (!isMenu && isPaused == true && cues[i].IsPlaying)
						{
							cues[i].Pause();
						}
						else if (!isMenu && isPaused == false && cues[i].IsPaused)
						{
							cues[i].Resume();
						}
					}
				}
				foreach (string soundName in audioManager.activeSoundEffects.Keys)
				{
					List<SoundEffectInstance> instances = activeSoundEffects[soundName];
					for (int i = instances.Count - 1; i >= 0; --i)
					{
						if (instances[i].State == SoundState.Stopped)
						{
							instances[i].Dispose();
							instances.RemoveAt(i);
						}
						else if (!isMenu && isPaused == true && instances[i].State == SoundState.Playing)
						{
							instances[i].Pause();
						}
						else if (!isMenu && isPaused == false && instances[i].State == SoundState.Paused)
						{
							instances[i].Resume();
						}
					}
				}
			}
			catch (Exception)
			{
			}
			base.Update(gameTime);
		}
		
		/// <summary>
		/// Dispose of the resources
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					StopMusic();
					StopAllSounds();
                    
					if(soundBank != null)
					{
                        soundBank.Dispose();
						soundBank = null;
					}
					if(waveBank != null)
					{
                        waveBank.Dispose();
						waveBank = null;
					}
					if (audioEngine != null)
					{
						audioEngine.Dispose();
						audioEngine = null;
					}
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
	}
}
