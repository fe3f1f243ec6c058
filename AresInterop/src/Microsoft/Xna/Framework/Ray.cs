using System;

namespace Microsoft.Xna.Framework
{
    public struct Ray : IEquatable<Ray>
    {
        public Vector3 Position;
        public Vector3 Direction;

        public Ray(Vector3 position, Vector3 direction)
        {
            Position = position;
            Direction = direction;
        }

        #region Public Methods

        public override bool Equals(object obj)
        {
            if (!(obj is Ray))
                return false;

            return Equals((Ray)obj);
        }

        public bool Equals(Ray other)
        {
            return Position.Equals(other.Position) && Direction.Equals(other.Direction);
        }

        public override int GetHashCode()
        {
            // XOR hash: equal rays always hash equally, but different rays may collide.
            return Position.GetHashCode() ^ Direction.GetHashCode();
        }

        public float? Intersects(BoundingBox box)
        {
            // The ray starts inside the box.
            if (Position.X >= box.Min.X && Position.X <= box.Max.X &&
                Position.Y >= box.Min.Y && Position.Y <= box.Max.Y &&
                Position.Z >= box.Min.Z && Position.Z <= box.Max.Z)
                return 0f;

            // Distance along the ray to the nearest face on each axis, -1 where none applies.
            var maxT = new Vector3(-1f);

            // Only the face facing the origin is used on each axis. An axis where the origin lies
            // inside the slab, or whose direction component is zero, keeps -1.
            if (Position.X < box.Min.X && Direction.X != 0f)
                maxT.X = (box.Min.X - Position.X) / Direction.X;
            else if (Position.X > box.Max.X && Direction.X != 0f)
                maxT.X = (box.Max.X - Position.X) / Direction.X;

            if (Position.Y < box.Min.Y && Direction.Y != 0f)
                maxT.Y = (box.Min.Y - Position.Y) / Direction.Y;
            else if (Position.Y > box.Max.Y && Direction.Y != 0f)
                maxT.Y = (box.Max.Y - Position.Y) / Direction.Y;

            if (Position.Z < box.Min.Z && Direction.Z != 0f)
                maxT.Z = (box.Min.Z - Position.Z) / Direction.Z;
            else if (Position.Z > box.Max.Z && Direction.Z != 0f)
                maxT.Z = (box.Max.Z - Position.Z) / Direction.Z;

            // The largest per-axis distance is where the ray enters the box, and the hit point
            // there must lie within the other two slabs. Example: origin (-2,0,0), direction
            // (1,0,0) and box [-1,1] on every axis give maxT (1,-1,-1), so the hit is at 1.
            if (maxT.X > maxT.Y && maxT.X > maxT.Z)
            {
                // A negative value means the face is behind the origin.
                if (maxT.X < 0f)
                    return null;

                float coordZ = Position.Z + maxT.X * Direction.Z;
                if (coordZ < box.Min.Z || coordZ > box.Max.Z)
                    return null;

                float coordY = Position.Y + maxT.X * Direction.Y;
                if (coordY < box.Min.Y || coordY > box.Max.Y)
                    return null;

                return maxT.X;
            }

            if (maxT.Y > maxT.X && maxT.Y > maxT.Z)
            {
                if (maxT.Y < 0f)
                    return null;

                float coordZ = Position.Z + maxT.Y * Direction.Z;
                if (coordZ < box.Min.Z || coordZ > box.Max.Z)
                    return null;

                float coordX = Position.X + maxT.Y * Direction.X;
                if (coordX < box.Min.X || coordX > box.Max.X)
                    return null;

                return maxT.Y;
            }

            if (maxT.Z < 0f)
                return null;

            float coordXz = Position.X + maxT.Z * Direction.X;
            if (coordXz < box.Min.X || coordXz > box.Max.X)
                return null;

            float coordYz = Position.Y + maxT.Z * Direction.Y;
            if (coordYz < box.Min.Y || coordYz > box.Max.Y)
                return null;

            return maxT.Z;
        }

        #endregion

        #region Obsolete Intersects methods
        // These methods exist only for backwards compatibility. 
        // It is recommended that user switch over to the corresponding 
        // Nullable-returning method instead.

        public void Intersects(ref BoundingBox box, out float? result)
        {
            // Gives the same result as the nullable overload.
            result = this.Intersects(box);
        }

        public float? Intersects(BoundingFrustum frustum)
        {
            if (frustum == null)
                throw new ArgumentNullException("frustum");

            // Ray intersection test is delegated to
            // BoundingFrustum implementation
            return frustum.Intersects(this);
        }

        public float? Intersects(BoundingSphere sphere)
        {
            float? result;
            this.Intersects(ref sphere, out result);
            return result;
        }

        public void Intersects(ref BoundingSphere sphere, out float? result)
        {
            // Source: Real-Time Collision Detection by Christer Ericson
            // Reference: Page 177

            // Test if the ray starts inside the sphere.
            var difference = sphere.Center - this.Position;
            var differenceLengthSquared = difference.LengthSquared();
            var sphereRadiusSquared = sphere.Radius * sphere.Radius;

            // An origin strictly inside gives 0. An origin exactly on the surface goes on to the
            // ray tests.
            if (differenceLengthSquared < sphereRadiusSquared)
            {
                result = 0;
                return;
            }

            float distanceAlongTheRay, dotProduct;

            // The ray must always go and away from the sphere for there to 
            // be no intersection.
            Vector3.Dot(ref this.Direction, ref difference, out dotProduct);
            // With the origin outside, a negative dot means the sphere's center is behind the ray,
            // so there is no hit.
            if (dotProduct < 0)
            {
                result = null;
                return;
            }

            // Next the closest point along the ray to the center of the sphere
            // must be computed. The distance along the ray to the closest point
            // is found by projecting the difference vector onto the ray.
            // This projection is accomplished with the dot product.

            Vector3.Dot(ref this.Direction, ref difference, out dotProduct);
            distanceAlongTheRay = dotProduct;

            // Using the distance along the ray the closest point along the ray can be found.
            // From this closest point a triangle can be constructed with one side being the
            // closest point, another being the center of the sphere, and the last
            // being a point along the ray. Using the Pythagorean theorem the height
            // of this triangle can be found. The height of the triangle is the distance
            // from the center of the sphere to the closest point along the ray.
            var closestPointOrtho = sphereRadiusSquared + (distanceAlongTheRay * distanceAlongTheRay) - differenceLengthSquared;

            // If the distance from the center of the sphere to the point along the ray
            // is greater than the radius of the sphere then an intersection does not occur.
            if (closestPointOrtho < 0)
            {
                result = null;
                return;
            }

            // Subtracting picks the nearer crossing. With the example above the result is 5-1 = 4.
            result = distanceAlongTheRay - (float?)Math.Sqrt(closestPointOrtho);
        }
        #endregion



        public static bool operator !=(Ray a, Ray b)
        {
            return !a.Equals(b);
        }

        public static bool operator ==(Ray a, Ray b)
        {
            return a.Equals(b);
        }

        public override string ToString()
        {
            return string.Format("{{Position:{0} Direction:{1}}}", Position.ToString(), Direction.ToString());
        }

    };
}
