// Stand-in for the Ares engine's float rectangle.
using Microsoft.Xna.Framework;

namespace AresInterop
{
    public struct RectangleF
    {
        public float X, Y, Width, Height;

        public RectangleF(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public Vector2 Location
        {
            get { return new Vector2(X, Y); }
            set { X = value.X; Y = value.Y; }
        }

        /// <summary>Edges count as inside.</summary>
        public bool Contains(Vector2 aPoint)
        {
            return aPoint.X >= X && aPoint.X <= X + Width && aPoint.Y >= Y && aPoint.Y <= Y + Height;
        }
    }
}
