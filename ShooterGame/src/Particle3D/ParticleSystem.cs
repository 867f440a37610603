#region Using Statements

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;
#endregion

namespace Particle3D
{
	public abstract class ParticleSystem
	{
		virtual public bool PostProcessed{ get{ return false; } }

		/// <summary>
		/// Returns true if the particle system requires the particle system manager to update it at least once.
		/// </summary>
		/// <remarks>
		/// This is useful for particle systems whose Update method will result in draw calls to the graphics system.
		/// Generally, only postprocessed particle systems would set this, since they have more overhead than regular
		/// particle systems.
		/// </remarks>
		public virtual bool NeedsUpdates { get { return false; } }

		/// <summary>
		/// Resets all state in the particle system to it's initial conditions.
		/// </summary>
		public abstract void Reset();
		public abstract void LoadContent( GraphicsDevice gdevice );
		public abstract void AddParticle( Vector3 position, Vector3 velocity, Matrix orientation );
		public abstract void Update( float frametime );
		public abstract void Draw( GameTime gameTime );
	}
}
