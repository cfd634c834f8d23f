using UnityEngine;

namespace HopSlash
{
    /// <summary>
    /// The gameplay pointer while the OS cursor is locked: it moves only by raw mouse deltas times
    /// the sensitivity and stays on the framebuffer, 0 to extent - 1 pixels on each axis.
    /// </summary>
    public sealed class RelativePointer
    {
        Vector2 extent;
        public Vector2 Position { get; private set; }

        /// <summary>A new run starts the pointer at the screen centre.</summary>
        public void Reset(Vector2 extent)
        {
            this.extent = extent;
            Position = Clamp(extent * .5f);
        }

        /// <summary>
        /// A resolution change keeps the pointer at the same fraction of the screen, so it stays
        /// over the same part of the stage.
        /// </summary>
        public void Resize(Vector2 next)
        {
            Vector2 position = extent.x > 0 && extent.y > 0
                ? new Vector2(Position.x / extent.x * next.x, Position.y / extent.y * next.y)
                : next * .5f;
            extent = next;
            Position = Clamp(position);
        }

        public void Move(Vector2 delta, float sensitivity)
        {
            Position = Clamp(Position + delta * sensitivity);
        }

        Vector2 Clamp(Vector2 point)
        {
            return new Vector2(Mathf.Clamp(point.x, 0, Mathf.Max(0, extent.x - 1)), Mathf.Clamp(point.y, 0, Mathf.Max(0, extent.y - 1)));
        }
    }
}
