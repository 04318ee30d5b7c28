// Stand-in for the host game's API: the engine's Rect and Mathf members that the mod calls.
using System;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        /// <summary>Rounds to the nearest whole number; halves go to the even one.</summary>
        public static float Round(float f) => (float)Math.Round(f);
    }
}
