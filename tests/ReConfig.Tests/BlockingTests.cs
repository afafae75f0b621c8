using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using BepInEx.Bootstrap;
using ReConfig.Overlay;
using ReConfig.Platform.Blocking;
using UnityEngine;
using Xunit;

namespace ReConfig.Tests
{
    /// <summary>
    /// Game input blocked while the overlay is open, as the plug-in runs its InputBlocker: the cursor
    /// and legacy Input layers (Harmony prefixes on the Unity stand-in), the input stacks' layers, the
    /// modes, the release after closing and on quitting. W is held as the game's key.
    /// </summary>
    public class BlockingTests
    {
        [Fact]
        public void Auto_FreesTheCursorAndHidesHeldKeys_ThenGivesBackTheGamesLastWish()
        {
            SetCursor(CursorLockMode.None, true);
            using var game = new Game().Start();
            game.Run("down W", "key End");
            Assert.False(Input.GetKey(KeyCode.W));
            // the game locks and hides the cursor while the overlay is open: kept for later
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            AssertCursor(CursorLockMode.None, true);

            // W is still held when closing, so the release comes after 0.5 s
            game.Run("key End", "frames 30");
            AssertCursor(CursorLockMode.Locked, false);
            Assert.True(Input.GetKey(KeyCode.W));
            game.Run("up W");
        }

        [Fact]
        public void CursorOnlyFreesOnlyTheCursor_OffTouchesNeither()
        {
            SetCursor(CursorLockMode.Locked, false);
            using var game = new Game().Start();
            var settings = game.Field<Settings>("_settings");
            settings.InputBlocking = OverlayInputBlocking.CursorOnly;
            game.Run("down W", "key End");
            AssertCursor(CursorLockMode.None, true);
            Assert.True(Input.GetKey(KeyCode.W));

            game.Run("up W", "key End", "frames 1");
            AssertCursor(CursorLockMode.Locked, false);
            settings.InputBlocking = OverlayInputBlocking.Off;
            game.Run("down W", "key End");
            Assert.True(game.Field<OverlayHost>("_host").IsOpen);
            AssertCursor(CursorLockMode.Locked, false);
            Assert.True(Input.GetKey(KeyCode.W));
            game.Run("up W");
        }

        [Fact]
        public void ClosingReleasesInALaterFrame_OnceNothingIsHeld()
        {
            using var game = new Game().Start();
            var blocker = game.Field<InputBlocker>("_blocker");
            game.Run("key End");
            game.Loop.Frame(new Event { type = EventType.KeyDown, keyCode = KeyCode.Escape });
            Assert.False(game.Field<OverlayHost>("_host").IsOpen);
            Assert.True(blocker.Blocking);
            // Update runs before the frame's key-up reaches the plug-in: Escape was still held then
            game.Loop.Frame(new Event { type = EventType.KeyUp, keyCode = KeyCode.Escape });
            Assert.True(blocker.Blocking);
            game.Loop.Frame();
            Assert.False(blocker.Blocking);
        }

