using System.Collections.Generic;
using Selmevex.Core.Framework.Utility.Math;

namespace SceneGraphRenderer
{
    /// <summary>
    /// Collects numbers in order for the browser. Booleans are 1 or 0, colours R G B A, vectors
    /// X Y Z, matrices their 16 values, and id lists their count followed by the ids.
    /// </summary>
    public class JsNumberArrayWriter
    {
        private readonly List<double> numbers = new List<double>();

        public void WriteInt(int value)
        {
            this.numbers.Add(value);
        }

        public void WriteBoolean(bool value)
        {
            this.numbers.Add(value ? 1 : 0);
        }

        public void WriteColor(Color4f color)
        {
            this.numbers.Add(color.R);
            this.numbers.Add(color.G);
            this.numbers.Add(color.B);
            this.numbers.Add(color.A);
        }

        public void WriteVector3d(Vector3d vector)
        {
            this.numbers.Add(vector.X);
            this.numbers.Add(vector.Y);
            this.numbers.Add(vector.Z);
        }

        public void WriteMatrix4x4(Matrix4x4 matrix)
        {
            this.numbers.AddRange(matrix.ToDoubles());
        }

        public void WriteIntList(List<int> ids)
        {
            this.WriteInt(ids.Count);
            foreach (var id in ids)
            {
                this.WriteInt(id);
            }
        }

        public void WriteIntArray(int[] ids)
        {
            this.WriteIntList(new List<int>(ids));
        }

        public double[] GetNumberArray()
        {
            return this.numbers.ToArray();
        }
    }
}
