/*
 * Provides the value types the geometry code uses: float and double points, static float vector
 * operations, a 4x4 affine transform, an RGBA float colour and an axis-aligned box. The points,
 * colour and box are structs, so they are copied on assignment. Include returns a new box, so the
 * caller must keep its result. Matrix4x4 is a class that starts as the identity; SetTranslate and
 * SetRotations change it in place, while Multiply returns a new matrix.
 */
using System;
using System.Drawing;

namespace Selmevex.Core.Framework.Utility.Math
{
	[Serializable]
	public struct Coords3f
	{
		public float x;
		public float y;
		public float z;

		public Coords3f ( float x, float y, float z )
			{
			this.x = x;
			this.y = y;
			this.z = z;
			}

		/// <summary>
		/// Narrowing from double to float loses precision.
		/// </summary>
		public Coords3f ( Vector3d vector )
			: this ( (float)vector.x, (float)vector.y, (float)vector.z )
			{
			}
	}

	[Serializable]
	public struct Vector3d
	{
		public double x;
		public double y;
		public double z;

		public Vector3d ( double x, double y, double z )
			{
			this.x = x;
			this.y = y;
			this.z = z;
			}
	}

	public static class Vector3f
	{
		public static Coords3f Plus ( Coords3f a, Coords3f b )
			{
			return ( new Coords3f ( a.x + b.x, a.y + b.y, a.z + b.z ) );
			}

		public static Coords3f Minus ( Coords3f a, Coords3f b )
			{
			return ( new Coords3f ( a.x - b.x, a.y - b.y, a.z - b.z ) );
			}

		public static Coords3f Cross ( Coords3f a, Coords3f b )
			{
			return ( new Coords3f ( a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x ) );
			}

		public static float Dot ( Coords3f a, Coords3f b )
			{
			return ( a.x * b.x + a.y * b.y + a.z * b.z );
			}

		public static float Length ( Coords3f a )
			{
			// The square root is taken in double, then cast back to float.
			return ( (float)System.Math.Sqrt ( Dot ( a, a ) ) );
			}

		// A zero vector has no direction and is given back as it is
		public static Coords3f Normalize ( Coords3f a )
			{
			float length = Length ( a );
			// For example, (3,0,4) has length 5 and becomes (0.6,0,0.8).
			return ( length > 0 ? Scale ( a, 1 / length ) : a );
			}

		public static Coords3f Scale ( Coords3f a, float factor )
			{
			return ( new Coords3f ( a.x * factor, a.y * factor, a.z * factor ) );
			}
	}

	// A transform of positions: the rotation in the upper 3x3 (the frame's axes as columns), the translation in the last column
	[Serializable]
	public class Matrix4x4
	{
		/// <summary>
		/// Indexed by row then column, and starting as the identity, so a new Matrix4x4 changes
		/// nothing.
		/// </summary>
		readonly double[,] m = { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };

		/// <summary>
		/// Only the last column is written, so this and SetRotations can be called in either order.
		/// </summary>
		public void SetTranslate ( Vector3d translation )
			{
			this.m [ 0, 3 ] = translation.x;
			this.m [ 1, 3 ] = translation.y;
			this.m [ 2, 3 ] = translation.z;
			}

		public void SetRotations ( Vector3d xAxis, Vector3d yAxis )
			{
			// The z axis is x cross y. The axes are stored as given, without normalising or making
			// them orthogonal; (1,0,0) and (0,1,0) give the identity rotation.
			var zAxis = new Vector3d ( xAxis.y * yAxis.z - xAxis.z * yAxis.y, xAxis.z * yAxis.x - xAxis.x * yAxis.z, xAxis.x * yAxis.y - xAxis.y * yAxis.x );
			Vector3d [ ] axes = { xAxis, yAxis, zAxis };
			for ( int column = 0; column < 3; column++ )
				{
				this.m [ 0, column ] = axes [ column ].x;
				this.m [ 1, column ] = axes [ column ].y;
				this.m [ 2, column ] = axes [ column ].z;
				}
			}

