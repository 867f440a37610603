/*
 * Turns a wave-script string into a spawn event and places that event's enemies in a formation
 * around an origin rotation. Parse fills the public fields from semicolon-separated key/value
 * statements. Begin must run before Think, because it resets current. Cross is placed entirely
 * inside Begin; every other pattern places at most one enemy per Think call until current reaches
 * count, and Think returns the wait before the next call. Enemies come from a per-type pool shared
 * by all events: AllocEntity reuses or creates them, and FreeEntity takes them off the game's
 * spawned list and puts them back in the pool.
 */
using GameScript;
using Microsoft.Xna.Framework;
using ShooterGame;
using System;
using System.Collections.Generic;
using System.Threading;
using XmlLib;

namespace SpawnPattern
{
	/// <summary>
	/// One spawn instruction from a wave script, plus the static pool that all instructions draw
	/// enemies from.
	/// </summary>
	public class SpawnPatternEvent
	{
		/// <summary>
		/// Formation to use; Begin and Think both branch on it.
		/// </summary>
		public SpawnPattern pattern;

		/// <summary>
		/// Concrete entity type to create; it stays null when the script names a type that
		/// Type.GetType cannot resolve.
		/// </summary>
		public Type spawn;

		/// <summary>
		/// Index of the next enemy to place. Each placement increments it, and it doubles as the
		/// progress counter that stops Think at count.
		/// </summary>
		public int current;

		public int count;

		public Quaternion spawn_origin;

		/// <summary>
		/// Value Think returns after each call, used as the gap between placements.
		/// </summary>
		public float delaytime;

		/// <summary>
		/// Blend amount used by RegisterEntity: 0 replaces the entity's velocity rotation with
		/// identity, and 1 keeps its own.
		/// </summary>
		public float velocity;

		/// <summary>
		/// Pooled, currently unused entities keyed by their exact runtime type. The dictionary is
		/// also the lock object for every pool access.
		/// </summary>
		internal static Dictionary<Type, List<Entity>> freeList = new Dictionary<Type, List<Entity>>();

		/// <summary>
		/// Defaults used for any key the script leaves out: a random pattern, no count, a 0.1 delay
		/// and a velocity blend of 0.
		/// </summary>
		public SpawnPatternEvent()
		{
			this.pattern = SpawnPattern.Random;
			this.spawn = null;
			this.current = (this.count = 0);
			this.spawn_origin = Quaternion.Identity;
			this.delaytime = 0.1f;
			this.velocity = 0f;
		}

		/// <summary>
		/// Returns an array holding only the non-empty entries, in their original order. Splitting
		/// on several separators leaves empty strings between adjacent separators, for example
		/// "count = 8" split on ' ' and '='.
		/// </summary>
		public static string[] StripEmptyStrings(string[] values)
		{
			List<string> list = new List<string>();
			for (int i = 0; i < values.Length; i++)
			{
				if (values[i] != "")
				{
					list.Add(values[i]);
				}
			}
			Array.Resize<string>(ref values, list.Count);
			list.CopyTo(values);
			return values;
		}

