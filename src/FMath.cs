using System;
using Microsoft.DirectX;


namespace RollinCoaster
{
	/// <summary>
	/// Float versions of the System.Math functions, and small vector helpers, for physics,
	/// camera and geometry code.
	/// </summary>
	/// 
	public static class FMath
	{
		public const float PI = (float)Math.PI;

		public static float Sin(float angle)
		{
			return (float)Math.Sin(angle);
		}

		public static float Cos(float angle)
		{
			return (float)Math.Cos(angle);
		}

		public static float Sqrt(float value)
		{
			return (float)Math.Sqrt(value);
		}

		/// <summary>
		/// The square, value * value.
		/// </summary>
		public static float Sq(float value)
		{
			return value * value;
		}

		public static float Pow(float value, float exponent)
		{
			return (float)Math.Pow(value, exponent);
		}

		public static float Floor(float value)
		{
			return (float)Math.Floor(value);
		}

		public static float Ceil(float value)
		{
			return (float)Math.Ceiling(value);
		}

		public static float Min(float a, float b)
		{
			return (a < b) ? a : b;
		}

		public static float Max(float a, float b)
		{
			return (a > b) ? a : b;
		}

		/// <summary>
		/// The fractional part, value - Floor(value), in [0, 1); e.g. 2.25 gives 0.25 and -0.25
		/// gives 0.75.
		/// </summary>
		public static float Remainder(float value)
		{
			return value - (float)Math.Floor(value);
		}

		/// <summary>
		/// Clamps to [0, 1].
		/// </summary>
		public static float Saturate(float value)
		{
			return (value < 0f) ? 0f : ((value > 1f) ? 1f : value);
		}

		/// <summary>
		/// The angle of the vector (x, y) in (-π, π], so that x = r·Cos(angle) and
		/// y = r·Sin(angle); e.g. (0, 1) gives π/2 and (-1, 0) gives π.
		/// </summary>
		public static float AtanFull(float x, float y)
		{
			return (float)Math.Atan2(y, x);
		}

		/// <summary>
		/// Unit normal of the triangle p0, p1, p2: Cross(p1 - p0, p2 - p0), normalized. A
		/// degenerate triangle gives the zero vector.
		/// </summary>
		public static Vector3 CalcNormal(Vector3 p0, Vector3 p1, Vector3 p2)
		{
			Vector3 normal = Vector3.Cross(p1 - p0, p2 - p0);
			float length = normal.Length();
			if (length <= 0f) return new Vector3(0f, 0f, 0f);
			return normal * (1f / length);
		}

		/// <summary>
		/// Removes from vec its part along normal, leaving the part in the plane with that
		/// normal. The normal need not be of unit length.
		/// </summary>
		public static Vector3 ProjectOnPlane(Vector3 normal, Vector3 vec)
		{
			float lengthSq = Vector3.Dot(normal, normal);
			if (lengthSq <= 0f) return vec;
			return vec - normal * (Vector3.Dot(normal, vec) / lengthSq);
		}

		/// <summary>
		/// Component-wise product.
		/// </summary>
		public static Vector3 MulPiece(Vector3 a, Vector3 b)
		{
			return new Vector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
		}

		/// <summary>
		/// Adds value to each component.
		/// </summary>
		public static Vector3 Add(Vector3 vec, float value)
		{
			return new Vector3(vec.X + value, vec.Y + value, vec.Z + value);
		}

		/// <summary>
		/// World forward, +Z.
		/// </summary>
		public static Vector3 Look()
		{
			return new Vector3(0f, 0f, 1f);
		}

		/// <summary>
		/// World right, +X.
		/// </summary>
		public static Vector3 Right()
		{
			return new Vector3(1f, 0f, 0f);
		}

		/// <summary>
		/// World up, +Y.
		/// </summary>
		public static Vector3 Up()
		{
			return new Vector3(0f, 1f, 0f);
		}

		/// <summary>
		/// (X, Y, 0, 0), for passing to effects.
		/// </summary>
		public static Vector4 Vector2To4(Vector2 vec)
		{
			return new Vector4(vec.X, vec.Y, 0f, 0f);
		}

		/// <summary>
		/// A position for effects: w = 1.
		/// </summary>
		public static Vector4 Vector3To4Pos(Vector3 vec)
		{
			return new Vector4(vec.X, vec.Y, vec.Z, 1f);
		}

		/// <summary>
		/// A direction for effects: w = 0.
		/// </summary>
		public static Vector4 Vector3To4Vec(Vector3 vec)
		{
			return new Vector4(vec.X, vec.Y, vec.Z, 0f);
		}
	}
}