		public Vector3d TransformPosition ( Vector3d p )
			{
			// The bottom row is not read; the point is treated as having w equal to 1.
			return ( new Vector3d ( this.m [ 0, 0 ] * p.x + this.m [ 0, 1 ] * p.y + this.m [ 0, 2 ] * p.z + this.m [ 0, 3 ],
									this.m [ 1, 0 ] * p.x + this.m [ 1, 1 ] * p.y + this.m [ 1, 2 ] * p.z + this.m [ 1, 3 ],
									this.m [ 2, 0 ] * p.x + this.m [ 2, 1 ] * p.y + this.m [ 2, 2 ] * p.z + this.m [ 2, 3 ] ) );
			}

		// this * other: other's transform applied first
		public Matrix4x4 Multiply ( Matrix4x4 other )
			{
			var result = new Matrix4x4 ( );
			for ( int row = 0; row < 4; row++ )
				for ( int column = 0; column < 4; column++ )
					{
					double sum = 0;
					for ( int k = 0; k < 4; k++ )
						sum += this.m [ row, k ] * other.m [ k, column ];
					// Neither operand is changed; the product goes into a fresh matrix.
					result.m [ row, column ] = sum;
					}
			return ( result );
			}
	}

	[Serializable]
	public struct Color4f
	{
		public float R { get; private set; }
		public float G { get; private set; }
		public float B { get; private set; }
		public float A { get; private set; }

		/// <summary>
		/// Alpha is 1, fully opaque.
		/// </summary>
		public Color4f ( double r, double g, double b )
			: this ( r, g, b, 1.0 )
			{
			}

		public Color4f ( double r, double g, double b, double a )
			: this ( )
			{
			this.R = (float)r;
			this.G = (float)g;
			this.B = (float)b;
			this.A = (float)a;
			}

		/// <summary>
		/// Each byte is divided by 255, so 255 gives 1 and 128 gives about 0.502.
		/// </summary>
		public Color4f ( Color color )
			: this ( color.R / 255.0, color.G / 255.0, color.B / 255.0, color.A / 255.0 )
			{
			}

		public Color ToDotNet
			{
			// FromArgb takes alpha first, then red, green and blue.
			get { return ( Color.FromArgb ( ToByte ( this.A ), ToByte ( this.R ), ToByte ( this.G ), ToByte ( this.B ) ) ); }
			}

		static Int32 ToByte ( float value )
			{
			// Clamps to 0..1, scales to 0..255 and rounds to even: 0.5 gives 127.5 and then 128,
			// 1.2 gives 255 and -0.1 gives 0.
			return ( (Int32)System.Math.Round ( System.Math.Min ( System.Math.Max ( value, 0 ), 1 ) * 255 ) );
			}
	}

	// The box that holds a set of positions: its min and max corners; a new one holds none
	[Serializable]
	public struct BoundingBox
	{
		/// <summary>
		/// False in a default struct, so default(BoundingBox) is empty, and its zero Min and Max
		/// mean nothing.
		/// </summary>
		Boolean hasPoints;

		public Coords3f Min { get; private set; }
		public Coords3f Max { get; private set; }

		public Boolean IsEmpty
			{
			get { return ( this.hasPoints == false ); }
			}

		public BoundingBox Include ( Coords3f point )
			{
			// The first point becomes both corners.
			if ( this.IsEmpty )
				return ( new BoundingBox { hasPoints = true, Min = point, Max = point } );
			return ( new BoundingBox
				{
				hasPoints = true,
				Min = new Coords3f ( System.Math.Min ( this.Min.x, point.x ), System.Math.Min ( this.Min.y, point.y ), System.Math.Min ( this.Min.z, point.z ) ),
				Max = new Coords3f ( System.Math.Max ( this.Max.x, point.x ), System.Math.Max ( this.Max.y, point.y ), System.Math.Max ( this.Max.z, point.z ) )
				} );
			}
	}
}
