/*
 * Reads boxed values one at a time through a single cursor, so calls must follow the exact order
 * in which the values were written. Each scalar read advances one slot, and reading past the end
 * throws IndexOutOfRangeException.
 */
using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility.Math;

namespace SceneGraphRenderer
{
    /// <summary>
    /// Reads back, in order, the layout that JsNumberArrayWriter writes, from the boxed values
    /// the browser answers with.
    /// </summary>
    public class JsObjectArrayReader
    {
        private readonly object[] values;
        /// <summary>
        /// Index of the next value to read; it only moves forward.
        /// </summary>
        private int position;

        public JsObjectArrayReader(object[] values)
        {
            this.values = values;
        }

        private double ReadDouble()
        {
            return Convert.ToDouble(this.values[this.position++]);
        }

        public int ReadInt()
        {
            // Convert.ToInt32 rounds a double to the nearest integer with ties to even, so 2.5
            // reads as 2 and 3.5 as 4.
            return Convert.ToInt32(this.values[this.position++]);
        }

        public float ReadFloat()
        {
            return Convert.ToSingle(this.values[this.position++]);
        }

        public bool ReadBool()
        {
            // Any non-zero number converts to true, so the 1 or 0 that WriteBoolean writes reads
            // back as true or false.
            return Convert.ToBoolean(this.values[this.position++]);
        }

        public Vector3d ReadVector3d()
        {
            return new Vector3d(this.ReadDouble(), this.ReadDouble(), this.ReadDouble());
        }

        public Matrix4x4 ReadMatrix4x4()
        {
            var matrix = new List<double>(16);
            for (var i = 0; i < 16; i++)
            {
                matrix.Add(this.ReadDouble());
            }
            return new Matrix4x4(matrix);
        }

        public List<int> ReadIntList()
        {
            // The count comes first and then that many ids; a count of 0 gives an empty list and
            // uses up one slot.
            var count = this.ReadInt();
            var ids = new List<int>(count);
            for (var i = 0; i < count; i++)
            {
                ids.Add(this.ReadInt());
            }
            return ids;
        }
    }
}
