/*
 * Provides small helpers for the view classes: colour factories that return CocosSharp CCColor4B
 * values, a font name and size holder, and custom finite-time actions. DHNullAction lasts its
 * duration without changing its target, DHFadeTo drives a DHView's Alpha, and DHScaleTo records
 * target scales for a DHScaleToState.
 */
using Android.Graphics;
using Android.Views;
using CocosSharp;
using CocosDenshion;
using Microsoft.Xna.Framework;
using System;
using Android.Content;
using Android.Runtime;
using Android.OS;
using Android.Gestures;
using Android.App;
using Serilog;

namespace BriroVia
{
	public class UIColor
	{
		public UIColor ()
		{
		}

		public static CCColor4B ClearColor()
		{
			return new CCColor4B (0, 0, 0, 0);
		}

		public static CCColor4B BlackColor()
		{
			return new CCColor4B (0, 0, 0, 255);
		}

		public static CCColor4B DarkGrayColor()
		{
			// Integer division gives 85 per channel, and GrayColor below yields 170.
			return new CCColor4B (255 / 3, 255 / 3, 255 / 3, 255);
		}

		public static CCColor4B WhiteColor()
		{
			return new CCColor4B (255, 255, 255, 255);
		}

		public static CCColor4B RedColor()
		{
			return new CCColor4B (255, 0, 0, 255);
		}

		public static CCColor4B GreenColor()
		{
			return new CCColor4B (0, 255, 0, 255);
		}

		public static CCColor4B GrayColor()
		{
			return new CCColor4B (255 / 3 * 2, 255 / 3 * 2, 255 / 3 * 2, 255);
		}
	}

	public class UIFont
	{
		public string fontname;
		public float fontsize;

		public UIFont(string name, float size)
		{
			fontname = name;
			fontsize = size;
		}

		static public UIFont FontWithNameSize(string name, float size)
		{
			return new UIFont(name,size);
		}
	}

	public class DHNullAction : CCFiniteTimeAction
	{
		public DHNullAction ()
		{
		}

		public DHNullAction (float t) :
			base (t) {
		}

		/// <summary>
		/// Its state adds no Update override, so running it only takes up time.
		/// </summary>
		protected override CCActionState StartAction (CCNode aTarget)
		{
			return new DHNullActionState (this, aTarget);
		}

		/// <summary>
		/// The reverse of doing nothing is the same null action with the same duration.
		/// </summary>
		public override CCFiniteTimeAction Reverse ()
		{
			return new DHNullAction (Duration);
		}
	}

	public class DHNullActionState : CCFiniteTimeActionState
	{
		public DHNullActionState (DHNullAction action, CCNode target)
			:base(action, target)
		{
		}
	}

	public class DHFadeTo : CCFiniteTimeAction
	{
		protected float _toOpacity;
		protected float _fromOpacity;

		public DHFadeTo (float t, float o) : base(t)
		{
			_toOpacity = o;
		}
		
		/// <summary>
		/// Records the target's current Alpha so that Reverse can fade back to it; until the action
		/// starts, _fromOpacity is 0.
		/// </summary>
		protected override CCActionState StartAction (CCNode aTarget)
		{
			_fromOpacity = ((DHView)aTarget).Alpha;
			return new DHFadeToState(this, aTarget, _toOpacity);
		}

		public override CCFiniteTimeAction Reverse()
		{
			return new DHFadeTo(Duration, _fromOpacity);
		}
	}

	public class DHFadeToState : CCFiniteTimeActionState
	{
		private readonly float _endAlpha;
		private readonly float _startAlpha;
		private readonly DHView castedTarget;
		
		public DHFadeToState(DHFadeTo action, CCNode target, float alpha) : base(action, target)
		{
			castedTarget = target as DHView;
			
			// Non-DHView targets are rejected because Update writes DHView.Alpha.
			if (castedTarget == null)
			{
				throw new InvalidOperationException("The argument target must be a DHView");
			}
			
			_startAlpha = castedTarget.Alpha;
			_endAlpha = alpha;
		}
		
		public override void Update (float time)
		{
			// Linear interpolation over normalised time, so going from 0.2 to 1 gives 0.6 at time
			// 0.5.
			castedTarget.Alpha = _startAlpha + (_endAlpha - _startAlpha) * time;
		}
	}

	public class DHScaleTo : CCFiniteTimeAction
	{
		public float EndScaleX { get; private set; }
		public float EndScaleY { get; private set; }
		
		/// <summary>
		/// A single value scales both axes equally.
		/// </summary>
		public DHScaleTo (float duration, float scale) : this(duration, scale, scale)
		{
		}
		
		public DHScaleTo (float duration, float scaleX, float scaleY) : base(duration)
		{
			EndScaleX = scaleX;
			EndScaleY = scaleY;
		}
		
		public override CCFiniteTimeAction Reverse()
		{
			// Reverse is not supported, so calling it throws.
			throw new NotSupportedException ();
		}
		
		protected override CCActionState StartAction(CCNode target)
		{
			return new DHScaleToState(this, target);
		}
	}
}
