/*
 * Runs the mod as the stand-in game joins it: the loader calls ModEntry.Init(), then Game1 runs
 * frame by frame on one thread that owns its window. Only the keyboard is faked, by a Harmony prefix
 * on Keyboard.GetState(); what the mod draws is read back from the screen.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using EntityComponent;
using HarmonyLib;
using JumpKing;
using JumpKing.API;
using JumpKing.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace TrajectoryPredictor.Tests
{
    public class ModEntryTests
    {
        /// <summary>
        /// Body Y that stands on the floor, whose top is at 330.
        /// </summary>
        private const float FLOOR = 304f;

        private static readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        private static Game1 _game;
        private static Keys[] _held = Array.Empty<Keys>();

        static ModEntryTests()
        {
            var thread = new Thread(() =>
            {
                foreach (var action in _work.GetConsumingEnumerable()) action();
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Runs a test body on the game's thread, starting the game on first use, and rethrows what
        /// it throws.
        /// </summary>
        private static void OnGameThread(Action body)
        {
            ExceptionDispatchInfo failure = null;
            using var done = new ManualResetEventSlim();
            _work.Add(() =>
            {
                try
                {
                    _game ??= StartGame();
                    body();
                }
                catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
                done.Set();
            });
            done.Wait();
            failure?.Throw();
        }

        private static Game1 StartGame()
        {
            new Harmony("tests.keyboard").Patch(
                AccessTools.Method(typeof(Keyboard), nameof(Keyboard.GetState), Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(ModEntryTests), nameof(HeldKeys)));
            ModLoader.LoadMods(new[] { typeof(ModEntry).Assembly.Location });
            var game = new Game1 { IsFixedTimeStep = false };
            game.RunOneFrame();
            return game;
        }

        private static bool HeldKeys(ref KeyboardState __result)
        {
            __result = new KeyboardState(_held);
            return false;
        }

        private static void Frame(params Keys[] keys)
        {
            _held = keys;
            _game.RunOneFrame();
        }

        private static BodyComp Body()
        {
            return Traverse.Create(EntityManager.instance.Find<PlayerEntity>()).Field("m_body").GetValue<BodyComp>();
        }

        /// <summary>
        /// Releases any charge left from before, then puts the player at rest at (x, y).
        /// </summary>
        private static BodyComp Stand(float x, float y)
        {
            Frame();
            var body = Body();
            body.position = new Vector2(x, y);
            body.velocity = Vector2.Zero;
            Frame();
            return body;
        }

        /// <summary>
        /// Holds Space, with the given keys, for a number of frames: 18 frames is half a charge.
        /// Returns the last frame's pixels; Charge(0) only reads them.
        /// </summary>
        private static Color[] Charge(int frames, params Keys[] keys)
        {
            for (int i = 0; i < frames; i++) Frame(keys.Append(Keys.Space).ToArray());
            var screen = new Color[480 * 360];
            _game.GraphicsDevice.GetBackBufferData(screen);
            return screen;
        }

        private static List<Vector2> Find(Color[] screen, Color color)
        {
            var found = new List<Vector2>();
            for (int i = 0; i < screen.Length; i++)
            {
                if (screen[i] == color) found.Add(new Vector2(i % 480, i / 480));
            }
            return found;
        }

        /// <summary>
        /// Screen centre of the yellow landing marker; fails when there is none.
        /// </summary>
        private static Vector2 Marker(Color[] screen)
        {
            var yellow = Find(screen, Color.Yellow);
            Assert.NotEmpty(yellow);
            return yellow.Aggregate(Vector2.Zero, (sum, p) => sum + p) / yellow.Count;
        }

        [Fact]
        public void F2CyclesModesOncePerPress()
        {
            OnGameThread(() =>
            {
                ModEntry.CurrentMode = Mode.Formula;
                Frame();
                Frame(Keys.F2);
                Frame(Keys.F2);
                Frame(Keys.F2);
                Assert.Equal(Mode.Calibrate, ModEntry.CurrentMode);
                Frame();
                Frame(Keys.F2);
                Assert.Equal(Mode.Off, ModEntry.CurrentMode);
                Frame();
                Frame(Keys.F2);
                Assert.Equal(Mode.Formula, ModEntry.CurrentMode);
            });
        }

        /// <summary>
        /// No other test presses F3, so the first F4 here comes before any F3.
        /// </summary>
        [Fact]
        public void F3SavesAndF4RestoresAtRest()
        {
            OnGameThread(() =>
            {
                var body = Stand(100f, -46f);
                Frame(Keys.F4);
                Assert.Equal(new Vector2(100f, -46f), body.position);

                Stand(200f, FLOOR);
                Frame(Keys.F3);
                body.position = new Vector2(100f, -46f);
                body.velocity = new Vector2(2f, -3f);
                Frame(Keys.F4);
                Assert.Equal(new Vector2(200f, FLOOR), body.position);
                Assert.Equal(Vector2.Zero, body.velocity);
                // The camera shows the lower screen again, where world and screen Y agree.
                Assert.Equal(Vector2.Zero, Camera.TransformVector2(Vector2.Zero));
            });
        }

        [Fact]
        public void FormulaDrawsPathAndMarkerWhileCharging()
        {
            OnGameThread(() =>
            {
                ModEntry.CurrentMode = Mode.Formula;
                Stand(200f, FLOOR);
                var screen = Charge(10, Keys.Right);
                Assert.NotEmpty(Find(screen, Color.Red));
                var marker = Marker(screen);
                Assert.InRange(marker.Y, 324f, 336f);
                Assert.True(marker.X > 209f, $"marker at {marker}");
            });
        }

        [Fact]
        public void CalibrateLogsEachJumpAndFormulaDoesNot()
        {
            OnGameThread(() =>
            {
                string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "trajectory_calibration.log");
                int Lines() => File.Exists(log) ? File.ReadAllLines(log).Length : 0;
                int before = Lines();

                ModEntry.CurrentMode = Mode.Formula;
                Stand(200f, FLOOR);
                Charge(6);
                Frame();
                Assert.Equal(before, Lines());

                ModEntry.CurrentMode = Mode.Calibrate;
                var body = Stand(200f, FLOOR);
                Charge(12, Keys.Left);
                Frame(Keys.Left);
                string[] lines = File.ReadAllLines(log);
                Assert.Equal(before + 1, lines.Length);
                Assert.EndsWith($"charge%={12 / 36f:0.000}  vx={body.velocity.X:0.00}  vy={body.velocity.Y:0.00}", lines[^1]);
                Assert.NotEqual(Vector2.Zero, body.velocity);
            });
        }

        [Fact]
        public void DrawsOnlyWhileChargingInFormula()
        {
            OnGameThread(() =>
            {
                static bool PathOrMarker(Color c) => c == Color.Red || c == Color.Yellow;

                ModEntry.CurrentMode = Mode.Formula;
                Stand(200f, FLOOR);
                Assert.DoesNotContain(Charge(0), PathOrMarker);
                foreach (var mode in new[] { Mode.Calibrate, Mode.Off })
                {
                    ModEntry.CurrentMode = mode;
                    Stand(200f, FLOOR);
                    Assert.DoesNotContain(Charge(10, Keys.Right), PathOrMarker);
                }
            });
        }

        [Fact]
        public void PathReboundsFromWall()
        {
            OnGameThread(() =>
            {
                ModEntry.CurrentMode = Mode.Formula;
                Stand(40f, FLOOR);
                // Launched left into the wall at x 16, it lands right of where it started.
                Assert.True(Marker(Charge(18, Keys.Left)).X > 49f);
            });
        }

        [Fact]
        public void PathSlidesDownSlope()
        {
            OnGameThread(() =>
            {
                ModEntry.CurrentMode = Mode.Formula;
                Stand(340f, FLOOR);
                // It comes down on the slope (x 404..464) and slides off it onto the floor.
                var marker = Marker(Charge(18, Keys.Right));
                Assert.True(marker.X < 396f, $"marker at {marker}");
                Assert.InRange(marker.Y, 324f, 336f);
            });
        }

        [Fact]
        public void CeilingStopsTheRise()
        {
            OnGameThread(() =>
            {
                ModEntry.CurrentMode = Mode.Formula;
                Stand(60f, FLOOR);
                var screen = Charge(30, Keys.Right);
                // The feet stay below the ceiling's underside at 214 plus the body's height, and the
                // body falls at once with half its speed across, landing just past the ceiling's end
                // at x 136.
                Assert.True(Find(screen, Color.Red).Min(p => p.Y) >= 214f + 26f - 10f);
                Assert.InRange(Marker(screen).X, 136f, 160f);
            });
        }

        [Fact]
        public void WindShiftsLandingDownwind()
        {
            OnGameThread(() =>
            {
                ModEntry.CurrentMode = Mode.Formula;
                // On the upper platform, under the wind area; straight up would land where it started.
                Stand(100f, -46f);
                float shift = Marker(Charge(18)).X - 109f;
                Assert.True(shift * WindManager.CurrentVelocity > 0f && Math.Abs(shift) > 10f, $"shift {shift}");
            });
        }
    }
}
