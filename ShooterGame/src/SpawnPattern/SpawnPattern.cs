/*
 * Names the layouts a spawn group can follow.
 */
using System;

using Microsoft.Xna.Framework;

namespace SpawnPattern
{
    public enum SpawnPattern
    {
        Random,
        Spiral,
        Circle,
        AxisX,
        AxisY,
        AxisZ,
        Cross
    }
}
