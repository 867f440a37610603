using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenderUtil
{
    public class PrimitiveBatch : IDisposable
    {
		const int DefaultBufferSize = 500;

        // The core vertex buffer.
        VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[DefaultBufferSize];
        int positionInBuffer = 0;

        // A basic effect, which contains the shaders that we will use to draw our
        // primitives.
        BasicEffect defaultEffect;
		Effect activeEffect = null;

        // The device that we will issue draw calls to.
        GraphicsDevice device;

        // Hmmm, what could this be?
        PrimitiveType primitiveType;

        // The number of verts that are associated with this primitive type.
        // This is used to figure out how many verts are in the buffer before issuing
        // a draw call.  For example, we could draw a point list, 100 points, but if
        // we use a trianglestrip to represent the primitive, only 2 points would be drawn
        // in a strip of 100 points.
        int numVertsPerPrimitive;

		public Effect Effect {
			set {
				if (value != null) activeEffect = value; else activeEffect = defaultEffect;
			}
			get { return activeEffect; }
		}

		public Matrix ProjectionMatrix {
			get;
			set;
		}

		public Matrix ViewMatrix {
			get;
			set;
		}

        // are we in the middle of a batch?
        bool hasBegun;
        bool isDisposed;

        public PrimitiveBatch(GraphicsDevice graphicsDevice)
        {
            if (graphicsDevice == null)
            {
                throw new ArgumentNullException("graphicsDevice");
            }

            device = graphicsDevice;

            defaultEffect = new BasicEffect(graphicsDevice);
            defaultEffect.VertexColorEnabled = true;
			activeEffect = defaultEffect;
			ViewMatrix = Matrix.Identity;
			
			ProjectionMatrix = Matrix.CreateOrthographicOffCenter(0, graphicsDevice.Viewport.Width, graphicsDevice.Viewport.Height, 0, 0, 1);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose does the real work of removing unmanaged resources from memory
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!isDisposed)
                {
                    if (defaultEffect != null)
                    {
                        defaultEffect.Dispose();
                    }
                    isDisposed = true;
                }
            }
        }

        public void Begin(PrimitiveType primitiveType, Texture2D texture)
        {
            if (hasBegun)
           {
               throw new InvalidOperationException("End must be called before Begin can be called again.");
            }

            if (primitiveType == PrimitiveType.LineStrip || primitiveType == PrimitiveType.TriangleStrip)
            {
                throw new NotSupportedException("The specified primitiveType is not supported by PrimitiveBatch.");
            }

            this.primitiveType = primitiveType;

            numVertsPerPrimitive = NumVertsPerPrimitive(primitiveType);
            
			// setup the vertex processing
			activeEffect.Parameters["Texture"].SetValue(texture);
			if (activeEffect is BasicEffect)
			{
				(activeEffect as BasicEffect).TextureEnabled = texture != null;
				(activeEffect as BasicEffect).View = ViewMatrix;
				(activeEffect as BasicEffect).Projection = ProjectionMatrix;
			}
			activeEffect.CurrentTechnique.Passes[0].Apply();
			
			hasBegun = true;
        }

        public void AddVertex(Vector3 vertex, Color color, Vector2 texcoord)
        {
            if (!hasBegun)
            {
                throw new InvalidOperationException("Begin must be called before AddVertex can be called.");
            }

            // are we starting a new primitive?
            bool newPrimitive = ((positionInBuffer % numVertsPerPrimitive) == 0);

            // If we are starting a new primitive ON the last vertex in the buffer
            // we can just flush rather than handle the buffer wrap around case below.
            if ((newPrimitive) && ((positionInBuffer + numVertsPerPrimitive) >= vertices.Length))
            {
                Flush();
            }

            // Add the vertex to the buffer.
            vertices[positionInBuffer].Position = vertex;
            vertices[positionInBuffer].Color = color;
            vertices[positionInBuffer].TextureCoordinate = texcoord;
            positionInBuffer++;
        }

        /// <summary>
        /// End is called once all the primitives have been drawn using AddVertex.
        /// it will call Flush to actually submit the draw call to the graphics card.
        /// </summary>
        public void End()
        {
            if (!hasBegun)
            {
                throw new InvalidOperationException("Begin must be called before End can be called.");
            }

            // Draw whatever the user wanted us to draw
            Flush();

            hasBegun = false;
        }

        private void Flush()
        {
            if (!hasBegun)
            {
                throw new InvalidOperationException("Begin must be called before Flush can be called.");
            }

            // no work to do
            if (positionInBuffer == 0)
            {
                return;
            }

            // Determine how many primitives we're drawing.
            int primitiveCount = positionInBuffer / numVertsPerPrimitive;
			device.DrawUserPrimitives<VertexPositionColorTexture>(primitiveType, vertices, 0, primitiveCount);
			
            positionInBuffer = 0;
        }

        private static int NumVertsPerPrimitive(PrimitiveType primitive)
        {
            int numVertsPerPrimitive;

            switch (primitive)
            {
                case PrimitiveType.LineList:
                    numVertsPerPrimitive = 2;
                    break;
                case PrimitiveType.TriangleList:
                    numVertsPerPrimitive = 3;
                    break;
                case PrimitiveType.LineStrip:
                case PrimitiveType.TriangleStrip:
                default:
                    throw new InvalidOperationException("primitive is not valid");
            }

            return numVertsPerPrimitive;
        }
    }
}
