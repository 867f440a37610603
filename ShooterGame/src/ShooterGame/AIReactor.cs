/*
 * Counts down after it lands, then detonates: when the timer runs out, or when something destroys
 * it, it spawns a SuperBomb at its origin. Spawn sets the timer. Think lowers it only while
 * CanUpdatePhysics is true, raises the siren and HUD countdown as it crosses ten, and calls Killed
 * with no attacker at zero. Killed clears that HUD countdown, awards points and creates the bomb.
 * UpdatePhysics computes the spin and bob offset that the Transform override applies, and Draw
 * shows the remaining seconds in red.
 */
using Microsoft.Xna.Framework;
using Particle3D;
using System;

namespace ShooterGame
{
    public class AIReactor : InstancedEntity
    {
        const float DEONATION_WARNINGTIME = 10;
        float OffsetModel;
        float DetonationTimer;

        ParticleEmitter trailEmitter;

        public AIReactor()
            : base()
        {
        }

        public override void Killed(Entity attacker, BulletManager.WeaponType type)
        {
            // The HUD countdown was only set once the timer dropped below ten, so it is only
            // cleared in that case.
            if (DetonationTimer < DEONATION_WARNINGTIME)
            {
                Program.game.Hud.SetETATimer(0, String.Empty);
            }

            SpawnKillPoints(attacker, Origin, 10, type, Player.PointType.TYPE_SPACEJUNK);
            // Credit goes to the owner of the attacking entity, so both the bomb and base.Killed
            // receive the owner rather than the entity itself.
            if (attacker != null && attacker.Owner != null)
            {
                attacker = attacker.Owner;
            }

            // Create bomb!
            SuperBomb bomb = SpawnPattern.SpawnPatternEvent.AllocEntity(typeof(SuperBomb)) as SuperBomb;
            Program.game.SpawnedEntities.Add(bomb);
            bomb.InitializeBomb(attacker, Origin);

            base.Killed(attacker, type);
        }

        public override bool AddImpactEffect(Vector3 origin, Matrix transform)
        {
            // The parent gets the first chance to draw the impact effect; the reactor adds its own
            // only when there is no parent or the parent returns false.
            if (Parent == null || !Parent.AddImpactEffect(origin, base.Transform))
            {
                ParticleManager.AddImpactEffect(origin, base.Transform);
            }

            return true;
        }

        /// <summary>
        /// Drops this instantiation of the enemy class in space.
        /// </summary>
        public override void PrepareToDrop()
        {
            PrepareToDrop(ENTITY_SPAWNHEIGHT, 1, 1);
        }

        public override void LoadContent()
        {
            LoadModel("Models/Characters/Reactor");

            trailEmitter = new ParticleEmitter(4, Vector3.Zero);
            ParticleSystem trailParticle = ParticleManager.GetParticleSystem("Particles/ExplosionSmoke");
            trailEmitter.AddParticleSystem(trailParticle);
        }

        public override void Spawn(Quaternion origin)
        {
            base.Spawn(origin);
            // This gives 20 units of frametime before detonation, with the warning starting at the
            // halfway point.
            DetonationTimer = 10f * 2.0f;
            Velocity = Quaternion.Identity;
            Health = 10;
            trailEmitter.Enabled = false;
        }

        public override void UpdatePhysics(float frametime)
        {
            // Scaling by two pi gives one sine cycle per unit of time; the Z rotation runs at a
            // quarter of that, so one full turn takes 4 units.
            float finalTime = (spawnTime + timeElapsed) * MathHelper.TwoPi;
            Orientation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, finalTime * 0.25f);
            OffsetModel = (float)Math.Sin(finalTime) * (Bounds.Radius * ENTITY_HITFADETIME);
            // The trail is active only while physics run; Spawn turns it off until then.
            trailEmitter.Enabled = CanUpdatePhysics;

            base.UpdatePhysics(frametime);
        }

        public override void Think(float frametime)
        {
            // This captures CanUpdatePhysics from before base.Think, so the landing effect below
            // fires only on the frame where base.Think turns it on.
            bool thinkReturn = CanUpdatePhysics;
            if (CanUpdatePhysics)
            {
                // Warning indicator 
                if (DetonationTimer > DEONATION_WARNINGTIME && DetonationTimer - frametime < DEONATION_WARNINGTIME)
                {
                    AudioManager.PlayCue("WarningSiren");
                    Program.game.Hud.SetETATimer((float)Math.Floor(DetonationTimer), "PLASMA DETONATION");
                }

                // The clamp at zero keeps the drawn text from going negative.
                DetonationTimer = Math.Max(0, DetonationTimer - frametime);

                if (DetonationTimer <= 0)
                {
                    AudioManager.PlayCue("MenuError");
                    Killed(null, BulletManager.WeaponType.CONTACT);
                }
            }

            trailEmitter.Update(frametime, LinearOrigin, Transform);

            base.Think(frametime);
            if (CanUpdatePhysics && !thinkReturn)
            {
                // Spawn an explosion effect when we enter a map.
                ParticleManager.AddHalfSphereEffect(ParticleManager.GetParticleSystem("Particles/ExplosionSmoke"),
                                                    AbsBounds.Center, Bounds.Radius, Transform, 50f, 4);
                AudioManager.PlayCue("ReactorLanded");
            }
        }

        public override void Draw(ContentAssembly.InstancedModelBatch instancedModelBatch)
        {
            base.Draw(instancedModelBatch);

            if (DetonationTimer < DEONATION_WARNINGTIME)
            {
                // Display indicator
                Vector3 textPos = LinearOrigin;
                // For example, 7.8 truncates to 7 and displays as "0:07".
                string text = "0:" + ((int)DetonationTimer).ToString("00");

                // This pushes the text out by one radius, along the direction from the world
                // origin to the reactor.
                textPos += Vector3.Normalize(textPos) * Bounds.Radius;

                RenderManager.AddWorldText(text, Color.Red, textPos, 0f, 0f, 0.3f, 0f);
            }
        }

        public override Matrix Transform
        {
            get
            {
                // While active, the transform includes the bob offset, so the impact effects and
                // the trail follow the moving model.
                if (CanUpdatePhysics)
                {
                    return GameUtil.MakeEntityTransform(Orientation, Origin, OffsetModel);
                }
                else
                {
                    return base.Transform;
                }
            }
        }
    }
}
