using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ContentAssembly;
using Particle3D;
using GameScript;

namespace ShooterGame
{
    /// <summary>
    /// Boss that takes damage only through its weak point or from contact-class weapons. It
    /// teleports each time it has lost 100 health, then stays cloaked while enemy spawning is busy
    /// or blocked. While not cloaked it fires rings of plasma shots that grow denser and faster as
    /// health falls and waves advance.
    /// </summary>
    public class AIShadow : AIBoss
    {
        private const int MAX_HEALTH = 400;
        private const int TELEPORT_HP = 100;
        /// <summary>
        /// Counts down the damage taken since the last teleport. When it reaches zero or below,
        /// Teleport runs and the counter resets to TELEPORT_HP, so any overshoot is dropped.
        /// </summary>
        private int TeleportWhenHPReached;
        /// <summary>
        /// Seconds until the next volley. It drops by frametime each Think and is clamped at zero.
        /// </summary>
        private float WeaponTimer;
        /// <summary>
        /// Set by Teleport and cleared in Think. While set, the boss cannot be interacted with,
        /// does not fire, shows no engine trail and draws at half alpha.
        /// </summary>
        private bool Cloaked;

        public override bool IsInteractable
        {
            get { return base.IsInteractable && !Cloaked; }
        }

        public AIShadow()
        {
        }

        public override void ApplyDamage(Entity attacker, int ammount, BulletManager.WeaponType type)
        {
            // Damage counts only if a non-null attacker's bounds overlap the weak point, or the
            // weapon type's ordinal is at least CONTACT. Any other hit only spawns an impact
            // effect.
            if ((attacker != null && WeakPointBounds.Intersects(attacker.AbsBounds)) || type >= BulletManager.WeaponType.CONTACT)
            {
                base.ApplyDamage(attacker, ammount, type);
                // Example: hits of 30, 30, 30 and 20 bring the counter from 100 to -10, which
                // triggers one teleport.
                TeleportWhenHPReached -= ammount;

                // If base.ApplyDamage marked the entity for deletion, the boss does not teleport.
                // Health is already reduced at this point, and Teleport's tiers read that value.
                if (!DeleteEntity && TeleportWhenHPReached <= 0)
                {
                    TeleportWhenHPReached = TELEPORT_HP;
                    Teleport();
                }
            }
            else
            {
                // With no attacker, the effect is placed at the boss's own LinearOrigin.
                AddImpactEffect(attacker != null ? attacker.AbsBounds.Center : LinearOrigin, Transform);
            }
        }

        public override bool AddImpactEffect(Vector3 origin, Matrix transform)
        {
            // The parent gets the first chance to show the effect. If there is no parent, or the
            // parent declines, the particle manager spawns it. The method reports true in both
            // cases.
            if (Parent == null || !Parent.AddImpactEffect(origin, Transform))
            {
                ParticleManager.AddImpactEffect(origin, Transform);
            }
            return true;
        }

        public override void LoadContent()
        {
            base.LoadContent();

            LoadModel("Models/Characters/Shadow");
            Bounds = Model.GetModelBounds();
            ConfigureModelParts(string.Empty, "Particles/RepulsarTrail");

            ParticleSystem ps;
            ModelMeshNode meshNode = default(ModelMeshNode);

            foreach (ModelMesh mesh in Model.GetGraphicsModel().Meshes)
            {
                // Each mesh whose name contains "portal" gets a disk emitter sized to its
                // bounding-sphere radius. The emitter starts disabled and is registered in
                // trailEmitter.
                if (mesh.Name.Contains("portal"))
                {
                    ps = ParticleManager.GetParticleSystem("Particles/Portal");
                    meshNode.emitter = new DiskParticleEmitter(50, DiskParticleEmitter.Orientation.FORWARD, mesh.BoundingSphere.Radius);
                    meshNode.emitter.AddParticleSystem(ps);
                    meshNode.emitter.Enabled = false;
                    meshNode.reference = mesh;
                    trailEmitter.Add(meshNode);
                }
            }
        }

