/*
 * Drives the player ship each frame: Think runs UpdatePhysics (read input, fire, spend energy,
 * move, collide), then the timers, the HUD, regeneration and the particle emitters. Position is
 * held as the rotation quaternion Origin, and movement multiplies it by a small per-frame
 * rotation. Extend is one shared energy pool: scoring fills it through AddRawExperience, while
 * overclocked shots, bombs, boosts and the shield spend it, at costs that upgrade perks lower.
 * Killed takes a life. While Health stays at zero, EvaluateControls counts up a respawn timer and
 * then either calls Respawn or ends the session when no lives remain.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Particle3D;
using ContentAssembly;
using Collision;

namespace ShooterGame
{
	public class Player : AnimatedEntity
	{
		/// <summary>
		/// Selects which controller is read for input and which one rumbles.
		/// </summary>
		public PlayerIndex PlayerNum
		{
			get;
			set;
		}

		/// <summary>
		/// Floored at zero by Killed. A respawn attempt with zero lives ends the session.
		/// </summary>
		public int Lives
		{
			get;
			set;
		}

		/// <summary>
		/// Energy pool. The code here keeps it between 0 and MAX_EXTEND: gains are clamped, and
		/// spending only happens when the full cost is available.
		/// </summary>
		public int Extend
		{
			get;
			set;
		}

		/// <summary>
		/// IsInteractable already excludes invulnerability. Boosting additionally makes the player
		/// immune here.
		/// </summary>
		public bool CanDamage
		{
			get
			{
				return IsInteractable && boostTimer <= 0f && invulnerableTime <= 0f;
			}
		}

		public bool ShieldActive
		{
			get
			{
				return shieldTimer > 0f;
			}
		}


		private ContentAssembly.AnimatedModel bubbleShield = new AnimatedModel();
		private BoundingSphere shieldBounds = new BoundingSphere(Vector3.Zero, SHIELD_RADIUS);

		/// <summary>
		/// A dead or invulnerable player drops out of other entities' interaction checks, such as
		/// the IsInteractable test in CheckCollisions.
		/// </summary>
		public override bool IsInteractable
		{
			get
			{
				return base.IsInteractable && Health > 0 && invulnerableTime <= 0f;
			} 
		}

		private int highscore;
		public int Highscore
		{
			get
			{
				return highscore;
			}
		}

		/// <summary>
		/// Best local table score, refreshed on each Respawn and only passed to the HUD.
		/// </summary>
		int highestTableScore;

		public enum PointType
		{
			TYPE_PICKUP = 0,
			TYPE_ASTEROID,
			TYPE_ASTEROID_CLUSTER,
			TYPE_SPACEJUNK,
			TYPE_ENEMY_HUNTER,
			TYPE_NUMTYPES
		};

		public const float PM_MOVESPEED = 1f;
		private const float PM_BOOSTSPEED = 2f;
		private const float PM_BULLETSPEED = 1.5f;

		/// <summary>
		/// Cap on Extend. The HUD shows Extend as a fraction of this value.
		/// </summary>
		private const int MAX_EXTEND = 1000;

		/// <summary>
		/// Base costs before perk reduction. The ExtendCost properties scale each one by 1 down to
		/// 0.5. BOMB_EXTEND is also used as a 500 ms rumble duration.
		/// </summary>
		private const int BOMB_EXTEND = 500;
		private const int SPEEDBOOST_EXTEND = 333;
		private const int SHIELD_EXTEND = 1000;
		private const int OVERCLOCK_EXTEND = 10;

		/// <summary>
		/// After 3 s dead, any key respawns. At 10 s the respawn is forced.
		/// </summary>
		private const float MIN_RESPAWN_TIME = 3f;
		private const float MAX_RESPAWN_TIME = 10f;

		/// <summary>
		/// Used as the emitter size argument and as the angular step, in degrees, between weapon
		/// barrels.
		/// </summary>
		private const float PM_MAXROLL = 20f;
		/// <summary>
		/// Radius used to push obstacles away when a boost ends.
		/// </summary>
		private const float SHIELD_RADIUS = 1000f;
		/// <summary>
		/// comboChainTime counts down the 2 s window for chaining contact kills. Total and count
		/// feed FlushComboChain.
		/// </summary>
		private float comboChainTime = 0;
		private int comboChainTotal = 0;
		private int comboChainCount = 0;
		private float boostTimer = 0;
		private float regenTimer = 0;
		/// <summary>
		/// Starts true, so a player whose Health is zero before SetSpawnDefaults has run respawns
		/// on the first evaluated frame.
		/// </summary>
		private bool forceRespawn = true;
		private float respawnTimer = 0;
		private float weaponFireTime = 0;
		private float invulnerableTime = 0;
		private float shieldTimer = 0;
		private float energyMaxTimer = 0;
		/// <summary>
		/// Kept one frame apart so that button presses are detected on their rising edge only.
		/// </summary>
		private InputManager.usercmd_t prevcmd;
		private InputManager.usercmd_t usercmd;
		private ParticleEmitter trailEmitter;
		private ParticleEmitter boostEmitter;


		private static Quaternion DEFAULT_ORIGIN = Quaternion.Identity;

		/// <summary>
		/// One effect serves both the invulnerability flash and the shield overlay. Draw rewrites
		/// its colour and alpha before each use.
		/// </summary>
		private Effect invulernableEffect;

		/// <summary>
		/// Both emitters start disabled. MovePlayer turns on the trail only while moving, and
		/// UpdateTimers turns on the boost emitter only while boostTimer is positive.
		/// </summary>
		public Player()
			: base()
		{
			Team = EntityTeam.TEAM_PLAYER;
			Origin = DEFAULT_ORIGIN;

			Lives = 0;
			Extend = 0;

			highscore = 0;
			comboChainTotal = 0;
			comboChainCount = 0;
			comboChainTime = 0f;
			boostTimer = 0f;
			regenTimer = 0f;
			weaponFireTime = 0f;
			forceRespawn = true;
			weaponFireTime = 0f;
			shieldTimer = 0f;
			energyMaxTimer = 0f;

			LoadModel("Models/Characters/Player");

			invulernableEffect = ThreadSafeContentManager.LoadContent<Effect>("Shaders/BasicEffect");
			invulernableEffect.CurrentTechnique = invulernableEffect.Techniques["Ambient"];
			invulernableEffect.Parameters["Texture"].SetValue(ThreadSafeContentManager.White);
			invulernableEffect.Parameters["DiffuseColor"].SetValue(Vector3.Zero);
			invulernableEffect.Parameters["Alpha"].SetValue(1f);

			trailEmitter = new ParticleEmitter(PM_MAXROLL, Vector3.Zero);
			trailEmitter.AddParticleSystem(ParticleManager.GetParticleSystem("Particles/PlayerTrail"));
			trailEmitter.Enabled = false;

			boostEmitter = new SphereParticleEmitter(PM_MAXROLL);
			boostEmitter.AddParticleSystem(ParticleManager.GetParticleSystem("Particles/PlayerBoost"));
			boostEmitter.AddParticleSystem(ParticleManager.GetParticleSystem("Particles/BlueFireTrail"));
			boostEmitter.Enabled = false;
		}

		/// <summary>
		/// Rate-limited by weaponFireTime. Bullet speed is PM_BULLETSPEED plus the player's
		/// velocity along the aim direction. Example: aim (127,0) and forwardmove 127 with no speed
		/// perk gives a velocity of (0,0.5) and a dot product of 0.5, so the bullet speed is 2.0.
		/// </summary>
		private void FireWeapon()
		{
			GameStorage.SaveGameData.Perks perks = Program.game.GameSave.GameData.upgrades;
			const float bulletOffset = PM_MAXROLL;
			int weaponBarrels = 1 + perks.weaponSpread;

			if (weaponFireTime > 0)
			{
				return;
			}

			// The caller only fires when an aim axis is nonzero, so the vector normalized below
			// has nonzero length.
			Vector2 dir = Vector2.UnitY * usercmd.forwardaim - Vector2.UnitX * usercmd.rightaim;

			dir = Vector2.Normalize(dir);

			float outSpeed;
			outSpeed = CalcCmdScale(usercmd.forwardmove, usercmd.rightmove) * GetScaledMoveSpeed();

			Vector2 velocity = (Vector2.UnitY * usercmd.forwardmove - Vector2.UnitX * usercmd.rightmove) * outSpeed;

			// Clamped at zero, so moving away from the aim never slows bullets below
			// PM_BULLETSPEED.
			outSpeed = Math.Max(0f, Vector2.Dot(dir, velocity));

			velocity = dir * (PM_BULLETSPEED + outSpeed);
			outSpeed = velocity.Length();
			Quaternion bulletOrigin = GameUtil.GetLocalOrientation(velocity.X, velocity.Y);

			// Full stick deflection (magnitude 127) gives 0, which collapses the spread. Half
			// deflection gives 0.5, or half of the full angle.
			float cappedBarrelScale = (float)Math.Sqrt(usercmd.forwardaim * usercmd.forwardaim + usercmd.rightaim * usercmd.rightaim) / 127;
			cappedBarrelScale = 1f - cappedBarrelScale;
			int overclockCost = OverClockExtendCost;
			float fireRate = perks.weaponRateOfFire / (float)GameStorage.SaveGameData.PerkLimits.RATEOFFIRE;
			// The rate-of-fire perk ratio moves the interval from 0.2 s to 0.05 s. A ratio of 0.5
			// gives 0.125 s.
			weaponFireTime = MathHelper.Lerp(.2f, 0.05f, fireRate);
			
			// Overclocking needs the button held and enough Extend. Otherwise the cost is zeroed,
			// which also marks the bullets as normal below.
			if (overclockCost > Extend || !usercmd.ActionPressed(InputManager.BUTTON_OVERCLOCK))
			{
				overclockCost = 0;
				AudioManager.PlayCue("PlayerBullet");
			}
			else
			{
				Extend -= overclockCost;
				AudioManager.PlayCue("PlayerOverclockBullet");
				// The rumble lasts one fire interval, converted to milliseconds.
				InputManager.RumbleController(PlayerNum, 0f, .5f, (int)(weaponFireTime * 1000));
			}

			// Barrel 0 fires one centred bullet (its rotation is 0, then the loop breaks). Each
			// barrel k fires a pair at ±k·20° times cappedBarrelScale. Total bullets are
			// 2·barrels−1, which matches OverClockExtendCost.
			for (int barrelIters = 0; barrelIters < weaponBarrels; barrelIters++)
			{

				//left and right bullet
				for (int i = -1; i <= 1; i += 2)
				{
					float rot = MathHelper.ToRadians(bulletOffset * i * barrelIters);

					Quaternion angularOrigin = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, cappedBarrelScale * rot);
					BulletManager.Projectile e = BulletManager.AllocBullet();

					e.Spawn(Origin);
					e.Orientation = angularOrigin * bulletOrigin;
					e.Health = 1000;
					e.Owner = this;
					e.Team = this.Team;
					e.UpdateBounds();

					if (overclockCost > 0)
					{
						//type of bullet affects the damage scaling
						e.Type = BulletManager.WeaponType.OVERCLOCK_PLASMAGUN;
						e.Damage += (perks.overdriveOverclock + 1);
					}
					else
					{
						e.Type = BulletManager.WeaponType.PLASMAGUN;
					}


					// The velocity follows the final orientation, so the spread rotation also
					// bends the path.
					Vector3 aimVelocity = (Vector3.Transform(Vector3.UnitY, e.Orientation));
					e.Velocity = GameUtil.CreateAngularVelocity(aimVelocity.X, aimVelocity.Y, outSpeed);

					//balance out the spread better
					if (barrelIters == 0)
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// The disk radius is ten times the player bounds. The entity is registered in
		/// SpawnedEntities before Spawn is called.
		/// </summary>
		private void SpawnEffectEntity(string particleName, int particlePerSecond)
		{
			DiskEffectEntity diskEffect = SpawnPattern.SpawnPatternEvent.AllocEntity(typeof(DiskEffectEntity)) as DiskEffectEntity;

			Program.game.SpawnedEntities.Add(diskEffect);

			diskEffect.Radius = Bounds.Radius * 10;
			diskEffect.ParticlesPerSecond = particlePerSecond;
			diskEffect.ParticleName = particleName;

			diskEffect.Spawn(Origin);
		}

		/// <summary>
		/// Stored energy is lost on death. Respawn timing is handled in EvaluateControls while
		/// Health is zero.
		/// </summary>
		public override void Killed(Entity attacker, BulletManager.WeaponType type)
		{ 
			Lives = Math.Max(Lives - 1, 0);
			Extend = 0;

			//death particle effect
			ParticleManager.AddHalfSphereEffect(ParticleManager.GetParticleSystem("Particles/PlayerExplode"),
												Vector3.Zero, 2500f, base.Transform, 400f, 20);

			InputManager.RumbleController(PlayerNum, 1f, 0.25f, 2000);

			Rectangle clitch = new Rectangle(0, 0, Globals.ScreenResolution.VirtualWidth, Globals.ScreenResolution.VirtualHeight);
			ScreenEffect.ZoomBlur(BlendState.Additive, 0.2f, 1, 2, clitch,
								   ThreadSafeContentManager.ProceduralTextures["$CurrentRenderTarget"] as Texture2D, Color.White, Color.White, 50f, 10);

			ScreenEffect.Dissolve(BlendState.Additive, 0, 0, .5, Color.White, Color.White);

			AudioManager.PlayCue("PlayerExplode");
		}

		/// <summary>
		/// Ends the shield and sets the hit flash. SetInvulnerability(.5f) gives between 3 and 5 s,
		/// depending on the perk.
		/// </summary>
		private void BreakBattleArmor()
		{
			AudioManager.PlayCue("BattleArmorBreak");
			lastHitTime = ENTITY_HITFADETIME;
			shieldTimer = 0f;

			SetInvulnerability(.5f);
			AddMechExplosionEffect(AbsBounds.Center, Transform, BulletManager.WeaponType.CONTACT);
		}

		/// <summary>
		/// While the shield is up, a hit breaks the shield instead of reducing health. The damage
		/// is still counted in DamageTaken, and a steering correction nudges Origin.
		/// </summary>
		public override void ApplyDamage(Entity attacker, int ammount, BulletManager.WeaponType type)
		{
			if (ShieldActive)
			{
				InputManager.RumbleController(PlayerNum, 0.5f, .5f, 1000);
				BreakBattleArmor();
				DamageTaken += ammount;
				Quaternion outDir = Quaternion.Identity;

				//do a little path correction
				if (GameUtil.GetSteeringAngle(null, this, Bounds.Radius, 0.001f, ref outDir))
				{
					Origin = Origin * outDir;
				}
			}
			else
			{
				base.ApplyDamage(attacker, ammount, type);
			}
		}


		/// <summary>
		/// Boosting widens the search sphere tenfold. Touched targets take 10 contact damage,
		/// bosses only during a boost. Outside boost and invulnerability, the player takes damage
		/// equal to its whole Health, so contact is lethal unless the shield absorbs it.
		/// </summary>
		private void CheckCollisions()
		{
			Entity outTarget;

			//player can destroy the surrounding shit in a boost
			if (Health <= 0)
			{
				return;
			}

			BoundingSphere absBounds;

			if (boostTimer > 0f)
			{
				//make the search radius larger for the boost
				absBounds = new BoundingSphere(AbsBounds.Center, AbsBounds.Radius * 10);
			}
			else
			{
				absBounds = AbsBounds;
			}

			CollisionGrid.CollisionResult result = QueryObstacles(absBounds);
			int i;
			for (i = 0; i < result.Data.Count; i++)
			{
				Entity e = result.Data[i];

				if (e != this && e.Owner != this && e.IsInteractable)
				{
					outTarget = e.Intersects(absBounds.Center, absBounds.Radius);

					if (outTarget != null)
					{
						if (!outTarget.IsBoss || boostTimer > 0f)
						{
							outTarget.ApplyDamage(this, 10, BulletManager.WeaponType.CONTACT);
						}


						if (!(boostTimer > 0f) && !(invulnerableTime > 0f))
						{
							ApplyDamage(outTarget, Health, BulletManager.WeaponType.CONTACT);

							if (Health <= 0)
							{
								// After the break, control still reaches the Release of the result
								// below.
								break;
							}
						}
					}
				}
			}

			result.Release();
			result = null;


			//bullets pass by
			if (boostTimer > 0f)
			{
				foreach (Entity e in BulletManager.SpawnedBullets)
				{
					if (e.Team != Team && e.Owner != this && e.IsInteractable)
					{
						outTarget = e.Intersects(absBounds.Center, absBounds.Radius);

						if (outTarget != null)
						{
							outTarget.DeleteEntity = true;

							ParticleManager.AddImpactEffect(outTarget.AbsBounds.Center, outTarget.Transform);
						}
					}
				}
			}
		}

		/// <summary>
		/// Shifts the previous command before fetching the new one. While dead, it only handles
		/// respawn and discards input.
		/// </summary>
		private bool EvaluateControls(float frametime)
		{
			prevcmd = usercmd;
			usercmd = InputManager.GetUserCommands(PlayerNum);

			if (Health <= 0)
			{
				respawnTimer += frametime;

				if (respawnTimer >= MIN_RESPAWN_TIME && usercmd.AnyKeyPressed())
				{
					forceRespawn = true;
				}
				else if (respawnTimer >= MAX_RESPAWN_TIME)
				{
					forceRespawn = true;
				}

				// With no lives left the session ends. The timer is set to -1 and then counts up
				// from there.
				if (forceRespawn && Lives <= 0)
				{
					Program.game.EndSession();
					respawnTimer = -1;
				}
				else if (forceRespawn)
				{
					// Respawns where the player died. Vengeance perk level 1 or 2 drops a bomb
					// with radius 2500/(4−n): about 833 at level 1 and 1250 at level 2. Any other
					// level drops none.
					Respawn(Origin);

					int perkCount = Program.game.GameSave.GameData.upgrades.augmentVengeance;
					switch (perkCount)
					{
						case 1:
						case 2:
							Bomb bomb = SpawnPattern.SpawnPatternEvent.AllocEntity(typeof(Bomb)) as Bomb;
							Program.game.SpawnedEntities.Add(bomb);
							float radius = 2500f / (4 - perkCount);
							bomb.InitializeBomb(this, Origin, radius);
							break;
					}
				}

				// Clearing the command means the next frame's prevcmd holds no pressed buttons.
				usercmd.Clear();


				return false;
			}

			if (usercmd.rightaim != 0 || usercmd.forwardaim != 0)
			{
				FireWeapon();
			}

			// True only on the frame a button goes down, so holding a button triggers once.
			bool usedBomb = (usercmd.ActionPressed(InputManager.BUTTON_BOMB) && !prevcmd.ActionPressed(InputManager.BUTTON_BOMB));
			bool usedBoost = (usercmd.ActionPressed(InputManager.BUTTON_BOOST) && !prevcmd.ActionPressed(InputManager.BUTTON_BOOST));
			bool usedShield = (usercmd.ActionPressed(InputManager.BUTTON_SHIELD) && !prevcmd.ActionPressed(InputManager.BUTTON_SHIELD));

			if(usedShield)
			{
				int shieldCost = ShieldExtendCost;

				//rake in how many units we need to spend
				if (Extend >= shieldCost)
				{
					AudioManager.PlayCue("BattleArmor");
					InputManager.RumbleController(PlayerNum, 0.25f, 0.75f, BOMB_EXTEND);

					Extend -= shieldCost;
					GameStorage.SaveGameData.Perks perks = Program.game.GameSave.GameData.upgrades;
					float adjustedPerk = (perks.overdriveShield) / (float)GameStorage.SaveGameData.PerkLimits.SHIELD;
					shieldTimer += MathHelper.Lerp(10, 60, adjustedPerk);
				}
			}


			// Bomb and boost share an else-if, so a bomb pressed on the same frame wins. The
			// shield is checked independently.
			if (usedBomb)
			{
				int bombCost = BombExtendCost;

				//rake in how many units we need to spend
				if (Extend >= bombCost)
				{
					Bomb bomb = SpawnPattern.SpawnPatternEvent.AllocEntity(typeof(Bomb)) as Bomb;
					Program.game.SpawnedEntities.Add(bomb);
					bomb.InitializeBomb(this, Origin, 2500f / 3f);

					InputManager.RumbleController(PlayerNum, 0.75f, 0.25f, BOMB_EXTEND);
					Extend -= bombCost;
				}
			}
			else if (usedBoost)
			{
				int boostCost = BoostExtendCost;

				if (Extend >= boostCost)
				{
					Extend -= boostCost;
					// Each boost adds one second, and boosts stack.
					boostTimer += 1;

					AudioManager.PlayCue("SpeedBoost");

					//blur effect
					Rectangle clitch = new Rectangle(0, 0, Globals.ScreenResolution.VirtualWidth, Globals.ScreenResolution.VirtualHeight);
					Color projColor = new Color(0.15f, 0.15f, 0.15f, 1f);

					ScreenEffect.ZoomBlur(BlendState.Additive, 0.5f, 0.5f, 1, clitch,
										   ThreadSafeContentManager.ProceduralTextures["$CurrentRenderTarget"] as Texture2D, projColor, projColor, 50f, 10);

					InputManager.RumbleController(PlayerNum, ENTITY_HITFADETIME, 1f, 1000);
				}
			}


			return true;
		}

		/// <summary>
		/// The speed perk ratio scales PM_MOVESPEED from 0.5 to 1.
		/// </summary>
		private float GetScaledMoveSpeed()
		{
			GameStorage.SaveGameData.Perks perks = Program.game.GameSave.GameData.upgrades;
			float adjustedPerk = (float)(perks.augmentSpeed) / GameStorage.SaveGameData.PerkLimits.SPEED;
			return PM_MOVESPEED * MathHelper.Lerp(.5f, 1f, adjustedPerk);
		}

		private float CalcCmdScale(InputManager.usercmd_t cmd)
		{
			return GetScaledMoveSpeed() * CalcCmdScale(cmd.forwardmove, cmd.rightmove);
		}
		/// <summary>
		/// Returns 1/127 whatever the inputs, mapping the stick range ±127 to ±1.
		/// </summary>
		private float CalcCmdScale(int forwardmove, int rightmove)
		{
			return 1f / 127;
		}
		/// <summary>
		/// Without a boost, the stick vector is scaled to speed. With a boost, the ship moves along
		/// its current heading at PM_BOOSTSPEED and the stick is ignored.
		/// </summary>
		private void MovePlayer(float frametime)
		{
			Vector2 velocity;

			float scale;

			//let boost control direction
			if (boostTimer <= 0)
			{
				scale = CalcCmdScale(usercmd);
				if (scale == 0)
				{
					velocity = Vector2.Zero;
				}
				else
				{
					velocity = (Vector2.UnitY * usercmd.forwardmove - Vector2.UnitX * usercmd.rightmove) * scale;
				}
			}
			else
			{
				Vector3 fwdVelocity = Vector3.Transform(Vector3.UnitY, Orientation) * PM_BOOSTSPEED;
				velocity = new Vector2(fwdVelocity.X, fwdVelocity.Y);
			}

			//update orientation
			Vector2 normalizedDirection = velocity;
			scale = normalizedDirection.Length();

			// Orientation only changes while moving, so the ship keeps its last heading when
			// stopped.
			if (scale > 0)
			{
				//normalize direction
				normalizedDirection = normalizedDirection / scale;

				//API is really shitty here...
				Orientation = GameUtil.GetLocalOrientation(normalizedDirection.X, normalizedDirection.Y);
			}

			//update position
			if (scale <= 0)
			{
				trailEmitter.Enabled = false;
				return;
			}
			else
			{
				trailEmitter.Enabled = true;
			}

			Quaternion angularMovement = GameUtil.CreateAngularVelocity(normalizedDirection.X, normalizedDirection.Y,
				scale);

			// Scales the rotation to a 60 Hz frame: a frametime of 1/60 applies the full step, and
			// 1/120 applies roughly half.
			angularMovement = Quaternion.Lerp(Quaternion.Identity, angularMovement, frametime / (1f / 60f));

			Origin = Quaternion.Multiply(Origin, angularMovement);
			//yea, you traveled some distance

			Vector3 tempPoint = Vector3.Transform(Vector3.UnitZ, angularMovement);

			// The XY length of the rotated unit Z approximates the arc covered this frame and is
			// added to the saved statistics.
			float distance = new Vector2(tempPoint.X, tempPoint.Y).Length();


			Program.game.GameSave.GameData.distanceTraveled += distance;
		}

		/// <summary>
		/// When a boost runs out, the player gains 2 s of invulnerability and nearby obstacles are
		/// pushed out to SHIELD_RADIUS.
		/// </summary>
		private void UpdateTimers(float frametime)
		{
			//update perk timers - updates on all timers: bomb, shield, boost
			boostEmitter.Enabled = (boostTimer > 0);

			if (boostEmitter.Enabled)
			{
				boostTimer = Math.Max(0, boostTimer - frametime);

				if (boostTimer <= 0)
				{
					AddInvulnerableTime(2f);

					ParticleSystem distortionEffect = ParticleManager.GetParticleSystem("Particles/Distortion");

					//push shit away already
					distortionEffect.AddParticle(AbsBounds.Center, Vector3.Normalize(AbsBounds.Center) * 100f, Transform);

					PushObstacles(SHIELD_RADIUS);
				}
			}

			weaponFireTime = Math.Max(0, weaponFireTime - frametime);

			if (shieldTimer > 0)
			{
				//check to time the countdown noise
				float tempTimer = shieldTimer;
				shieldTimer = Math.Max(0, shieldTimer - frametime);

				// In the last 5 s a warning plays each time a whole second is crossed. For
				// example, 4.02 to 3.98 changes the floor from 4 to 3.
				if (shieldTimer <= 5f)
				{
					if (Math.Floor(tempTimer) != Math.Floor(shieldTimer))
					{
						AudioManager.PlayCue("BattleArmorWarning");
						InputManager.RumbleController(PlayerNum, ENTITY_HITFADETIME, .25f, BOMB_EXTEND);
					}
				}

				// Expiry goes through BreakBattleArmor, so it also grants brief invulnerability.
				if (shieldTimer <= 0)
				{
					BreakBattleArmor();
				}
			}

			energyMaxTimer = Math.Max(0, energyMaxTimer - frametime);
		}

		/// <summary>
		/// Each cost falls linearly from full to half as its perk ratio rises, then is floored. A
		/// shield perk ratio of 0.5 gives 750, and a full boost perk gives 166.
		/// </summary>
		private int ShieldExtendCost
		{
			get
			{
				GameStorage.SaveGameData.Perks perks = Program.game.GameSave.GameData.upgrades;
				float adjustedPerk = ((float)perks.overdriveShield) / GameStorage.SaveGameData.PerkLimits.SHIELD;
				return (int)Math.Floor(SHIELD_EXTEND * MathHelper.Lerp(1f, 0.5f, adjustedPerk));
			}
		}

		private int BombExtendCost
		{
			get
			{
				GameStorage.SaveGameData.Perks perks = Program.game.GameSave.GameData.upgrades;
				float adjustedPerk = ((float)perks.overdriveBomb) / GameStorage.SaveGameData.PerkLimits.BOMB;
				return (int)Math.Floor(BOMB_EXTEND * MathHelper.Lerp(1f, 0.5f, adjustedPerk));
			}
		}

		private int BoostExtendCost
		{
			get
			{
				GameStorage.SaveGameData.Perks perks = Program.game.GameSave.GameData.upgrades;
				float adjustedPerk = ((float)perks.overdriveBoost) / GameStorage.SaveGameData.PerkLimits.BOOST;
				return (int)Math.Floor(SPEEDBOOST_EXTEND * MathHelper.Lerp(1f, 0.5f, adjustedPerk));
			}
		}

		/// <summary>
		/// Ten energy per bullet fired. With one extra barrel, 3 bullets cost 30.
		/// </summary>
		private int OverClockExtendCost
		{
			get
			{
				GameStorage.SaveGameData.Perks perks = Program.game.GameSave.GameData.upgrades;
				int weaponBarrels = 1 + perks.weaponSpread;
				return OVERCLOCK_EXTEND * ((weaponBarrels * 2) - 1);
			}
		}


		/// <summary>
		/// The counts are integer divisions. For example, Extend 600 with a bomb cost of 500 shows
		/// 1 bomb.
		/// </summary>
		private void UpdateHUD(float frametime)
		{
			HUD hud = Program.game.Hud;

			hud.UpdateScore(highscore, highestTableScore);
			hud.SetLives(Lives);
			hud.SetExtend((float)Extend / (float)MAX_EXTEND);
			hud.SetBombCount(Extend / BombExtendCost);
			hud.SetBoostCount(Extend / BoostExtendCost);
			hud.SetShieldCount(Extend / ShieldExtendCost);
			hud.SetOverclockCount(Extend / OverClockExtendCost);

			hud.ShowWindow("Upgrades", Program.game.GameSave.GameData.credits > 0);
		}

		/// <summary>
		/// With a regen perk, Extend rises by augmentRegen·10 once per second up to the cap. The
		/// combo window is paused during a boost, and it is flushed when it reaches zero.
		/// </summary>
		private void UpdatePowerUp(float frametime)
		{
			GameStorage.SaveGameData.Perks perks = Program.game.GameSave.GameData.upgrades;
			regenTimer = Math.Max(regenTimer - frametime, 0);

			if (regenTimer <= 0 && perks.augmentRegen > 0)
			{
				regenTimer = 1f;

				//regenerate energy
				if (Extend < MAX_EXTEND)
				{
					Extend = Math.Min(Extend + perks.augmentRegen * OVERCLOCK_EXTEND, MAX_EXTEND);
				}
			}

			if (comboChainTime > 0f && boostTimer <= 0)
			{
				comboChainTime = Math.Max(comboChainTime - frametime, 0f);

				if (comboChainTime == 0)
				{
					FlushComboChain();
				}
			}
		}

		/// <summary>
		/// Collisions are checked after moving, at the new position. Invulnerability counts down
		/// last.
		/// </summary>
		public override void UpdatePhysics(float frametime)
		{
			EvaluateControls(frametime);

			MovePlayer(frametime);

			//for sanity check only
			base.UpdatePhysics(frametime);

			CheckCollisions();

			invulnerableTime = MathHelper.Max(0f, invulnerableTime - frametime);
		}

		/// <summary>
		/// Emitters update after movement so they follow this frame's bounds and transform.
		/// </summary>
		public override void Think(float frametime)
		{
			UpdatePhysics(frametime);

			UpdateTimers(frametime);

			UpdateHUD(frametime);

			UpdatePowerUp(frametime);

			Matrix transform = Transform;
			trailEmitter.Update(frametime, this.AbsBounds.Center, transform);
			boostEmitter.Update(frametime, this.AbsBounds.Center, transform);

			base.Think(frametime);
		}


		/// <summary>
		/// Starts a session: realism mode gives 1 life, other modes give 3. The score is reset
		/// after Respawn.
		/// </summary>
		public void Spawn(LocalGameMode mode)
		{

			Respawn(DEFAULT_ORIGIN);

			highscore = 0;
			Lives = (mode == LocalGameMode.REALISM) ? 1 : 3;
			Extend = 0;
		}

		/// <summary>
		/// Health 1 means one unshielded hit kills. Invulnerability is given at full perk scale, 3
		/// to 7 s.
		/// </summary>
		internal void SetSpawnDefaults()
		{
			InputManager.RumbleController(PlayerNum, 0, 0, 0);
			Bounds = (NonScaledBoundings = new BoundingSphere(Vector3.Zero, 25f));

			Velocity = Quaternion.Identity;
			Orientation = Quaternion.Identity;

			Health = 1;

			boostTimer = 0f;
			regenTimer = 0f;
			shieldTimer = 0f;

			SetInvulnerability(1f);

			forceRespawn = false;
			respawnTimer = 0;
			Extend = 0;

			StartAnim("Idle");
		}

		/// <summary>
		/// Overwrites, and does not add to, the remaining invulnerability. A perk ratio of 0.5 at
		/// scale 1 gives 5 s.
		/// </summary>
		private void SetInvulnerability(float scale)
		{
			GameStorage.SaveGameData.Perks perks = Program.game.GameSave.GameData.upgrades;
			float adjustedPerk = (float)(perks.augmentInvincibility) / GameStorage.SaveGameData.PerkLimits.INVINCIBILITY;
			invulnerableTime = MathHelper.Lerp(3f, 7f, adjustedPerk * scale);
		}

		public void AddInvulnerableTime(float time)
		{
			invulnerableTime += time;
		}

		/// <summary>
		/// Pending combos are cleared without being flushed, so their bonus is lost.
		/// </summary>
		public void Respawn(Quaternion location)
		{
			highestTableScore = Program.game.Highscores.HighestLocalScore.Score;
			comboChainTotal = 0;
			comboChainCount = 0;
			comboChainTime = 0;
			Origin = (location);

			SetSpawnDefaults();

			this.UpdateBounds();

			//spawn effect 
			//neat little particle effect around the Origin
			SpawnEffectEntity("Particles/PlayerSpawn", 8);
			ParticleSystem distortionEffect = ParticleManager.GetParticleSystem("Particles/Distortion");

			//push shit away already
			distortionEffect.AddParticle(AbsBounds.Center, Vector3.Normalize(AbsBounds.Center) * 100f, Transform);

			AudioManager.PlayCue("PlayerSpawn");
		}

		/// <summary>
		/// Bonus equals total × count/10. Five contact kills worth 100 each give 500 × 0.5 = 250.
		/// These points are on top of those each kill already added.
		/// </summary>
		private void FlushComboChain()
		{
			int combo = (int)(comboChainTotal * (comboChainCount / 10f));

			if (combo > 0)
			{
				string text = "+" + CalculateXPWithBonus(combo).ToString() + "xp";

				RenderManager.AddWorldText(text, Color.Honeydew, LinearOrigin, 0f, PM_BULLETSPEED, 0.5f, 0);

				AddRawExperience(combo);
			}

			comboChainTotal = 0;
			comboChainCount = 0;
		}

		/// <summary>
		/// Contact kills while alive extend the chain and reset its 2 s window. Any other weapon
		/// flushes the chain. The raw points are always added.
		/// </summary>
		public void AddPointToScore(Vector3 origin, int points, BulletManager.WeaponType type, PointType pointType)
		{
			if (type == BulletManager.WeaponType.CONTACT && Health > 0)
			{
				comboChainTime = 2f;
				comboChainTotal += (points);
				comboChainCount++;
			}

			if (type != BulletManager.WeaponType.CONTACT)
			{
				FlushComboChain();
			}

			AddRawExperience(points);
		}

		/// <summary>
		/// Rounded up. A score perk ratio of 0.5 turns 15 into ceil(22.5) = 23.
		/// </summary>
		public int CalculateXPWithBonus(int points)
		{
			GameStorage.SaveGameData.Perks upgrades = Program.game.GameSave.GameData.upgrades;
			float adjustedPerk = ((float)upgrades.augmentScore) / GameStorage.SaveGameData.PerkLimits.SCORE;
			points = (int)(Math.Ceiling(MathHelper.Lerp(1f, 2f, adjustedPerk) * points));
			return points;
		}

		private void AddRawExperience(int points)
		{
			GameStorage.SaveGameData.Perks upgrades = Program.game.GameSave.GameData.upgrades;
			int outPoints = CalculateXPWithBonus(points);

			// A zero result returns before any score, life or Extend change.
			if (outPoints == 0)
			{
				return;
			}

			if (Program.game.GameSave.AddExperience(outPoints))
			{
				HUD hud = Program.game.Hud;
				
				hud.ShowLevelUp();
			}

			highscore += outPoints;

			//give a life every 100k points in arcade mode
			//no lifes in score mode.
			bool gameIsArcade = (Program.game.GameMode == LocalGameMode.ARCADE);
			gameIsArcade = gameIsArcade || (Program.game.GameMode == LocalGameMode.CONQUEST);

			//no gaining lifes in trials
			if (gameIsArcade && !Guide.IsTrialMode && highscore / 100000 != (highscore - outPoints) / 100000)
			{
				RenderManager.AddWorldText("1UP!", Color.Honeydew, LinearOrigin, 0, PM_BULLETSPEED, 0.5f, 0);
				Lives++;
			}

			//give the player an extend
			float adjustedPerk = ((float)upgrades.weaponEnergy) / GameStorage.SaveGameData.PerkLimits.ENERGY;
			// Energy uses the unbonused points scaled by the energy perk, not the XP bonus.
			int tempPoints = (int)(Math.Ceiling(MathHelper.Lerp(1f, 2f, adjustedPerk) * points));
			int prevExtend = Extend;
			Extend = (int)MathHelper.Clamp(Extend + tempPoints, 0f, MAX_EXTEND);

			// The cue fires only when Extend crosses the cap, at most once per second.
			if (prevExtend < MAX_EXTEND && Extend >= MAX_EXTEND && energyMaxTimer <= 0)
			{
				AudioManager.PlayCue("EnergyMax");
				energyMaxTimer = 1f;
			}
		}

		/// <summary>
		/// Nothing is drawn while dead. Both overlays draw only when no global animated effect is
		/// set. The invulnerability flash pulses at 1 Hz with alpha between 0 and 0.75. The shield
		/// is steady at 0.5 alpha, and in its last 5 s it pulses between 0.3 and 0.75.
		/// </summary>
		public override void Draw(InstancedModelBatch instancedModelBatch)
		{
			if (Health <= 0)
			{
				return;
			}

			Model.SetRenderState("DestinationBlend", Blend.InverseSourceAlpha);
			base.Draw(instancedModelBatch);
			// Restores the blend state set just before the base draw.
			Model.SetRenderState("DestinationBlend", Blend.One);


			//super lame, but ehh
			if (ModelUtil.GlobalAnimatedModelEffect == null)
			{
			if (invulnerableTime > 0)
			{
				float result = ((float)Math.Sin(invulnerableTime * Math.PI * 2f) * .5f + .5f);

				invulernableEffect.Parameters["EmissiveColor"].SetValue(new Vector3(0.7f, 0.7f, 0.7f));
				invulernableEffect.Parameters["Alpha"].SetValue(result * .75f);

				Model.Draw(instancedModelBatch.ViewMatrix, instancedModelBatch.InvViewMatrix, 
						 instancedModelBatch.ProjectionMatrix, invulernableEffect);
			}
			}

			if (shieldTimer > 0f)
			{

				float fadeEnd = (shieldTimer <= 5f) ?
					(((float)Math.Sin(shieldTimer * Math.PI * 2f) * 0.3f + 0.7f) * 0.75f) : 0.5f;

				invulernableEffect.Parameters["EmissiveColor"].SetValue(new Vector3(0.9f, 0.85f, 0f));
				invulernableEffect.Parameters["Alpha"].SetValue(fadeEnd);

				if (ModelUtil.GlobalAnimatedModelEffect == null)
				{
					Model.Draw(instancedModelBatch.ViewMatrix, instancedModelBatch.InvViewMatrix,
								 instancedModelBatch.ProjectionMatrix, invulernableEffect);
				}
			}
		}
	}
}
