/*
 * Option flags for view animations, combined with |; bits 16 and 17 hold the curve.
 */
using System;

namespace BriroVia
{
	[Flags]
	public enum UIViewAnimationOption
	{
		CurveEaseInOut = 0,
		AllowUserInteraction = 1 << 1,
		BeginFromCurrentState = 1 << 2,
		Repeat = 1 << 3,
		Autoreverse = 1 << 4,
		/// <summary>
		/// Curves are values 0 to 3 in one field, not separate flags: EaseIn | EaseOut equals
		/// Linear.
		/// </summary>
		CurveEaseIn = 1 << 16,
		CurveEaseOut = 2 << 16,
		CurveLinear = 3 << 16
	}
}
