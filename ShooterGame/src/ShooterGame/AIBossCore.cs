/*
 * Runs a boss base whose model meshes are sorted by name into engine trails, shields and one weak
 * point. ConfigureModelParts must run before Think or Intersects, because only it creates the
 * lists they read. Think moves each trail emitter to its engine mesh every frame, and
 * EnableEngineTrail switches all of them together. While any shield meshes are listed, Intersects
 * accepts hits only on them.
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

namespace ShooterGame
{
    public class AIBossCore : AnimatedEntity
    {
        /// <summary>
        /// Each entry ties an emitter to the engine mesh it follows.
        /// </summary>
        protected List<ModelMeshNode> trailEmitter;
        protected List<ModelMesh> Shields;
        protected ModelMesh WeakPoint;
        /// <summary>
        /// Reset to 1 on every spawn.
        /// </summary>
        protected float WeakPointScale;

        public void ConfigureModelParts(String weakpoint, String engineParticle)
        {
            // Clearing first leaves WeakPoint null when no mesh name matches.
            WeakPoint = null;
            Shields = new List<ModelMesh>();
            trailEmitter = new List<ModelMeshNode>();

            // Add copies the struct and the emitter is replaced for each mesh, so one shared local
            // is enough.
            ModelMeshNode node = new ModelMeshNode();
            foreach (ModelMesh mesh in Model.GetGraphicsModel().Meshes)
            {
                if (mesh.Name.Contains("engine"))
                {
                    ParticleSystem particleSystem = ParticleManager.GetParticleSystem(engineParticle);
                    node.emitter = new ParticleEmitter(10, Vector3.Zero);
                    node.emitter.AddParticleSystem(particleSystem);
                    node.emitter.Enabled = false;
                    node.reference = mesh;
                    trailEmitter.Add(node);
                }
                else if (!String.IsNullOrEmpty(weakpoint) && mesh.Name.Contains(weakpoint))
                {
                    // A name matching both "engine" and the weak-point text becomes a trail; if
                    // several meshes match, the last one wins.
                    WeakPoint = mesh;
                }
                else if (mesh.Name.Contains("shield"))
                {
                    Effect shieldEffect = mesh.MeshParts[0].Effect;
                    // Only meshes that failed both earlier tests can become shields.
                    Shields.Add(mesh);                    
                }
            }
        }

        public override void LoadContent()
        {
            base.LoadContent();        
        }

        public override void Spawn(Quaternion origin)
        {
            base.Spawn(origin);
            WeakPointScale = 1.0f;
        }

        public override Entity Intersects(Vector3 Center, float Radius)
        {
            // A cheap test against the whole model comes first; a miss returns null without
            // checking any shield.
            if (GameUtil.Intersects(AbsBounds.Center, AbsBounds.Radius, Center, Radius))
            {
                // While shields exist, only they take hits, so the rest of the hull is covered.
                if (Shields.Count > 0)
                {
                    foreach (ModelMesh shield in Shields)
                    {
                        BoundingSphere absBounds = new BoundingSphere(shield.BoundingSphere.Center, shield.BoundingSphere.Radius);
                        // Only the centre goes through Transform; the radius stays the mesh's own.
                        absBounds.Center = Vector3.Transform(absBounds.Center, Transform);
                        if (GameUtil.Intersects(absBounds.Center, absBounds.Radius, Center, Radius))
                        {
                            return this;
                        }
                    }
                }
                else
                {
                    // Without shields, the base test decides.
                    return base.Intersects(Center, Radius);
                }
            }            
            
            return null;
        }

        protected void EnableEngineTrail(bool enabled)
        {
            foreach (ModelMeshNode node in trailEmitter)
            {
                // ParticleEmitter is a class, so setting Enabled through the foreach copy of the
                // struct still reaches the shared emitter.
                node.emitter.Enabled = enabled;
            }
        }

        public override void Think(float frametime)
        {
            Matrix transform = Transform;
            
            Vector3 pos;
            foreach (ModelMeshNode node in trailEmitter)
            {
                // A node with no mesh trails from the entity's origin instead.
                if (node.reference != null)
                    pos = Vector3.Transform(node.reference.BoundingSphere.Center, transform);
                else
                    pos = transform.Translation;
                node.emitter.Update(frametime, pos, transform);
            }
            base.Think(frametime);
        }
    }
}
