/*
 * Keeps a rectangle as an origin and a size, with static helpers for its edges, centre,
 * containment and overlap, and a few instance forms that call them.
 */
using System;
using CocosSharp;

namespace BriroVia
{
	/// <summary>
	/// A rectangle as UIKit has it: origin at the top left corner, y growing downward. A class,
	/// as callers test a missing rectangle against null.
	/// </summary>
	public class CGRect
	{
		public CCPoint origin;
		public CCSize size;

		public CGRect(float x, float y, float width, float height)
		{
			origin = new CCPoint(x, y);
			size = new CCSize(width, height);
		}

		public CCSize Size => size;

		public static CGRect Make(float x, float y, float width, float height)
		{
			return new CGRect(x, y, width, height);
		}

		public static float GetMinX(CGRect r) => r.origin.X;
		public static float GetMinY(CGRect r) => r.origin.Y;
		public static float GetMaxX(CGRect r) => r.origin.X + r.size.Width;
		public static float GetMaxY(CGRect r) => r.origin.Y + r.size.Height;
		public static float GetMidX(CGRect r) => r.origin.X + r.size.Width / 2;
		public static float GetMidY(CGRect r) => r.origin.Y + r.size.Height / 2;
		public static float GetWidth(CGRect r) => r.size.Width;
		public static float GetHeight(CGRect r) => r.size.Height;

		public float GetMidX() => GetMidX(this);
		public float GetMidY() => GetMidY(this);
		public float GetMaxY() => GetMaxY(this);

		/// <summary>
		/// The test is half-open, so a point on the right or bottom edge is outside: for a
		/// rectangle (0,0,10,10), (0,0) is inside but (10,5) is not.
		/// </summary>
		public static bool ContainsPoint(CGRect r, CCPoint p)
		{
			return p.X >= GetMinX(r) && p.X < GetMaxX(r) && p.Y >= GetMinY(r) && p.Y < GetMaxY(r);
		}

		/// <summary>
		/// The comparisons are strict, so rectangles that only share an edge do not intersect: for
		/// (0,0,10,10) and (10,0,5,5), the test 10 &lt; 10 fails.
		/// </summary>
		public static bool IntersectsRect(CGRect a, CGRect b)
		{
			return GetMinX(a) < GetMaxX(b) && GetMinX(b) < GetMaxX(a) && GetMinY(a) < GetMaxY(b) && GetMinY(b) < GetMaxY(a);
		}

		/// <summary>
		/// Returns a new rectangle of the same size and leaves the one passed in unchanged.
		/// </summary>
		public static CGRect Offset(CGRect r, float dx, float dy)
		{
			return new CGRect(r.origin.X + dx, r.origin.Y + dy, r.size.Width, r.size.Height);
		}

		public override string ToString() => "{" + origin.X + "," + origin.Y + "," + size.Width + "," + size.Height + "}";
	}
}
