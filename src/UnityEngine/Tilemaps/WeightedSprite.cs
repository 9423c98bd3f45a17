/*
 * Pairs a sprite with an integer weight and is marked serializable so Unity can store it in
 * serialized fields.
 */
using System;

namespace UnityEngine.Tilemaps
{
    [Serializable]
    public struct WeightedSprite
    {
        public Sprite Sprite;
        public int Weight;
    }
}
