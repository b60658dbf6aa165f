/*
 * Stand-in for the game's player, not the game itself: the entity registry, the player, its body
 * and its jump state, by the names the mod looks up. Space on the ground charges a jump, and
 * releasing it or a full charge jumps; Left/Right (or A/D) walk when not charging and aim the jump.
 */
using System;
using System.Collections.Generic;
using JumpKing;
using JumpKing.Level;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace EntityComponent
{
    public class EntityManager
    {
        public static EntityManager instance;

        private readonly List<object> m_entities = new List<object>();

        public void AddEntity(object entity)
        {
            m_entities.Add(entity);
        }

        /// <summary>
        /// The first registered entity of type T, or null when there is none.
        /// </summary>
        public T Find<T>() where T : class
        {
            foreach (object entity in m_entities)
            {
                if (entity is T found) return found;
            }
            return null;
        }
    }
}

namespace JumpKing.Player
{
    public class PlayerEntity
    {
        private const float WALK_SPEED = 2f;

        private readonly BodyComp m_body;
        private readonly JumpState m_jump;

        public PlayerEntity(Vector2 position)
        {
            m_body = new BodyComp { position = position };
            m_jump = new JumpState(this);
        }

        internal BodyComp Body => m_body;

        /// <summary>
        /// -1 for Left or A, 1 for Right or D, 0 for both or neither.
        /// </summary>
        internal static int GetDirection(KeyboardState keys)
        {
            int right = keys.IsKeyDown(Keys.Right) || keys.IsKeyDown(Keys.D) ? 1 : 0;
            int left = keys.IsKeyDown(Keys.Left) || keys.IsKeyDown(Keys.A) ? 1 : 0;
            return right - left;
        }

        /// <summary>
        /// Moves the body first, so on the frame of a jump the body's velocity is the launch velocity
        /// and the next frame moves by it. Only a grounded player charges, jumps or walks.
        /// </summary>
        public void Update(KeyboardState keys)
        {
            if (!m_body.Update()) return;

            m_body.velocity = Vector2.Zero;
            if (m_jump.Update(keys)) return;
            m_body.velocity.X = GetDirection(keys) * WALK_SPEED;
        }
    }

    public class BodyComp
    {
        public const int WIDTH = 18, HEIGHT = 26;

        /// <summary>
        /// Top-left of the hitbox, in world pixels.
        /// </summary>
        public Vector2 position;
        /// <summary>
        /// Pixels per frame; up is -Y.
        /// </summary>
        public Vector2 velocity;

        private readonly LevelScreen.CollisionInfo m_info = new LevelScreen.CollisionInfo();

        public Rectangle GetHitbox()
        {
            return new Rectangle((int)position.X, (int)position.Y, WIDTH, HEIGHT);
        }

        /// <summary>
        /// True when a flat block lies one pixel below the hitbox; the slope is no ground.
        /// </summary>
        private bool IsOnGround()
        {
            var below = GetHitbox();
            below.Y++;
            return LevelManager.CheckCollision(below, out _, m_info) && m_info.normal == Vector2.Zero;
        }

        /// <summary>
        /// One frame: moves X then Y through the level's collision check, then, in the air, adds the
        /// wind inside the wind area and gravity up to MAX_FALL. A wall reverses X scaled by BOUNCE,
        /// a floor stops the body on its top, a ceiling stops the rise, and the slope keeps only the
        /// motion along its surface. Returns whether the body ends the frame on the ground.
        /// </summary>
        public bool Update()
        {
            position.X += velocity.X;
            if (LevelManager.CheckCollision(GetHitbox(), out _, m_info))
            {
                position.X -= velocity.X;
                if (m_info.normal == Vector2.Zero)
                    velocity.X *= -PlayerValues.BOUNCE;
                else
                    Slide(m_info.normal);
            }

            position.Y += velocity.Y;
            if (LevelManager.CheckCollision(GetHitbox(), out var overlap, m_info))
            {
                if (m_info.normal != Vector2.Zero)
                {
                    position.Y -= velocity.Y;
                    Slide(m_info.normal);
                }
                else if (velocity.Y > 0f)
                {
                    position.Y = overlap.Top - HEIGHT;
                    velocity = Vector2.Zero;
                }
                else
                {
                    position.Y = overlap.Bottom;
                    velocity.Y = 0f;
                }
            }

            bool inWind = m_info.wind;
            if (IsOnGround()) return true;
            if (inWind) velocity.X += WindManager.CurrentVelocity;
            velocity.Y = Math.Min(velocity.Y + PlayerValues.GRAVITY, PlayerValues.MAX_FALL);
            return false;
        }

        /// <summary>
        /// Drops the part of the velocity that runs into the surface. Example: (3, 0) against the
        /// normal (-0.707, -0.707) becomes (1.5, -1.5), up the slope.
        /// </summary>
        private void Slide(Vector2 normal)
        {
            float into = Vector2.Dot(velocity, normal);
            if (into < 0f) velocity -= into * normal;
        }
    }

    public class JumpState
    {
        private readonly BodyComp m_body;
        /// <summary>
        /// Seconds charged; each update while Space is held adds one 60th.
        /// </summary>
        private float m_timer;
        private int m_direction;

        public JumpState(PlayerEntity player)
        {
            m_body = player.Body;
        }

        public float CHARGE_TIME => 0.6f;

        /// <summary>
        /// Charges while Space is held and jumps on its release or at a full charge. Returns true
        /// while charging and on the frame of the jump, when the player must not walk.
        /// </summary>
        public bool Update(KeyboardState keys)
        {
            m_direction = PlayerEntity.GetDirection(keys);
            if (keys.IsKeyDown(Keys.Space))
            {
                m_timer += 1f / 60f;
                if (m_timer >= CHARGE_TIME) DoJump();
                return true;
            }
            if (m_timer <= 0f) return false;
            DoJump();
            return true;
        }

        /// <summary>
        /// Launch velocity: the held direction times SPEED across, the charged fraction times JUMP
        /// up. Example: half a charge, holding Right, gives (3, -5).
        /// </summary>
        public void DoJump()
        {
            float fraction = MathHelper.Clamp(m_timer / CHARGE_TIME, 0f, 1f);
            m_body.velocity = new Vector2(m_direction * PlayerValues.SPEED, fraction * PlayerValues.JUMP);
            m_timer = 0f;
        }
    }
}
