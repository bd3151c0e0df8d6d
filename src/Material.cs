using Selmevex.Core.Framework.Utility.Math;

namespace SceneGraphRenderer
{
	/// <summary>
	/// Material class contains a color and a bool value.
	/// </summary>
	public class Material
	{
		public readonly Color4f color;
		public readonly bool doubleSided;
		public Material(Color4f color, bool doubleSided)
		{
			this.color = color;
			this.doubleSided = doubleSided;
		}

		public override bool Equals(object obj)
		{
			Material other = obj as Material;
			if (other == null)
			{
				return false;
			}
			// Channels match when each differs by less than 0.001, so 0.5 and 0.5009 count as
			// equal; this is not transitive.
			return System.Math.Abs(color.R - other.color.R) < 0.001f
				&& System.Math.Abs(color.G - other.color.G) < 0.001f
				&& System.Math.Abs(color.B - other.color.B) < 0.001f
				&& System.Math.Abs(color.A - other.color.A) < 0.001f
				&& doubleSided == other.doubleSided;
		}

		public override int GetHashCode()
		{
			// The colour is left out, as Equals matches colours within a tolerance and equal
			// materials must share a hash.
			return doubleSided.GetHashCode();
		}

	}
}