		/// <summary>
		/// Builds an event from text such as "spawn=Random Any; pattern=Circle; count=Random 2;
		/// delaytime=0.2". Statements are split on ';', and each one is tokenised on commas,
		/// whitespace and '='. Statements with fewer than two tokens, or with an unknown key, are
		/// ignored.
		/// </summary>
		public static SpawnPatternEvent Parse(string value)
		{
			char[] separator = new char[]
			{
				',',
				' ',
				'\t',
				'\n',
				'\r',
				'='
			};
			SpawnPatternEvent result = new SpawnPatternEvent();
			// The named origins are evaluated once per Parse, so "Player" is the player's
			// orientation at parse time and "Random" is a single point shared by all enemies of
			// this event.
			Dictionary<string, Quaternion> origins = new Dictionary<string, Quaternion>();
			origins.Add("Player", Program.game.LocalPlayer.Origin);
			origins.Add("Identity", Quaternion.Identity);
			origins.Add("Random", GameUtil.GetRandomSpawnPoint());
			if (value != null && value != "")
			{
				string[] statements = value.Split(new char[]
				{
					';'
				});
				for (int i = 0; i < statements.Length; i++)
				{
					// tokens[0] is the key and tokens[1] onward are its arguments. The Random
					// forms of spawn, count and delaytime read further tokens, tokens[2] and
					// tokens[3].
					string[] tokens = SpawnPatternEvent.StripEmptyStrings(statements[i].Split(separator));
					if (tokens.Length >= 2)
					{
						if (XmlString.IStringCompare(tokens[0], "pattern") == 0)
						{
							// The enum name is matched without regard to case, and an unknown name
							// makes Enum.Parse throw.
							result.pattern = (SpawnPattern)Enum.Parse(typeof(SpawnPattern), tokens[1], true);
						}
						else if (XmlString.IStringCompare(tokens[0], "spawn") == 0)
						{
							result.spawn = null;
							if (XmlString.IStringCompare(tokens[1], "Random") == 0)
							{
								if (XmlString.IStringCompare(tokens[2], "Any") == 0)
								{
									// Picks a random key from one of the GameSpawn type tables.
									// The int value of each table entry is used below as that
									// type's count weight.
									result.spawn = DictionaryUtil<Type, int>.GetRandomKey(GameSpawn.AllEnemyTypes);
								}
								else if (XmlString.IStringCompare(tokens[2], "Boss") == 0)
								{
									result.spawn = DictionaryUtil<Type, int>.GetRandomKey(GameSpawn.BossEnemyTypes);
								}
								else
								{
									result.spawn = DictionaryUtil<Type, int>.GetRandomKey(GameSpawn.CommonEnemyTypes);
								}
							}
							else
							{
								// The type name is resolved within Program's namespace.
								result.spawn = System.Type.GetType(typeof(Program).Namespace + "." + tokens[1]);
							}
						}
						else if (XmlString.IStringCompare(tokens[0], "count") == 0)
						{
							// "count=Random" depends on spawn, so the spawn statement must come
							// earlier in the script; otherwise the else branch parses "Random" as
							// an integer.
							if (XmlString.IStringCompare(tokens[1], "Random") == 0 && result.spawn != null)
							{
								float maxScale = XmlString.StringToFloat(tokens[2]);
								// Scales with the wave number. For example, wave 5 with maxScale 2
								// gives 0.5, then Lerp(0.2, 2, 0.5) = 1.1. A type weight of 10
								// then gives maxCount 11, and Next(1, 11) yields 1 to 10 enemies.
								float waveScale = Math.Min(1f, GameSpawn.CurrentWave / 10f);
								waveScale = MathHelper.Lerp(0.1f * maxScale, maxScale, waveScale);
								int maxCount = (int)Math.Max(1f, GameSpawn.AllEnemyTypes[result.spawn] * waveScale);
								// Random.Next excludes its upper bound and returns 1 when maxCount
								// is 1, so at least one enemy is always requested.
								result.count = GameUtil.RANDOM.Next(1, maxCount);
							}
							else
							{
								result.count = int.Parse(tokens[1]);
							}
						}
						else if (XmlString.IStringCompare(tokens[0], "delaytime") == 0)
						{
							if (XmlString.IStringCompare(tokens[1], "Random") == 0)
							{
								float minDelay = XmlString.StringToFloat(tokens[2]);
								float maxDelay = XmlString.StringToFloat(tokens[3]);
								// Uniform value between the two given bounds.
								result.delaytime = (float)GameUtil.RANDOM.NextDouble() * (maxDelay - minDelay) + minDelay;
							}
							else
							{
								result.delaytime = XmlString.StringToFloat(tokens[1]);
							}
						}
						else if (XmlString.IStringCompare(tokens[0], "velocity") == 0)
						{
							result.velocity = XmlString.StringToFloat(tokens[1]);
						}
						else if (XmlString.IStringCompare(tokens[0], "origin") == 0)
						{
							// Only the Player, Identity and Random names exist; any other name
							// makes the dictionary indexer throw KeyNotFoundException.
							result.spawn_origin = origins[tokens[1]];
						}
					}
				}
			}
			return result;
		}

		public static Entity AllocEntity(Type type)
		{
			return SpawnPatternEvent.AllocEntity(type, false);
		}

