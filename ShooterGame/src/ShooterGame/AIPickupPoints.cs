/*
 * Bonus-points pickup: an additively blended model worth 10 points that lasts 20 seconds. It spins
 * at a random rate and moves toward the player faster with each augmentVortex upgrade level. Its
 * speed eases each frame toward 2 plus the upgrade bonus.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ContentAssembly;
using ShooterGame;

namespace ShooterGame
{
    /// <summary>
    /// Extra money that bribes the player into moving closer to the AIPlanet
    /// </summary>
    public class AIPickupPoints : AIPickup
    {
        private const float MAX_MOVESPEED = 2.0f;

        public AIPickupPoints()
        {
            if (LoadModel("Models/Items/BonusPoints"))
            {
                // Additive blending
                model.SetRenderState("SourceBlend", Blend.SourceAlpha);
                model.SetRenderState("DestinationBlend", Blend.One);
                // Depth writes and culling are turned off so overlapping glowing pickups do not
                // hide each other and show from both sides.
                model.SetRenderState("DepthBufferWriteEnable", false);
                model.SetRenderState("EnableCulling", false);
            }
        }

        public override void PrepareToDrop()
        {
            PrepareToDrop(0, 0, 1);
        }

        public override void Spawn(Quaternion origin)
        {
            base.Spawn(origin);

            // Assign random spinrate
            Spinrate = GameUtil.GetRandomVelocity(MathHelper.TwoPi);
            InitializeBounds();
            // Overrides the avoidance radius that InitializeBounds just set, so these pickups
            // never steer apart.
            AvoidanceRadius = 0;

            // Assign points
            SetParameters(10, BulletManager.WeaponType.CONTACT, Player.PointType.TYPE_PICKUP);

            // Lasts x milliseconds
            Health = 20000;

            // Minvalue upgrade - increase movespeed
            MoveSpeed = ComputeMoveSpeed();
        }

        private float ComputeMoveSpeed()
        {
            int vortexLevel = Program.game.GameSave.GameData.upgrades.augmentVortex;
            // Each upgrade level adds 2/3: level 0 gives 0, level 3 gives 2. Lerp does not clamp,
            // so a level of 6 would give 4.
            float amount = vortexLevel / (float)GameStorage.SaveGameData.PerkLimits.VORTEX;
            return MathHelper.Lerp(0, 2.0f, amount);
        }

        public override void UpdatePhysics(float frametime)
        {
            if (CanUpdatePhysics)
            {
                float targetSpeed = 2.0f + ComputeMoveSpeed();
                // Eases toward the target by frametime × ENTITY_HITFADETIME of the gap each step,
                // instead of jumping to it.
                MoveSpeed = MathHelper.Lerp(MoveSpeed, targetSpeed, frametime * ENTITY_HITFADETIME);
            }
            
            
            
            base.UpdatePhysics(frametime);
        }
    }
}
