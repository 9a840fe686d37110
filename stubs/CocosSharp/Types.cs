// Stand-in for the CocosSharp engine (a renderer): its value types and lists.
using System;
using System.Collections;
using System.Collections.Generic;

namespace CocosSharp
{
	public struct CCPoint
	{
		public float X;
		public float Y;

		public static readonly CCPoint Zero = new CCPoint(0, 0);

		public CCPoint(float x, float y)
		{
			X = x;
			Y = y;
		}

		public static CCPoint operator +(CCPoint a, CCPoint b) => new CCPoint(a.X + b.X, a.Y + b.Y);
		public static CCPoint operator -(CCPoint a, CCPoint b) => new CCPoint(a.X - b.X, a.Y - b.Y);
		public static CCPoint operator *(CCPoint a, float f) => new CCPoint(a.X * f, a.Y * f);
		public static bool operator ==(CCPoint a, CCPoint b) => a.X == b.X && a.Y == b.Y;
		public static bool operator !=(CCPoint a, CCPoint b) => !(a == b);

		public override bool Equals(object obj) => obj is CCPoint p && p == this;
		public override int GetHashCode() => HashCode.Combine(X, Y);
		public override string ToString() => "CCPoint : (x=" + X + ", y=" + Y + ")";
	}

	public struct CCPoint3
	{
		public float X;
		public float Y;
		public float Z;

		public CCPoint3(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}
	}

	public struct CCSize
	{
		public float Width;
		public float Height;

		public static readonly CCSize Zero = new CCSize(0, 0);

		public CCSize(float width, float height)
		{
			Width = width;
			Height = height;
		}

		public override string ToString() => Width + "x" + Height;
	}

	public struct CCColor4B
	{
		public byte R;
		public byte G;
		public byte B;
		public byte A;

		public static readonly CCColor4B Transparent = new CCColor4B(0, 0, 0, 0);

		public CCColor4B(byte r, byte g, byte b, byte a)
		{
			R = r;
			G = g;
			B = b;
			A = a;
		}
	}

	public struct CCColor4F
	{
		public float R;
		public float G;
		public float B;
		public float A;

		public CCColor4F(float r, float g, float b, float a)
		{
			R = r;
			G = g;
			B = b;
			A = a;
		}
	}

	public struct CCBlendFunc
	{
		public int Source;
		public int Destination;

		public CCBlendFunc(int source, int destination)
		{
			Source = source;
			Destination = destination;
		}
	}

	public static class CCOGLES
	{
		public const int GL_ONE = 1;
		public const int GL_ONE_MINUS_SRC_COLOR = 0x0301;
	}

	public enum CCTextAlignment
	{
		Left,
		Center,
		Right
	}

	public enum CCSurfaceFormat
	{
		Color
	}

	/// <summary>
	/// x' = A x + C y + Tx, y' = B x + D y + Ty.
	/// </summary>
	public struct CCAffineTransform
	{
		public float A, B, C, D, Tx, Ty;

		public CCAffineTransform(float a, float b, float c, float d, float tx, float ty)
		{
			A = a;
			B = b;
			C = c;
			D = d;
			Tx = tx;
			Ty = ty;
		}

		public float ScaleX => (float)Math.Sqrt(A * A + B * B);

		public float ScaleY => (float)Math.Sqrt(C * C + D * D);

		/// <summary>
		/// The transform that applies t first, then this.
		/// </summary>
		public CCAffineTransform Concat(CCAffineTransform t)
		{
			return new CCAffineTransform(
				A * t.A + C * t.B, B * t.A + D * t.B,
				A * t.C + C * t.D, B * t.C + D * t.D,
				A * t.Tx + C * t.Ty + Tx, B * t.Tx + D * t.Ty + Ty);
		}

		public CCAffineTransform Inverse
		{
			get
			{
				float det = A * D - B * C;
				return new CCAffineTransform(D / det, -B / det, -C / det, A / det,
					(C * Ty - D * Tx) / det, (B * Tx - A * Ty) / det);
			}
		}

		public CCPoint Transform(CCPoint p)
		{
			return new CCPoint(A * p.X + C * p.Y + Tx, B * p.X + D * p.Y + Ty);
		}
	}

	/// <summary>
	/// A list the engine hands out; the flag (an array pool in the engine) is ignored.
	/// </summary>
	public class CCRawList<T> : IEnumerable<T>
	{
		readonly List<T> list;

		public CCRawList(bool useArrayPool)
		{
			list = new List<T>();
		}

		public CCRawList(IEnumerable<T> items, bool useArrayPool)
		{
			list = new List<T>(items);
		}

		public int Count => list.Count;

		public void Add(T item) => list.Add(item);

		public void AddRange(IEnumerable<T> items) => list.AddRange(items);

		/// <summary>
		/// Removes the item by moving the last one into its place.
		/// </summary>
		public void FastRemove(T item)
		{
			int i = list.IndexOf(item);
			if (i < 0)
				return;
			list[i] = list[list.Count - 1];
			list.RemoveAt(list.Count - 1);
		}

		public IEnumerator<T> GetEnumerator() => list.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
	}
}
