namespace ShooterGame
{
	using System;
	using Particle3D;
	using Microsoft.Xna.Framework;
	 
	/// <summary>
	/// Implements an entity that emits a particle effect for a limited time.
	/// </summary>
	public class EffectEntity : Entity
	{
		/// <summary>
		/// The particle emitter.
		/// </summary>
		protected ParticleEmitter emitter;

		/// <summary>
		/// Effects can't be interacted with.
		/// </summary>
		public override bool IsInteractable { get { return false; } }

		/// <summary>
		/// Gets or sets the name of the particle system.
		/// </summary>
		public string ParticleName { get; set; }

		/// <summary>
		/// Gets or sets the number of particles emitted per second.
		/// </summary>
		public int ParticlesPerSecond { get; set; }

		/// <summary>
		/// Pre-initialize the entity with the default effect configuration
		/// </summary>
		public override void LoadContent()
		{
			base.LoadContent();

			ParticleName = string.Empty;
			ParticlesPerSecond = 10;
		}

		#region Emitters
		/// <summary>
		/// Creates the particle emitter.
		/// </summary>
		/// <returns></returns>
		public virtual ParticleEmitter CreateEmitter()
		{
			return new ParticleEmitter(ParticlesPerSecond, LinearOrigin);
		}
		#endregion

		#region Think

		public override void Spawn(Quaternion origin)
		{
			base.Spawn(origin);
			Health = 3000;
			WaitToDropTime = 0.0f;
			OrbitalHeight = 0.0f;
			   
			// Create the effect and start it.
			if (ParticleName != string.Empty)
			{
				emitter = CreateEmitter();
				emitter.AddParticleSystem(ParticleManager.GetParticleSystem(ParticleName));
				emitter.Enabled = true;
			}
		}
		override public void Think( float frametime )
		{
			base.Think( frametime );
						
			Health = Math.Max( 0, Health - (int)( frametime * 1000.0f )  );
			if(( emitter != null && emitter.Enabled ) && ( Health == -1 || Health > 0 ) )
			{
				emitter.Update( frametime, AbsBounds.Center, Transform );
			}
			else
			{
				DeleteEntity = true;
			}
		}
		#endregion
	}

    /// <summary>
    /// Implements a particle emitter that explodes in a disk pattern.
    /// </summary>
	public class DiskEffectEntity : EffectEntity
	{
        /// <summary>
        /// Gets or sets the radius.
        /// </summary>
        public float Radius { get; set; }
        /// <summary>
        /// Gets or sets the density.
        /// </summary>
        public float Density { get; set; }
        /// <summary>
        /// Gets or sets the direction.
        /// </summary>
        public DiskParticleEmitter.Orientation Direction { get; set; }
        
        /// <summary>
        /// Pre-initialize the entity.
        /// </summary>
        public override void LoadContent()
        {
            base.LoadContent();
            Radius = 100.0f;
            Density = 0.01f;
            Direction = DiskParticleEmitter.Orientation.UP;
        }
        
        #region Emitters
        /// <summary>
        /// Creates the particle emitter.
        /// </summary>
        /// <returns></returns>
        public override ParticleEmitter CreateEmitter()
        {
            return new DiskParticleEmitter(ParticlesPerSecond, Direction, Radius, Density);
        }
        #endregion
    }
}