        [Fact]
        public void ALayerThatFailsWhileOpen_IsStillReleasedAfterClosing()
        {
            using var game = new Game().Start();
            var blocker = game.Field<InputBlocker>("_blocker");
            game.Run("key End");
            var layer = new FailsWhileOpen();
            ((List<IBlockLayer>)typeof(InputBlocker).GetField("_layers", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(blocker)).Add(layer);
            // engaged by the next frame's Maintain, failed at the one after
            game.Run("frames 2", "key End", "frames 1");
            Assert.False(blocker.Works);
            Assert.True(layer.Released);
        }

        private sealed class FailsWhileOpen : IBlockLayer
        {
            public bool Released;
            public string Name => "a layer that fails while open";
            public bool Engage() => true;
            public void Maintain() => throw new InvalidOperationException("the device went away");
            public void Release() => Released = true;
        }

        [Fact]
        public void SwitchingAutoToCursorOnlyWhileOpen_GivesTheKeysBack_AndKeepsTheCursorFree()
        {
            SetCursor(CursorLockMode.Locked, false);
            using var game = new Game().Start();
            game.Run("down W", "key End");
            Assert.False(Input.GetKey(KeyCode.W));
            game.Field<Settings>("_settings").InputBlocking = OverlayInputBlocking.CursorOnly;
            game.Run("frames 1");
            Assert.True(Input.GetKey(KeyCode.W));
            AssertCursor(CursorLockMode.None, true);
            game.Run("up W");
        }

        [Fact]
        public void QuittingWhileOpen_ReleasesTheCursorAndTheKeys()
        {
            SetCursor(CursorLockMode.Locked, false);
            using var game = new Game().Start();
            game.Run("down W", "key End");
            game.Quit();
            AssertCursor(CursorLockMode.Locked, false);
            Assert.True(Input.GetKey(KeyCode.W));
            // the key let go in a loop without the quit plug-in
            new GameLoop().Run("up W");
        }

        // ---- Auto with one input stack loaded ----------------------------------------------

        [Fact]
        public void Auto_WithSuperBattleGolf_UsesItsSteamOverlayModeAlone()
        {
            BlocksThrough("Assembly-CSharp", legacyToo: false,
                sbg => Get(sbg.GetType("InputManager"), "CurrentModeMask").ToString(),
                "Gameplay, SteamOverlay", "Gameplay");
        }

        [Fact]
        public void Auto_WithTheInputSystem_DisablesKeyboardAndMouse_BesideLegacyInput()
        {
            BlocksThrough("Unity.InputSystem", legacyToo: true,
                ins => Enabled((IEnumerable)Get(ins.GetType("UnityEngine.InputSystem.InputSystem"), "devices")),
                "False False", "True True");
        }

        [Fact]
        public void Auto_WithRewired_DisablesKeyboardAndMouseMaps_NotTheJoysticks_BesideLegacyInput()
        {
            BlocksThrough("Rewired_Core", legacyToo: true, rewired =>
            {
                object player = ((IList)Get(Get(rewired.GetType("Rewired.ReInput"), "players"), "AllPlayers"))[0];
                object maps = Get(Get(player, "controllers"), "maps");
                Type controllerType = rewired.GetType("Rewired.ControllerType");
                return string.Join(" | ", new[] { "Keyboard", "Mouse", "Joystick" }.Select(t => Enabled((IEnumerable)
                    maps.GetType().GetMethod("GetAllMaps").Invoke(maps, new[] { Enum.Parse(controllerType, t) }))));
            }, "False | False | True", "True | True | True");
        }

        /// <summary>
        /// Loads the stack's stand-in into a collectible context, opens and closes the overlay with W
        /// held, compares the stack's state while open and after, and checks the stack unloads again,
        /// so no other test finds it.
        /// </summary>
        private static void BlocksThrough(string stack, bool legacyToo, Func<Assembly, string> state,
            string whileOpen, string after)
        {
            var context = new WeakReference(null);
            try
            {
                RunWith(context, stack, legacyToo, state, whileOpen, after);
            }
            finally
            {
                // also after a failure, so the next test finds no stack
                for (int i = 0; i < 50 && (context.IsAlive || Loaded(stack)); i++)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            Assert.False(context.IsAlive, stack + " wasn't unloaded");
            Assert.False(Loaded(stack), stack + " is still listed");
        }

        // Not inlined, so nothing of the context stays on the caller's stack.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunWith(WeakReference weak, string stack, bool legacyToo, Func<Assembly, string> state,
            string whileOpen, string after)
        {
            var context = new AssemblyLoadContext(stack, isCollectible: true);
            weak.Target = context;
            try
            {
                Assembly asm = context.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, stack + ".dll"));
                SetCursor(CursorLockMode.Locked, false);
                using var game = new Game().Start();
                game.Run("down W", "key End");
                Assert.Equal(whileOpen, state(asm));
                Assert.Equal(!legacyToo, Input.GetKey(KeyCode.W));
                AssertCursor(CursorLockMode.None, true);
                game.Run("up W", "key End", "frames 1");
                Assert.Equal(after, state(asm));
            }
            finally
            {
                // BepInEx's list keeps the plug-in, and with it the blocker and the stack's layer
                Chainloader.PluginInfos.Clear();
                context.Unload();
            }
        }

        private static bool Loaded(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == name);
        }

        /// <summary>A public property: static when the target is a Type.</summary>
        private static object Get(object target, string name)
        {
            return target is Type type
                ? type.GetProperty(name, BindingFlags.Public | BindingFlags.Static).GetValue(null)
                : target.GetType().GetProperty(name).GetValue(target);
        }

        private static string Enabled(IEnumerable items)
        {
            return string.Join(" ", items.Cast<object>().Select(o => Get(o, "enabled")));
        }

        private static void SetCursor(CursorLockMode lockState, bool visible)
        {
            Cursor.lockState = lockState;
            Cursor.visible = visible;
        }

        private static void AssertCursor(CursorLockMode lockState, bool visible)
        {
            Assert.Equal(lockState, Cursor.lockState);
            Assert.Equal(visible, Cursor.visible);
        }
    }
}
