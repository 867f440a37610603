/*
 * Drives a timed missile strike. Spawn gives it one hit point and starts a HUD countdown, and
 * UpdatePhysics spins it about the Z axis. Think keeps each engine part's smoke emitter at that
 * part's position and switches the smoke on only once the countdown has run out while the missile
 * is not interactable. When CanUpdatePhysics turns true, Think detonates the missile through
 * Killed. Killed plays the blast and, if the player's bounds touch the missile's, deals damage
 * equal to the player's whole health.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

using Particle3D;
using ContentAssembly;

namespace ShooterGame
{
    public class AIStrikeMissile : InstancedEntity
    {
        /// <summary>
        /// Pairs a trail emitter with the model part whose bounding-sphere centre it follows each
        /// frame.
        /// </summary>
        private struct EngineNode
        {
            public ParticleEmitter emitter;
            public InstancedModelPart reference;
        }
        private List<EngineNode> trailEmitter;

        public AIStrikeMissile()
        {

        }

        public override void LoadContent()
        {
            LoadModel("Models/Projectiles/StrikeMissile");

            trailEmitter = new List<EngineNode>();
            // One struct value serves every engine part; Add stores a copy and the emitter field
            // is reassigned each pass, so every entry gets its own emitter.
            EngineNode node = new EngineNode();
            foreach (InstancedModelPart part in model.ModelParts)
            {
                if (part.Name.Contains("engine"))
                {
                    // The disk radius matches the engine part's bounding sphere, so smoke spreads
                    // across the whole part.
                    node.emitter = new DiskParticleEmitter(15, DiskParticleEmitter.Orientation.UP, part.GetBoundingSphere().Radius);
                    node.emitter.AddParticleSystem(ParticleManager.GetParticleSystem("Particles/LanderTrail"));
                    // Trails stay off until Think enables them.
                    node.emitter.Enabled = false;
                    node.reference = part;
                    trailEmitter.Add(node);
                }
            }
        }
       
        public override void PrepareToDrop()
        {
            PrepareToDrop(ENTITY_SPAWNHEIGHT, 2f, 1f);            
        }

        public override void Spawn(Quaternion origin)
        {
            base.Spawn(origin);
            // With one hit point, any damage destroys it.
            Health = 1;
            Program.game.Hud.SetETATimer(WaitToDropTime, "MISSILE STRIKE");
        }

        public override void Killed(Entity attacker, BulletManager.WeaponType type)
        {            
            Matrix xform = GameUtil.MakeEntityTransform(Quaternion.Identity, Origin, OrbitalHeight);
            // A null attacker becomes the missile itself, so scoring and base handling always get
            // a source.
            attacker = (attacker == null) ? this : attacker;

            if (IsInteractable)
            {
                if (type != BulletManager.WeaponType.BOMB)
                    AudioManager.PlayCue("ShipExplode");
                AddExplosionEffect(xform.Translation, xform, type);

                Player player = Program.game.LocalPlayer;
                // Skipped when the player shot it down; otherwise Intersects returning the player
                // means the blast reaches them.
                if (attacker != player && player.CanDamage && player.Intersects(AbsBounds.Center, AbsBounds.Radius) == player)
                {
                    // Damage equal to current health kills the player outright.
                    player.ApplyDamage(this, Program.game.LocalPlayer.Health, BulletManager.WeaponType.BOMB);
                }
            }

            SpawnKillPoints(attacker, Origin, 10, type, Player.PointType.TYPE_ASTEROID);        

            base.Killed(attacker, type);            
        }

        public override void UpdatePhysics(float frametime)
        {
            // The angle grows by π/4 per unit of timeElapsed, offset by spawnTime; after 4 units
            // it has turned half a circle.
            float rot = spawnTime + timeElapsed*MathHelper.PiOver4;
            Orientation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, rot);
            base.UpdatePhysics(frametime);            
        }

        public override void Think(float frametime)
        {
            // Self-detonation with CONTACT type as soon as physics may run, which routes through
            // the player-contact check in Killed.
            if( CanUpdatePhysics )
                Killed(this, BulletManager.WeaponType.CONTACT);

            Matrix transform = Transform;

            Vector3 pos;
            foreach (EngineNode node in trailEmitter)
            {
                pos = Vector3.Transform(node.reference.GetBoundingSphere().Center, transform);

                // Smoke shows only once the wait time has run out and the missile is not
                // interactable.
                node.emitter.Enabled = (IsInteractable == false && WaitToDropTime <= 0f);
                node.emitter.Update(frametime, pos, transform);
            }

            base.Think(frametime);
        }
    }
}