		/// <summary>
		/// Pops a pooled instance of exactly this type, or creates and loads a new one when the
		/// pool is empty or ignoreFreeList is set. PrepareToDrop runs in both cases, outside the
		/// lock. Exceptions are only written to the debug trace, so the caller receives null when
		/// creation failed.
		/// </summary>
		public static Entity AllocEntity(Type type, bool ignoreFreeList)
		{
			Entity entity = null;
			try
			{
				List<Entity> list;
				lock (SpawnPatternEvent.freeList)
				{
					// Last in, first out: the most recently freed entity is reused first.
					if (!ignoreFreeList && SpawnPatternEvent.freeList.ContainsKey(type) && SpawnPatternEvent.freeList[type].Count > 0)
					{
						list = SpawnPatternEvent.freeList[type];
						entity = list[list.Count - 1];
						list.RemoveAt(list.Count - 1);
					}
					else
					{
						entity = (Activator.CreateInstance(type) as Entity);
						entity.LoadContent();
					}
				}
				entity.PrepareToDrop();
			}
			catch (Exception ex)
			{
				Highscores2.DebugTrace.WriteLine(string.Format("SpawnPatternEvent.AllocEntity() failed: {0}...", ex.ToString()));
			}
			return entity;
		}

		/// <summary>
		/// Returns an entity to its type's pool and removes it from the game's spawned list, all
		/// under the pool lock. A null argument does nothing.
		/// </summary>
		public static void FreeEntity(Entity ent)
		{
			if (ent != null)
			{
				Type type = ent.GetType();
				lock (SpawnPatternEvent.freeList)
				{
					if (!SpawnPatternEvent.freeList.ContainsKey(type))
					{
						SpawnPatternEvent.freeList.Add(type, new List<Entity>());
					}
					Program.game.SpawnedEntities.Remove(ent);
					SpawnPatternEvent.freeList[type].Add(ent);
				}
			}
		}

		/// <summary>
		/// Applies this event's velocity blend and adds the entity to the game's spawned list;
		/// every placement in Begin and Think goes through here.
		/// </summary>
		private void RegisterEntity(Entity ent)
		{
			ent.Velocity = Quaternion.Lerp(Quaternion.Identity, ent.Velocity, this.velocity);
			Program.game.SpawnedEntities.Add(ent);
		}

		/// <summary>
		/// Cross places everything at once and returns EXIT. All other patterns reset current and
		/// return THINK so that Think does the placing.
		/// </summary>
		public Pattern.EventState Begin()
		{
			switch (this.pattern)
			{
			case SpawnPattern.Cross:
			{
				// One enemy sits at the origin, then half of count lie along each of two
				// perpendicular arcs. For example, count 6 gives half 3 and angles -spread, 0 and
				// +spread on each axis. The zero angle is skipped because the centre is already
				// filled, so 5 enemies appear in total.
				int half = this.count / 2;
				Entity ent = SpawnPatternEvent.AllocEntity(this.spawn);
				ent.Spawn(this.spawn_origin);
				this.RegisterEntity(ent);
				float spread = half * ent.Bounds.Radius;
				// Arc width grows with the number of enemies and their bounding radius, capped at
				// a quarter turn.
				spread = Math.Min(spread / 2500f, MathHelper.PiOver2);
				this.current = 0;
				// With half at 1 or less, only the centre enemy is placed; the half > 1 test also
				// prevents a division by zero in half - 1.
				while (this.current < half && half > 1)
				{
					float angle = MathHelper.Lerp(-1f, 1f, (float)this.current / (float)(half - 1)) * spread;
					if (angle != 0f)
					{
						ent = SpawnPatternEvent.AllocEntity(this.spawn);
						Quaternion rhs = Quaternion.CreateFromAxisAngle(Vector3.UnitY, angle);
						ent.Spawn(this.spawn_origin * rhs);
						this.RegisterEntity(ent);
					}
					this.current++;
				}
				this.current = 0;
				// Second arm: the same angles, now rotated about the X axis instead of Y.
				while (this.current < half && half > 1)
				{
					float angle = MathHelper.Lerp(-1f, 1f, (float)this.current / (float)(half - 1)) * spread;
					if (angle != 0f)
					{
						ent = SpawnPatternEvent.AllocEntity(this.spawn);
						Quaternion rhs = Quaternion.CreateFromAxisAngle(Vector3.UnitX, angle);
						ent.Spawn(this.spawn_origin * rhs);
						this.RegisterEntity(ent);
					}
					this.current++;
				}
				return Pattern.EventState.EXIT;
			}
			default:
				this.current = 0;
				return Pattern.EventState.THINK;
			}
		}

