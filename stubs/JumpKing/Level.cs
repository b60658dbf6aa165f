/*
 * Stand-in for the game's level, not the game itself: two 480x360 screens stacked, written in code,
 * and the collision check that bodies and the mod step through. The lower screen spans world Y
 * 0..360 and holds the floor, a ceiling on the left, a ledge on the right and a slope in the right
 * corner; the upper one spans -360..0 and holds a platform with the wind area above it.
 */
using Microsoft.Xna.Framework;

namespace JumpKing.Level
{
    public static class LevelScreen
    {
        /// <summary>
        /// What one collision check found beside the hit itself; each check clears and refills it.
        /// </summary>
        public class CollisionInfo
        {
            /// <summary>
            /// Zero for a flat block; the unit surface normal when the slope is hit.
            /// </summary>
            public Vector2 normal;
            /// <summary>
            /// True while the hitbox is inside the wind area, hit or not.
            /// </summary>
            public bool wind;
        }
    }

    public static class LevelManager
    {
        /// <summary>
        /// Solid rectangles: side walls over both screens, the floor, the ceiling, the ledge and the
        /// upper platform.
        /// </summary>
        public static readonly Rectangle[] Blocks =
        {
            new Rectangle(0, -360, 16, 720),
            new Rectangle(464, -360, 16, 720),
            new Rectangle(16, 330, 448, 30),
            new Rectangle(16, 200, 120, 14),
            new Rectangle(330, 160, 100, 12),
            new Rectangle(16, -20, 184, 12)
        };

        /// <summary>
        /// Solid below its diagonal from bottom-left to top-right, so it rises towards the right
        /// wall and its surface faces up and left.
        /// </summary>
        public static readonly Rectangle Slope = new Rectangle(404, 270, 60, 60);

        public static readonly Rectangle WindArea = new Rectangle(60, -220, 100, 160);

        /// <summary>
        /// True when the hitbox overlaps a solid block; overlap is then the part of the hitbox inside
        /// it, and Rectangle.Empty otherwise. Edges that only touch do not overlap. Example: an
        /// 18x26 hitbox at (100, 305) overlaps the floor by (100, 330, 18, 1).
        /// </summary>
        public static bool CheckCollision(Rectangle hitbox, out Rectangle overlap, LevelScreen.CollisionInfo info)
        {
            info.normal = Vector2.Zero;
            info.wind = hitbox.Intersects(WindArea);

            foreach (var block in Blocks)
            {
                if (!hitbox.Intersects(block)) continue;
                overlap = Rectangle.Intersect(hitbox, block);
                return true;
            }

            // The overlap's bottom-right corner is the point of the hitbox deepest into the slope;
            // it is inside when it lies below the diagonal, where (x - left) + (y - top) > width.
            overlap = Rectangle.Intersect(hitbox, Slope);
            if (!overlap.IsEmpty && overlap.Right - Slope.Left + overlap.Bottom - Slope.Top > Slope.Width)
            {
                info.normal = Vector2.Normalize(new Vector2(-1f, -1f));
                return true;
            }
            overlap = Rectangle.Empty;
            return false;
        }
    }
}