        public override void PrepareToDrop()
        {
            PrepareToDrop(ENTITY_SPAWNHEIGHT, 8.0f, 0.5f);
        }

        public override void Spawn(Quaternion origin)
        {
            base.Spawn(origin);

            ConfigureToWander();
            VelocityBlendRate = 2.0f;
            Health = MAX_HEALTH;
            // Spawn resets the boss-specific state: full health, a fresh teleport countdown, and a
            // zero timer so the first volley is ready at once.
            TeleportWhenHPReached = TELEPORT_HP;
            WeaponTimer = 0;
            Cloaked = false;

            ShowWarning();
        }

        public override void UpdatePhysics(float frametime)
        {
            if (CanUpdatePhysics)
            {
                PushObstacles(Bounds.Radius);
            }

            base.UpdatePhysics(frametime);
        }

        protected override void UpdateHud()
        {
            HUD game_hud = Program.game.Hud;

            // The HUD bar takes a fraction, for example 200 / 400 = 0.5.
            game_hud.SetBossHP((float)Health / (float)MAX_HEALTH);
        }

        public override void Think(float frametime)
        {
            base.Think(frametime);

            EnableEngineTrail(CanUpdatePhysics && !Cloaked);

            // Turns the boss to face its travel direction by rotating -Z through the quaternion
            // Velocity.
            Orientation = GameUtil.GetLocalOrientation(Vector3.Transform(-Vector3.UnitZ, Velocity));

            if (Cloaked)
            {
                // The boss stays cloaked while more than 30 entities exist, enemy spawns are
                // disallowed, or the top spawn event is a Pattern. Once all three conditions
                // clear, it reappears with the teleport effect.
                Cloaked = Program.game.SpawnedEntities.Count > 30 || !Program.game.EnemySpawnsAllowed;
                Cloaked = Cloaked || GameSpawn.TopEvent(-1) == typeof(GameScript.Pattern);

                if (!Cloaked)
                {
                    TeleportEffect();
                }
            }
            
            FireWeapon(frametime);
            Model.SetEffectParameter("Time", spawnTime + timeElapsed);
        }

        public override void Draw(InstancedModelBatch instancedModelBatch)
        {
            AlphaFactor = Cloaked ? 0.5f : 1.0f;

            base.Draw(instancedModelBatch);
        }

        private void FireWeapon(float frametime)
        {
            WeaponTimer = Math.Max(0.0f, WeaponTimer - frametime);

            if (Cloaked || !CanUpdatePhysics || WeaponTimer > 0)
            {
                return;
            }

            // A negative CurrentWave is clamped, so the multiplier is at least 1.
            int waveMultipler = Math.Max(0, GameSpawn.CurrentWave) + 1;
            // Example: at 400 health on wave 0, 10 - 5 × (350 / 400) = 5.625, which gives 5 shots.
            // At 50 health with a multiplier of 3, the volley is 30 shots.
            int count = (int)(MathHelper.Lerp(10, 5, Math.Max(0, Health - 50) / (float)(MAX_HEALTH)) * waveMultipler);
            count = Math.Min(count, TELEPORT_HP);

            // The ring stays fixed while health is above 200 on the first wave. Otherwise it
            // rotates by min(π, 0.5 × multiplier) per unit of timeElapsed.
            float time =
                Health > (MAX_HEALTH / 2) && waveMultipler <= 1 ? 0.0f : Math.Min(MathHelper.TwoPi * 0.5f, waveMultipler * 0.5f) * timeElapsed;

            for (int i = 0; i < count; ++i)
            {
                // Shots cover π × multiplier radians: half a circle at multiplier 1, a full circle
                // at 2, and repeated wraps beyond that.
                float angle = (i / (float)count) * (MathHelper.Pi * waveMultipler);

                float dirX = (float)Math.Cos(angle + time);
                float dirY = (float)Math.Sin(angle + time);
                // Equals radius × 0.024, so a radius of 50 gives 1.2. It sets how far along the
                // firing direction the spawn orientation is stepped from Origin.
                float spinSpeed = Bounds.Radius / (50.0f * 50.0f) / (1.0f / 60.0f);
                Quaternion orientation = Origin * GameUtil.CreateAngularVelocity(dirX, dirY, spinSpeed);

                BulletManager.Projectile proj = BulletManager.AllocBullet();
                proj.Spawn(orientation);
                proj.Orientation = GameUtil.GetLocalOrientation(dirX, dirY);
                proj.Health = 5000;
                proj.Owner = this;
                proj.Type = BulletManager.WeaponType.ENEMY_PLASMAGUN;
                proj.Spinrate = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0.25f);
                proj.Team = Team;
                proj.UpdateBounds();
                proj.Velocity = GameUtil.CreateAngularVelocity(dirX, dirY, 0.25f);
            }

