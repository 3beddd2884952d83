// Stand-in of the Microsoft.Xna.Framework members that the game stand-in and the mods use. There is
// no renderer or input device: a run sets the keyboard state that Keyboard.GetState reports.
using System;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework
{
    public class GameTime
    {
        public TimeSpan TotalGameTime;
        /// <summary>
        /// A new GameTime here reports 16 ms elapsed per frame; XNA's parameterless GameTime starts
        /// with zero elapsed time.
        /// </summary>
        public TimeSpan ElapsedGameTime = TimeSpan.FromMilliseconds(16);
    }

    public struct Matrix
    {
        /// <summary>
        /// Only the four diagonal entries exist in this stub; XNA's Matrix has sixteen.
        /// </summary>
        public float M11, M22, M33, M44;
        public static Matrix Identity => new Matrix { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };
    }
}

namespace Microsoft.Xna.Framework.Graphics
{
    public class GraphicsDevice : IDisposable
    {
        public bool IsDisposed { get; private set; }
        public int DrawCalls;
        public void Dispose() { IsDisposed = true; }
    }

    public class SpriteBatch
    {
        private readonly GraphicsDevice _device;
        private bool _begun;
        public readonly List<string> Drawn = new List<string>();
        public SpriteBatch(GraphicsDevice device) { _device = device; }
        public void Begin() { _begun = true; }
        /// <summary>
        /// End without a matching Begin does nothing in this stub, unlike XNA, which throws.
        /// </summary>
        public void End() { _begun = false; }

        public void DrawString(string text)
        {
            if (!_begun) throw new InvalidOperationException("Begin must be called before DrawString.");
            if (_device.IsDisposed) throw new ObjectDisposedException(nameof(GraphicsDevice));
            Drawn.Add(text);
            _device.DrawCalls++;
        }
    }
}

namespace Microsoft.Xna.Framework.Input
{
    public enum Keys
    {
        None = 0, Back = 8, Tab = 9, Enter = 13, Escape = 27, Space = 32,
        D0 = 48, D1, D2, D3, D4, D5, D6, D7, D8, D9,
        A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftWindows = 91, RightWindows = 92,
        F1 = 112, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, F16, F17, F18, F19, F20, F21, F22, F23, F24,
        LeftShift = 160, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        OemMinus = 189, OemTilde = 192
    }

    public struct KeyboardState
    {
        private readonly Keys[] _down;
        public KeyboardState(params Keys[] down) { _down = down; }
        public bool IsKeyDown(Keys key) => _down != null && Array.IndexOf(_down, key) >= 0;
    }

    public static class Keyboard
    {
        private static KeyboardState _state;
        /// <summary>What the keyboard reports now; the run sets it in place of a device.</summary>
        public static void SetState(KeyboardState state) { _state = state; }
        public static KeyboardState GetState() => _state;
    }
}