		/// <summary>
		/// Each call places at most one enemy. After count placements, the non-cross patterns keep
		/// returning delaytime without spawning. Cross, or any unhandled pattern, returns -1.
		/// </summary>
		public float Think()
		{
			switch (this.pattern)
			{
			case SpawnPattern.Random:
				if (this.current < this.count)
				{
					Entity entity = SpawnPatternEvent.AllocEntity(this.spawn);
					entity.Spawn(GameUtil.GetRandomSpawnPoint());
					this.RegisterEntity(entity);
					this.current++;
				}
				return this.delaytime;
			case SpawnPattern.Circle:
			{
				if (this.current < this.count)
				{
					Entity entity = SpawnPatternEvent.AllocEntity(this.spawn);
					// Spreads placements evenly over a full turn. For example, count 4 gives
					// angles 0, π/2, π and 3π/2.
					float angle = (float)this.current / (float)this.count * MathHelper.TwoPi;
					Quaternion rhs = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, angle);
					float radius = this.count * entity.NonScaledBoundings.Radius;
					radius = Math.Min(radius / 2500f, MathHelper.PiOver2);
					// Rotates the vector (radius, 0, 0) about Z and uses its X and Y as yaw and
					// pitch. The count-4 example gives (r,0), (0,r), (-r,0) and (0,-r), a ring
					// around the origin.
					Vector3 offset = Vector3.Transform(new Vector3(radius, 0f, 0f), rhs);
					entity.Spawn(this.spawn_origin * Quaternion.CreateFromYawPitchRoll(offset.X, offset.Y, 0f));
					this.RegisterEntity(entity);
					this.current++;
				}
				return this.delaytime;
			}
			case SpawnPattern.Spiral:
				if (this.current < this.count)
				{
					float angle = (float)this.current / (float)this.count * MathHelper.TwoPi;
					Quaternion rhs = Quaternion.CreateFromAxisAngle(Vector3.UnitY, angle);
					Entity entity = SpawnPatternEvent.AllocEntity(this.spawn);
					// Same size rule as Circle, but count is divided by 8, giving a tighter
					// radius.
					float radius = this.count / 8f * entity.NonScaledBoundings.Radius;
					radius = Math.Min(radius / 2500f, MathHelper.PiOver2);
					// The offset turns eight times faster than the Y rotation, so successive
					// enemies wind around a sweeping centre line.
					Quaternion twist = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, angle * 8f);
					Vector3 offset = Vector3.Transform(new Vector3(radius, 0f, 0f), twist);
					twist = Quaternion.CreateFromYawPitchRoll(offset.X, offset.Y, 0f);
					entity.Spawn(this.spawn_origin * rhs * twist);
					this.RegisterEntity(entity);
					this.current++;
				}
				return this.delaytime;
			case SpawnPattern.AxisX:
			{
				if (this.current < this.count)
				{
					Entity entity = SpawnPatternEvent.AllocEntity(this.spawn);
					float angle = (float)this.current / (float)this.count * MathHelper.TwoPi;
					// Sweeps yaw alone through a full turn.
					Quaternion rhs = Quaternion.CreateFromYawPitchRoll(angle, 0f, 0f);
					entity.Spawn(this.spawn_origin * rhs);
					this.RegisterEntity(entity);
					this.current++;
				}
				return this.delaytime;
			}
			case SpawnPattern.AxisY:
			{
				if (this.current < this.count)
				{
					Entity entity = SpawnPatternEvent.AllocEntity(this.spawn);
					float angle = (float)this.current / (float)this.count * MathHelper.TwoPi;
					// A fixed quarter-turn yaw, then a full sweep of pitch.
					Quaternion rhs = Quaternion.CreateFromYawPitchRoll(MathHelper.PiOver2, angle, 0f);
					entity.Spawn(this.spawn_origin * rhs);
					this.RegisterEntity(entity);
					this.current++;
				}
				return this.delaytime;
			}
			case SpawnPattern.AxisZ:
			{
				if (this.current < this.count)
				{
					Entity entity = SpawnPatternEvent.AllocEntity(this.spawn);
					float angle = (float)this.current / (float)this.count * MathHelper.TwoPi;
					// Sweeps pitch alone, with no yaw.
					Quaternion rhs = Quaternion.CreateFromYawPitchRoll(0f, angle, 0f);
					entity.Spawn(this.spawn_origin * rhs);
					this.RegisterEntity(entity);
					this.current++;
				}
				return this.delaytime;
			}
			}
			return -1f;
		}
	}
}
