/*
 * A boss that wanders, pushes obstacles aside, and every five seconds while its physics run calls
 * SpawnGroup to bring in enemies. Ordinary hits only make an impact effect; damage gets through
 * only at the weak point or from heavy weapon types. Its health drives the boss bar on the HUD,
 * and its portal meshes get particle trails and disk emitters when content loads.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Particle3D;
using ContentAssembly;

namespace ShooterGame
{
    public class AIGateKeeper : AIBoss
    {
        const int MAX_HEALTH = 500;
        float entitySpawnTimer;

        public AIGateKeeper()
            : base()
        {
        }

        public override void ApplyDamage(Entity attacker, int ammount, BulletManager.WeaponType type)
        {
            // Weapon types from CONTACT on count as heavy and hurt from any angle;
            // other hits count only if the attacker's bounds touch WeakPointBounds.
            if ((attacker != null && WeakPointBounds.Intersects(attacker.AbsBounds)) || type >= BulletManager.WeaponType.CONTACT)
            {
                base.ApplyDamage(attacker, ammount, type);
            }
            else
            {
                AddImpactEffect(attacker != null ? attacker.AbsBounds.Center : LinearOrigin, Transform);
            }
        }

        public override bool AddImpactEffect(Vector3 origin, Matrix transform)
        {
            // The parent gets the first chance to show the effect; the particle manager is used
            // when there is no parent or the parent declines. This method always reports true.
            if (Parent == null || !Parent.AddImpactEffect(origin, Transform))
                ParticleManager.AddImpactEffect(origin, Transform);
            return true;
        }

        public override void LoadContent()
        {
            base.LoadContent();
            LoadModel("Models/Characters/GateKeeper");
            Bounds = Model.GetModelBounds();
            // load the trails
            ConfigureModelParts("portal", "Particles/RepulsarTrail");
            ParticleSystem particles;
            // load the portal particles
            ModelMeshNode node = new ModelMeshNode();
            foreach (ModelMesh mesh in Model.GetGraphicsModel().Meshes)
            {
                if (mesh.Name.Contains("portal"))
                {
                    particles = ParticleManager.GetParticleSystem("Particles/Portal");
                    // The emitter radius matches the portal mesh's bounding sphere, and the
                    // emitter starts disabled.
                    node.emitter = new DiskParticleEmitter(50, DiskParticleEmitter.Orientation.FORWARD, mesh.BoundingSphere.Radius);
                    node.emitter.AddParticleSystem(particles);
                    node.emitter.Enabled = false;
                    node.reference = mesh;
                    trailEmitter.Add(node);
                }
            }
        }

        public override void PrepareToDrop()
        {
            PrepareToDrop(ENTITY_SPAWNHEIGHT, 8, 0.5f);
        }

        public override void Spawn(Quaternion origin)
        {
            base.Spawn(origin);
            ConfigureToWander();
            VelocityBlendRate = 2.0f;
            Health = MAX_HEALTH;
            // The first group arrives one second after spawning, and later ones every five
            // seconds.
            entitySpawnTimer = 1;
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
            HUD hud = Program.game.Hud;
            // For example, 250 of 500 health shows a half-full bar.
            hud.SetBossHP((float)Health / (float)MAX_HEALTH);
        }

        public override void Think(float frametime)
        {
            base.Think(frametime);
            EnableEngineTrail(CanUpdatePhysics);
            Orientation = GameUtil.GetLocalOrientation(Vector3.Transform(-Vector3.UnitZ, Velocity));
            Model.SetEffectParameter("Time", spawnTime + timeElapsed);
            if (CanUpdatePhysics)
            {
                // The timer only runs while CanUpdatePhysics is true, so no groups spawn
                // otherwise.
                entitySpawnTimer = Math.Max(0, entitySpawnTimer - frametime);
                if (entitySpawnTimer <= 0)
                {
                    entitySpawnTimer = 5f;
                    SpawnGroup(MAX_HEALTH, 0, true);
                }
            }
        }


        public override void Draw(InstancedModelBatch instancedModelBatch)
        {
            base.Draw(instancedModelBatch);
        }
    }
}
