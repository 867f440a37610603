/*
 * Describes one particle vertex: a Short2 corner, a start position, a velocity, a packed random
 * color and a time. The VertexDeclaration's byte offsets follow the fields in declaration order.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace Particle3D
{
    internal struct ParticleVertex
    {
        public Short2 Corner;

		public Vector3 Position;
        public Vector3 Velocity;
        public Color Random;
        public float Time;

        /// <summary>
        /// 36 bytes in all: Short2 takes 4, each Vector3 12, the Color 4 and the float 4. This
        /// equals the end of the last declared element, which starts at offset 32.
        /// </summary>
        public const int SizeInBytes = 2 * 2 + 12 * 2 + 4 + 4;

        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration
        (
            new VertexElement(0, VertexElementFormat.Short2, VertexElementUsage.Position, 0),
			new VertexElement(4, VertexElementFormat.Vector3, VertexElementUsage.Position, 1),
            new VertexElement(16, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(28, VertexElementFormat.Color, VertexElementUsage.Color, 0),
            new VertexElement(32, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 0)
        );
    }
}
