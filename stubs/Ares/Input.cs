// Stand-in for the Ares engine's input state: the host sets the mouse position with each click
// or move it passes on.
using Microsoft.Xna.Framework;

namespace AresInterop
{
    public static class Input
    {
        static Vector2 s_MousePosition;

        public static Vector2 GetMousePosition() { return s_MousePosition; }

        public static void SetMousePosition(int x, int y) { s_MousePosition = new Vector2(x, y); }
    }
}
