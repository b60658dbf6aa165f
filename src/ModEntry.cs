/*
 * Hooks the game's jump state, update and draw methods through Harmony, and shares state between
 * those hooks in static fields. Init looks up game types and members by name once. It patches the
 * jump-state constructor so the newest instance is remembered, and patches DoJump to capture the
 * charge before the jump and log the velocity after it. Each update polls F2–F4 so a key acts once
 * per press: F2 cycles the mode, F3 saves the body position and F4 restores it. Each draw in
 * Formula mode reads the charge, estimates the launch velocity and steps a simulated hitbox
 * through the level's collision check, drawing the path and a landing marker.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using JumpKing;
using JumpKing.Player;
using JumpKing.Level;
using JumpKing.API;
using EntityComponent;
using HarmonyLib;
using System.Reflection;

namespace TrajectoryPredictor
{
    /// <summary>
    /// F2 cycles through these by integer index modulo 3, so the member count and that modulus must
    /// agree.
    /// </summary>
    public enum Mode { Off, Formula, Calibrate }

    public static class ModEntry
    {
        /// <summary>
        /// Key states from the previous update; a hotkey fires only on the frame its key goes from
        /// up to down, so holding it acts once.
        /// </summary>
        private static bool _f2WasDown, _f3WasDown, _f4WasDown;
        /// <summary>
        /// Starts in Formula, so the arc shows without any key press; OnGameDraw sets it to Off
        /// when an exception escapes.
        /// </summary>
        public static Mode CurrentMode = Mode.Formula;

        private static Texture2D _pixel;
        private static Harmony _harmony;
        private static string _logPath;

        /// <summary>
        /// Most recently constructed jump-state object, set by the constructor postfix. Until one
        /// exists, GetChargePercent returns zero and nothing is drawn.
        /// </summary>
        private static object _liveJumpState;

        // Reflected types / members
        private static Type _jumpStateType, _playerValuesType;
        private static Type _levelManagerType, _collisionInfoType;
        private static Type _cameraType, _windManagerType;

        /// <summary>
        /// Any of these stays null when its lookup fails. DrawArc then treats collisions as never
        /// hitting and wind as absent, instead of failing.
        /// </summary>
        private static MethodInfo _checkCollisionMethod;
        private static MethodInfo _updateCameraMethod;
        private static PropertyInfo _windVelocityProp;
        private static FieldInfo _infoWindField, _infoNormalField;

        private static bool _initialized;
        /// <summary>
        /// Null until F3 first stores a position, which keeps F4 inert before then.
        /// </summary>
        private static Vector2? _savedPos;

        /// <summary>
        /// Written by the DoJump prefix before the original method runs and read by the postfix
        /// after it; -1 marks a failed read.
        /// </summary>
        private static float _pendingChargePercent; // captured in Prefix, read in Postfix

        public static void Init()
        {
            // Makes repeated calls harmless, so each method is patched only once.
            if (_initialized) return;
            _initialized = true;

            _logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "trajectory_calibration.log");
            // Every failure inside is swallowed, so a missing member leaves the mod partly or
            // wholly inactive with no error shown.
            try
            {
                _harmony = new Harmony("com.you.trajectorypredictor");

                _jumpStateType = AccessTools.TypeByName("JumpKing.Player.JumpState");
                _playerValuesType = AccessTools.TypeByName("JumpKing.PlayerValues");
                _levelManagerType = AccessTools.TypeByName("JumpKing.Level.LevelManager");
                _collisionInfoType = AccessTools.TypeByName("JumpKing.Level.LevelScreen+CollisionInfo");
                _cameraType = AccessTools.TypeByName("JumpKing.Camera");
                _windManagerType = AccessTools.TypeByName("JumpKing.WindManager");

                if (_levelManagerType != null)
                    _checkCollisionMethod = AccessTools.Method(_levelManagerType, "CheckCollision");

                if (_cameraType != null)
                    _updateCameraMethod = AccessTools.Method(_cameraType, "UpdateCamera", new[] { typeof(Point) });

                if (_windManagerType != null)
                    _windVelocityProp = AccessTools.Property(_windManagerType, "CurrentVelocity");

                if (_collisionInfoType != null)
                {
                    _infoWindField = AccessTools.Field(_collisionInfoType, "wind");
                    _infoNormalField = AccessTools.Field(_collisionInfoType, "normal");
                }

                // Without these two types no patch is applied; the optional lookups above only
                // weaken the simulation.
                if (_jumpStateType == null || _playerValuesType == null) return;

                var ctor = AccessTools.Constructor(_jumpStateType,
                                                   new[] { typeof(JumpKing.Player.PlayerEntity) },
                                                   false);
                // Harmony binds the new instance to the postfix's parameter by its name,
                // __instance.
                _harmony.Patch(ctor, postfix: new HarmonyMethod(typeof(ModEntry), nameof(OnJumpStateCreated)));

                var doJump = AccessTools.Method(_jumpStateType, "DoJump");
                // The prefix reads the timer before DoJump changes state, and the postfix reads
                // the body velocity DoJump produced.
                _harmony.Patch(doJump,
                               prefix: new HarmonyMethod(typeof(ModEntry), nameof(OnDoJumpPrefix)),
                               postfix: new HarmonyMethod(typeof(ModEntry), nameof(OnDoJumpPostfix)));

                _harmony.Patch(
                    AccessTools.Method(typeof(Game1), "MyUpdate"),
                    postfix: new HarmonyMethod(typeof(ModEntry), nameof(OnGameUpdate)));

                _harmony.Patch(
                    AccessTools.Method(typeof(Game1), "MyDraw"),
                    postfix: new HarmonyMethod(typeof(ModEntry), nameof(OnGameDraw)));
            }
            catch { }
        }

        private static void OnJumpStateCreated(object __instance)
        {
            _liveJumpState = __instance;
        }

        private static void OnGameUpdate()
        {
            var ks = Keyboard.GetState();

            bool f2 = ks.IsKeyDown(Keys.F2);
            // Example: Formula (1) becomes Calibrate (2), and Calibrate becomes (2+1)%3 = 0, which
            // is Off.
            if (f2 && !_f2WasDown) CurrentMode = (Mode)(((int)CurrentMode + 1) % 3);
            _f2WasDown = f2;

            bool f3 = ks.IsKeyDown(Keys.F3);
            if (f3 && !_f3WasDown)
            {
                var player = EntityManager.instance?.Find<PlayerEntity>();
                if (player != null)
                {
                    var body = Traverse.Create(player).Field("m_body").GetValue<BodyComp>();
                    if (body != null) _savedPos = body.position;
                }
            }
            _f3WasDown = f3;

            bool f4 = ks.IsKeyDown(Keys.F4);
            if (f4 && !_f4WasDown && _savedPos.HasValue)
            {
                var player = EntityManager.instance?.Find<PlayerEntity>();
                if (player != null)
                {
                    var body = Traverse.Create(player).Field("m_body").GetValue<BodyComp>();
                    if (body != null)
                    {
                        // Zeroing velocity stops the restored body from carrying its old motion.
                        // The camera is re-centred on the hitbox, unless UpdateCamera was not
                        // found.
                        body.position = _savedPos.Value;
                        body.velocity = Vector2.Zero;
                        _updateCameraMethod?.Invoke(null, new object[] { body.GetHitbox().Center });
                    }
                }
            }
            _f4WasDown = f4;
        }

        private static void OnGameDraw()
        {
            // Only Formula draws; Calibrate acts solely in the DoJump postfix.
            if (CurrentMode != Mode.Formula) return;

            // Any exception switches the mode to Off, so a broken reflection path stops the
            // overlay instead of throwing on every frame.
            try
            {
                var game = Game1.instance;
                var player = EntityManager.instance?.Find<PlayerEntity>();
                if (game == null || player == null) return;

                var body = Traverse.Create(player).Field("m_body").GetValue<BodyComp>();
                float chargePercent = GetChargePercent();
                // A charge at or below 1% counts as not charging; this also covers the case where
                // no jump state exists yet.
                if (body == null || chargePercent <= 0.01f) return;

                float facingDirection = GetInputDirection();

                Vector2 position = body.position;
                Vector2 velocity = EstimateLaunchVelocity(chargePercent, facingDirection);

                EnsurePixel(game.GraphicsDevice);
                var spriteBatch = Traverse.Create(game).Field("spriteBatch").GetValue<SpriteBatch>();
                DrawArc(spriteBatch, position, velocity);
            }
            catch { CurrentMode = Mode.Off; }
        }


        private static float GetChargePercent()
        {
            if (_liveJumpState == null) return 0f;

            float timer = (float)Traverse.Create(_liveJumpState).Field("m_timer").GetValue();
            float chargeMax = (float)Traverse.Create(_liveJumpState).Property("CHARGE_TIME").GetValue();

            // Example: timer 0.3 over CHARGE_TIME 0.6 gives 0.5. A non-positive maximum returns 0
            // rather than dividing, and the clamp keeps the result in 0..1.
            return chargeMax > 0f ? MathHelper.Clamp(timer / chargeMax, 0f, 1f) : 0f;
        }

        private static float GetInputDirection()
        {
            var kb = Keyboard.GetState();
            bool left = kb.IsKeyDown(Keys.Left) || kb.IsKeyDown(Keys.A);
            bool right = kb.IsKeyDown(Keys.Right) || kb.IsKeyDown(Keys.D);

            // Both keys or neither gives 0, which means a straight vertical launch.
            if (left && !right) return -1f;
            if (right && !left) return 1f;
            return 0f;
        }

        /// <summary>
        /// Launch velocity for a charge fraction:
        /// <c>velocity.Y = JUMP * MathHelper.Clamp(chargePercent + 0.055f, 0, 1)</c>
        /// <c>velocity.X = direction * SPEED</c>
        /// Both read live from PlayerValues via reflection.
        /// </summary>
        private static Vector2 EstimateLaunchVelocity(float chargePercent, float direction)
        {
            // Read through reflection on every call, so the estimate follows the current
            // PlayerValues.
            float jump = (float)AccessTools.PropertyGetter(_playerValuesType, "JUMP").Invoke(null, null);
            float speed = (float)AccessTools.PropertyGetter(_playerValuesType, "SPEED").Invoke(null, null);

            // The offset is added before clamping. A charge of 0 still gives about 0.055 of JUMP,
            // 0.5 gives about 0.555, and anything from about 0.945 up gives the full JUMP.
            float effective = MathHelper.Clamp(chargePercent + 0.054999996f, 0f, 1f);

            return new Vector2(direction * speed, jump * effective);
        }

        /// <summary>
        /// Projects velocity onto the surface tangent, which drops the part along the normal.
        /// Example: velocity (3,4) with normal (0,-1) gives tangent (-1,0), dot -3, result (3,0). A
        /// zero normal returns the velocity unchanged.
        /// </summary>
        private static Vector2 GetSlopeSlideVelocity(Vector2 velocity, Vector2 normal)
        {
            if (normal.LengthSquared() == 0f) return velocity;
            normal.Normalize();
            var tangent = new Vector2(normal.Y, -normal.X);
            return Vector2.Dot(velocity, tangent) * tangent;
        }

        /// <summary>
        /// Each step moves and tests X first, then Y, so a hit on one axis is undone without losing
        /// the other axis's motion. The loop runs at most 200 steps per draw.
        /// </summary>
        private static void DrawArc(SpriteBatch sb, Vector2 start, Vector2 velocity)
        {
            float gravity = (float)AccessTools.PropertyGetter(_playerValuesType, "GRAVITY").Invoke(null, null);
            float maxFall = (float)AccessTools.PropertyGetter(_playerValuesType, "MAX_FALL").Invoke(null, null);
            float bounce = (float)AccessTools.PropertyGetter(_playerValuesType, "BOUNCE").Invoke(null, null);

            // Fixed hitbox size; bodyOffset turns the top-left position into the bottom-centre
            // point that the path is drawn through.
            const int bodyW = 18, bodyH = 26;
            Vector2 bodyOffset = new Vector2(bodyW / 2f, bodyH);

            Vector2 pos = start;
            Vector2 vel = velocity;
            Vector2 lastWorldCenter = start + bodyOffset;

            // One collision-info object is reused. CheckCollision receives it as args[2], and the
            // normal and wind flag are read back from args[2] after each call.
            object info = _collisionInfoType != null
                        ? Activator.CreateInstance(_collisionInfoType)
                        : null;
            var args = new object[3];

            for (int i = 0; i < 200; i++)
            {
                pos.X += vel.X;
                args[0] = new Rectangle((int)pos.X, (int)pos.Y, bodyW, bodyH);
                args[1] = Rectangle.Empty;
                args[2] = info;

                bool hitX = _checkCollisionMethod != null &&
                            (bool)_checkCollisionMethod.Invoke(null, args);

                if (hitX)
                {
                    // Undoing the move keeps the box outside the wall. A flat wall (zero normal)
                    // reverses X scaled by bounce; a slope slides the body only while it moves
                    // into the surface.
                    pos.X -= vel.X;
                    Vector2 normal = _infoNormalField != null
                                   ? (Vector2)_infoNormalField.GetValue(args[2])
                                   : Vector2.Zero;
                    if (normal == Vector2.Zero)
                        vel.X *= -bounce;
                    else
                    {
                        if (Vector2.Dot(vel, normal) < 0f)
                            vel = GetSlopeSlideVelocity(vel, normal);
                    }
                }

                pos.Y += vel.Y;
                args[0] = new Rectangle((int)pos.X, (int)pos.Y, bodyW, bodyH);
                args[1] = Rectangle.Empty;
                args[2] = info;

                bool hitY = _checkCollisionMethod != null &&
                            (bool)_checkCollisionMethod.Invoke(null, args);

                if (hitY)
                {
                    pos.Y -= vel.Y;

                    Vector2 normal = _infoNormalField != null
                                   ? (Vector2)_infoNormalField.GetValue(args[2])
                                   : Vector2.Zero;

                    // Positive Y is moving down. Landing on flat ground ends the path with a final
                    // segment and the marker; a downward hit on a slope slides instead.
                    if (vel.Y > 0f)
                    {
                        if (normal != Vector2.Zero)
                        {
                            if (Vector2.Dot(vel, normal) < 0f)
                                vel = GetSlopeSlideVelocity(vel, normal);
                        }
                        else
                        {
                            Vector2 landWorldCenter = pos + bodyOffset;
                            DrawLine(sb, lastWorldCenter, landWorldCenter, Color.Red, 2f);

                            // The 1×1 pixel, drawn at scale 6 around its centre, becomes a 6×6
                            // yellow square on the landing point.
                            Vector2 impactScreen = Camera.TransformVector2(landWorldCenter);
                            sb.Draw(_pixel,
                                impactScreen,
                                null,
                                Color.Yellow,
                                0f,
                                new Vector2(0.5f, 0.5f),
                                6f,
                                SpriteEffects.None,
                                0f);
                            return;
                        }
                    }
                    else
                    {
                        // Moving up into a flat ceiling stops vertical motion and scales X by
                        // bounce; a sloped ceiling takes only the Y of the slide velocity.
                        if (normal == Vector2.Zero)
                        {
                            vel.Y = 0f;
                            vel.X *= bounce;
                        }
                        else
                        {
                            if (Vector2.Dot(vel, normal) < 0f)
                            {
                                vel.Y = GetSlopeSlideVelocity(vel, normal).Y;
                                vel.X *= bounce;
                            }
                        }
                    }
                }

                // Wind applies when the last collision check flagged a wind tile.
                if (_infoWindField != null && args[2] != null)
                {
                    // args[2] holds the flag from the most recent check, the Y test of this step.
                    // Wind adds its current velocity to X once per step.
                    bool hitWind = (bool)_infoWindField.GetValue(args[2]);
                    if (hitWind && _windVelocityProp != null)
                    {
                        float wind = (float)_windVelocityProp.GetValue(null);
                        vel.X += wind;
                    }
                }

                // Each step adds a segment from the previous centre, so the drawn path follows
                // every simulated position.
                Vector2 currentWorldCenter = pos + bodyOffset;
                DrawLine(sb, lastWorldCenter, currentWorldCenter, Color.Red, 2f);
                lastWorldCenter = currentWorldCenter;

                // Gravity is applied after the move and capped at maxFall, so the first step uses
                // the launch velocity unchanged.
                vel.Y += gravity;
                vel.Y = Math.Min(vel.Y, maxFall);

                // Stops the path once it has fallen 3000 units below the start without landing on
                // flat ground.
                if (pos.Y > start.Y + 3000f)
                    return;
            }
        }

        private static void DrawLine(SpriteBatch sb, Vector2 a, Vector2 b,
                                     Color color, float thickness)
        {
            // Converts both ends to screen space, then draws the pixel stretched to the segment
            // length and rotated to its angle. Segments shorter than 0.01 are skipped.
            Vector2 screenA = Camera.TransformVector2(a);
            Vector2 screenB = Camera.TransformVector2(b);
            float dist = (screenB - screenA).Length();
            if (dist < 0.01f) return;

            float angle = (float)Math.Atan2(screenB.Y - screenA.Y, screenB.X - screenA.X);
            sb.Draw(_pixel, screenA, null, color, angle, Vector2.Zero,
                    new Vector2(dist, thickness),
                    SpriteEffects.None, 0f);
        }

        /// <summary>
        /// Created on the first draw, when a graphics device is available, and reused after that.
        /// </summary>
        private static void EnsurePixel(GraphicsDevice gd)
        {
            if (_pixel != null) return;
            _pixel = new Texture2D(gd, 1, 1);
            _pixel.SetData(new[] { Color.White });
        }

        private static void OnDoJumpPrefix(object __instance)
        {
            try
            {
                float timer = (float)Traverse.Create(__instance).Field("m_timer").GetValue();
                float chargeTime = (float)Traverse.Create(__instance).Property("CHARGE_TIME").GetValue();
                // The same clamped ratio as GetChargePercent, but taken from the instance that
                // DoJump is running on.
                _pendingChargePercent = MathHelper.Clamp(timer / chargeTime, 0f, 1f);
            }
            catch { _pendingChargePercent = -1f; }
        }

        private static void OnDoJumpPostfix(object __instance)
        {
            // The prefix runs in every mode; only logging depends on Calibrate.
            if (CurrentMode != Mode.Calibrate) return;

            try
            {
                // Read after the original DoJump, so this is the launch velocity; a failed read or
                // write is ignored.
                var body = Traverse.Create(__instance).Field("m_body").GetValue<BodyComp>();

                // Log the captured charge% AND resulting velocity — gives an
                // exact (charge%, vx, vy) triple to compare against the math.
                File.AppendAllText(_logPath,
                    $"{DateTime.Now:HH:mm:ss.fff}" +
                    $"  charge%={_pendingChargePercent:0.000}" +
                    $"  vx={body.velocity.X:0.00}" +
                    $"  vy={body.velocity.Y:0.00}" +
                    "\n");
            }
            catch { }
        }
    }
}
