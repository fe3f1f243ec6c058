/*
 * An integer 2D point with value equality: the == and != operators and the object Equals override
 * all come down to comparing X and Y in the typed Equals.
 */
namespace Microsoft.Xna.Framework
{
    public struct Point : System.IEquatable<Point>
    {
        private static Point zeroPoint = new Point();

        public static Point Zero
        {
            get { return zeroPoint; }
        }

        public int X;
        public int Y;

        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }



        public static bool operator ==(Point a, Point b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(Point a, Point b)
        {
            return !a.Equals(b);
        }
        
        public bool Equals(Point other)
        {
            return X == other.X && Y == other.Y;
        }
        
        public override bool Equals(object obj)
        {
            if (!(obj is Point))
                return false;

            return Equals((Point)obj);
        }
        
        public override int GetHashCode()
        {
            // XOR makes swapped pairs collide, e.g. (1,2) and (2,1) both hash to 3, and any point
            // with X equal to Y hashes to 0.
            return X ^ Y;
        }

        public override string ToString()
        {
            return "{X:" + X + " Y:" + Y + "}";
        }
    }
}