            // The reload time grows with health. At 400 health and multiplier 1 it is 2 seconds;
            // at 100 health it is 0.05 + 1.95 × 0.25 ≈ 0.54.
            WeaponTimer = MathHelper.Lerp(0.05f, 2, Math.Max(0, Health / (float)(MAX_HEALTH * waveMultipler)));
        }

        private void TeleportEffect()
        {
            // Both disk effects are added to SpawnedEntities, so they count toward the 30-entity
            // cloak limit checked in Think.
            DiskEffectEntity fx = (DiskEffectEntity)SpawnPattern.SpawnPatternEvent.AllocEntity(typeof(DiskEffectEntity));

            Program.game.SpawnedEntities.Add(fx);
            fx.Radius = Bounds.Radius * 2.0f;
            fx.ParticlesPerSecond = 50;
            fx.ParticleName = "Particles/PlayerSpawn";
            fx.Spawn(Origin);

            fx = (DiskEffectEntity)SpawnPattern.SpawnPatternEvent.AllocEntity(typeof(DiskEffectEntity));

            Program.game.SpawnedEntities.Add(fx);
            fx.Radius = Bounds.Radius * 2.0f;
            fx.ParticlesPerSecond = 5;
            fx.ParticleName = "Particles/Distortion";
            fx.Spawn(Origin);
            fx.Health = 1000;
        }

        private void Teleport()
        {
            TeleportEffect();

            // The boss moves to the player's orientation combined with a half turn about the Y
            // axis.
            Origin = Program.game.LocalPlayer.Origin * Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathHelper.Pi);
            Cloaked = true;

            // Example: at 300 health, t = 200 / 400 = 0.5, which calls 60 missiles. At 100 health
            // or below, it calls 100.
            int count = (int)MathHelper.Lerp(100, 20, Math.Max(0, Health - TELEPORT_HP) / (float)(MAX_HEALTH));
            CallMissileStrike(count);

            // Reinforcements are tiered by remaining health. At 300 or below asteroids arrive, at
            // 200 or below clusters are added too, and at 100 or below snakes and lancers join
            // them. Above 300, no reinforcements are called.
            if (Health <= TELEPORT_HP)
            {
                CallReenforcements(typeof(Asteroid), "Random", TELEPORT_HP);
                CallReenforcements(typeof(AsteroidCluster), "Random", 4);
                CallReenforcements(typeof(AISnake), "Circle", 10);
                CallReenforcements(typeof(AILancer), "Random", 6);
            }
            else if (Health <= TELEPORT_HP * 2)
            {
                CallReenforcements(typeof(Asteroid), "Random", TELEPORT_HP);
                CallReenforcements(typeof(AsteroidCluster), "Random", 4);
            }
            else if (Health <= TELEPORT_HP * 3)
            {
                CallReenforcements(typeof(Asteroid), "Random", TELEPORT_HP);
            }
        }
    }
}
