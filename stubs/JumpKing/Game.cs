/*
 * Stand-in for the game, not the game itself: its start, main loop, camera, wind and player values,
 * only as far as the mod uses them. Main does the mod loader's part, then runs a small level of two
 * stacked screens in a 480x360 window.
 */
using System;
using System.IO;
using System.Reflection;
using EntityComponent;
using JumpKing.API;
using JumpKing.Level;
using JumpKing.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace JumpKing.API
{
    /// <summary>
    /// Loads mods the way the game's mod loader does, before the game creates its player, so a mod's
    /// patches are in place when the first jump state is built.
    /// </summary>
    public static class ModLoader
    {
        /// <summary>
        /// Loads each assembly path and calls every public static parameterless Init() in it.
        /// Example: "TrajectoryPredictor.dll" runs ModEntry.Init().
        /// </summary>
        public static void LoadMods(string[] paths)
        {
            foreach (string path in paths)
            {
                var assembly = Assembly.LoadFrom(Path.GetFullPath(path));
                foreach (var type in assembly.GetExportedTypes())
                    type.GetMethod("Init", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes)?.Invoke(null, null);
            }
        }
    }
}

namespace JumpKing
{
    public static class Program
    {
        /// <summary>
        /// Each command-line argument is the path of a mod assembly.
        /// </summary>
        public static void Main(string[] args)
        {
            ModLoader.LoadMods(args);
            using var game = new Game1();
            game.Run();
        }
    }

    /// <summary>
    /// Per-frame physics values: pixels per frame, and pixels per frame per frame for GRAVITY. A
    /// full jump rises about 205 pixels, a little over half a screen.
    /// </summary>
    public static class PlayerValues
    {
        public static float JUMP => -10f;
        public static float SPEED => 3f;
        public static float GRAVITY => 0.25f;
        public static float MAX_FALL => 10f;
        /// <summary>
        /// Share of the speed kept when rebounding from a wall.
        /// </summary>
        public static float BOUNCE => 0.5f;
    }

    public static class WindManager
    {
        /// <summary>
        /// Added to a body's X velocity on each frame it spends in the air inside the wind area;
        /// positive blows right.
        /// </summary>
        public static float CurrentVelocity => 0.05f;
    }

    public static class Camera
    {
        public const int SCREEN_HEIGHT = 360;

        /// <summary>
        /// World Y of the top of the screen shown; screen 0 spans Y 0..360, the one above it
        /// -360..0.
        /// </summary>
        private static int _top;

        /// <summary>
        /// Shows the screen that holds the point. Example: (200, -33) shows the upper screen.
        /// </summary>
        public static void UpdateCamera(Point point)
        {
            _top = (int)Math.Floor(point.Y / (float)SCREEN_HEIGHT) * SCREEN_HEIGHT;
        }

        /// <summary>
        /// Maps world to screen. Example: with the upper screen shown, (100, -20) maps to (100, 340).
        /// </summary>
        public static Vector2 TransformVector2(Vector2 world)
        {
            return new Vector2(world.X, world.Y - _top);
        }
    }

    public class Game1 : Game
    {
        public static Game1 instance;

        private readonly GraphicsDeviceManager m_graphics;
        private readonly PlayerEntity m_player;
        private SpriteBatch spriteBatch;
        private Texture2D m_pixel;

        /// <summary>
        /// Creates the player on the floor and registers it, after the mods' Init has run.
        /// </summary>
        public Game1()
        {
            instance = this;
            m_graphics = new GraphicsDeviceManager(this)
            {
                PreferredBackBufferWidth = 480,
                PreferredBackBufferHeight = Camera.SCREEN_HEIGHT
            };
            EntityManager.instance = new EntityManager();
            m_player = new PlayerEntity(new Vector2(200f, 304f));
            EntityManager.instance.AddEntity(m_player);
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            m_pixel = new Texture2D(GraphicsDevice, 1, 1);
            m_pixel.SetData(new[] { Color.White });
        }

        protected override void Update(GameTime gameTime)
        {
            MyUpdate();
            base.Update(gameTime);
        }

        /// <summary>
        /// MyDraw runs inside the batch, so whatever a MyDraw postfix draws lands on top of the level.
        /// </summary>
        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(new Color(24, 24, 40));
            spriteBatch.Begin();
            MyDraw();
            spriteBatch.End();
            base.Draw(gameTime);
        }

        private void MyUpdate()
        {
            m_player.Update(Keyboard.GetState());
            Camera.UpdateCamera(m_player.Body.GetHitbox().Center);
        }

        private void MyDraw()
        {
            Fill(LevelManager.WindArea, Color.LightSkyBlue * 0.3f);
            foreach (var block in LevelManager.Blocks)
                Fill(block, Color.Gray);

            // The slope as one-pixel columns, each as tall as the diagonal is high there.
            var slope = LevelManager.Slope;
            for (int i = 1; i <= slope.Width; i++)
                Fill(new Rectangle(slope.X + i - 1, slope.Bottom - i, 1, i), Color.Gray);

            Fill(m_player.Body.GetHitbox(), Color.White);
        }

        private void Fill(Rectangle world, Color color)
        {
            Vector2 screen = Camera.TransformVector2(world.Location.ToVector2());
            spriteBatch.Draw(m_pixel, new Rectangle((int)screen.X, (int)screen.Y, world.Width, world.Height), color);
        }
    }
}
