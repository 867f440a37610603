using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ContentAssembly
{
    /// <summary>
    /// A model with its own world transform, render states, effect values and playing animation clip.
    /// A model never loaded is inert: it plays no clip and draws nothing.
    /// </summary>
    public class AnimatedModel
    {
        /// <summary>
        /// How long a clip lasts on a model without animation data: it holds its pose that long.
        /// </summary>
        private const float StillClipLength = 1.0f;

        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly RenderStates renderStates = new RenderStates();
        private Model model;
        private Matrix[] bones;
        private GraphicsDevice device;
        private Matrix world = Matrix.Identity;
        private float clipTime;
        private float clipLength;

        public AnimatedModel()
        {
            CurrentAnim = string.Empty;
        }

        public string CurrentAnim { get; private set; }

        public bool AnimComplete
        {
            get { return clipTime >= clipLength; }
        }

        public void Load(string name, GraphicsDevice graphicsDevice)
        {
            device = graphicsDevice;
            model = ThreadSafeContentManager.LoadContent<Model>(name);
            if (model == null) return;

            bones = ModelUtil.GetBoneTransforms(model);
            foreach (var mesh in model.Meshes)
                foreach (var effect in mesh.Effects)
                    if (effect is BasicEffect)
                        ((BasicEffect) effect).EnableDefaultLighting();
        }

        /// <summary>
        /// Starts a clip from its beginning; returns its length in seconds.
        /// </summary>
        public float StartAnim(string name)
        {
            if (model == null) return 0f;

            var clips = model.Tag as IDictionary<string, float>;
            CurrentAnim = name;
            clipTime = 0f;
            if (clips == null || !clips.TryGetValue(name, out clipLength))
                clipLength = StillClipLength;
            return clipLength;
        }

        public BoundingSphere GetModelBounds()
        {
            return model != null ? ModelUtil.GetBounds(model, bones) : new BoundingSphere();
        }

        public Model GetGraphicsModel()
        {
            return model;
        }

        public void Update(float frameTime, Matrix worldTransform)
        {
            world = worldTransform;
            clipTime += frameTime;
        }

        public void Draw(Matrix view, Matrix invView, Matrix projection)
        {
            Draw(view, invView, projection, ModelUtil.GlobalAnimatedModelEffect);
        }

        /// <summary>
        /// Draws every mesh with the given effect instead of the model's own.
        /// </summary>
        public void Draw(Matrix view, Matrix invView, Matrix projection, Effect effect)
        {
            if (model == null) return;

            lock (values)
            {
                renderStates.Apply(device);
                ModelUtil.Draw(device, model, bones, world, view, projection, effect, values);
            }
        }

        public void SetEffectParameter(string name, float value)
        {
            lock (values)
                values[name] = value;
        }

        public void SetEffectParameter(string name, Vector3 value)
        {
            lock (values)
                values[name] = value;
        }

        public void SetRenderState(string name, bool value)
        {
            renderStates.Set(name, value);
        }

        public void SetRenderState(string name, Blend value)
        {
            renderStates.Set(name, value);
        }
    }
}
