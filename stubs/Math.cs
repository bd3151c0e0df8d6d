// Stand-in for the CAD host's framework: the math types that the render target uses, with
// real arithmetic.
using System.Collections.Generic;
using System.Drawing;

namespace Selmevex.Core.Framework.Utility.Math
{
    public class Vector3d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Vector3d(double x, double y, double z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }

        public Vector3d Negative()
        {
            return new Vector3d(-this.X, -this.Y, -this.Z);
        }

        public void NormalizeInPlace()
        {
            var length = System.Math.Sqrt(this.Dot(this));
            if (length > 0)
            {
                this.X /= length;
                this.Y /= length;
                this.Z /= length;
            }
        }

        public Vector3d Cross(Vector3d v)
        {
            return new Vector3d(this.Y * v.Z - this.Z * v.Y, this.Z * v.X - this.X * v.Z, this.X * v.Y - this.Y * v.X);
        }

        public void Set(Vector3d v)
        {
            this.X = v.X;
            this.Y = v.Y;
            this.Z = v.Z;
        }

        private double Dot(Vector3d v)
        {
            return this.X * v.X + this.Y * v.Y + this.Z * v.Z;
        }

        public static float AngleInDegrees(Vector3d a, Vector3d b)
        {
            var cos = a.Dot(b) / System.Math.Sqrt(a.Dot(a) * b.Dot(b));
            return (float)(System.Math.Acos(System.Math.Max(-1.0, System.Math.Min(1.0, cos))) * 180.0 / System.Math.PI);
        }
    }

    /// <summary>
    /// Sixteen values, column by column: the axes in 0-2, 4-6 and 8-10, the translation in 12-14.
    /// </summary>
    public class Matrix4x4
    {
        private readonly double[] values = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public Matrix4x4()
        {
        }

        public Matrix4x4(List<double> values)
        {
            values.CopyTo(this.values);
        }

        public double[] ToDoubles()
        {
            return (double[])this.values.Clone();
        }

        public void Set(Matrix4x4 m)
        {
            m.values.CopyTo(this.values, 0);
        }

        /// <summary>
        /// Makes the three axes orthonormal (Gram-Schmidt on the first two, the third their cross
        /// product), keeping the translation.
        /// </summary>
        public void MakeRigidTransform()
        {
            var x = new Vector3d(this.values[0], this.values[1], this.values[2]);
            var y = new Vector3d(this.values[4], this.values[5], this.values[6]);
            x.NormalizeInPlace();
            var along = x.X * y.X + x.Y * y.Y + x.Z * y.Z;
            y = new Vector3d(y.X - along * x.X, y.Y - along * x.Y, y.Z - along * x.Z);
            y.NormalizeInPlace();
            var z = x.Cross(y);
            var axes = new[] { x, y, z };
            for (var i = 0; i < 3; i++)
            {
                this.values[i * 4] = axes[i].X;
                this.values[i * 4 + 1] = axes[i].Y;
                this.values[i * 4 + 2] = axes[i].Z;
                this.values[i * 4 + 3] = 0;
            }
            this.values[15] = 1;
        }
    }

    public class Color4f
    {
        public float R { get; set; }
        public float G { get; set; }
        public float B { get; set; }
        public float A { get; set; }

        public Color4f(double r, double g, double b, double a)
        {
            this.R = (float)r;
            this.G = (float)g;
            this.B = (float)b;
            this.A = (float)a;
        }

        public Color ToDotNet
        {
            get
            {
                return Color.FromArgb(ToByte(this.A), ToByte(this.R), ToByte(this.G), ToByte(this.B));
            }
        }

        private static int ToByte(float channel)
        {
            return (int)System.Math.Round(channel * 255);
        }
    }

    public class Plane3d
    {
        public Vector3d PointOnPlane { get; private set; }
        public Vector3d NormalVector { get; private set; }

        public Plane3d(Vector3d origin, Vector3d normal)
        {
            this.PointOnPlane = origin;
            this.NormalVector = normal;
        }
    }

    public class BBox
    {
        public Vector3d Min { get; private set; }
        public Vector3d Max { get; private set; }

        public BBox(Vector3d min, Vector3d max)
        {
            this.Min = min;
            this.Max = max;
        }
    }
}
