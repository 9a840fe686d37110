/*
 * Plays animation blocks on views as CocosSharp actions. Each DHAnimation holds tracks of from and
 * to values. Run on a DHView, it makes a DHAnimationState that turns the time past the delay into
 * a fraction, applies repeats, autoreverse and easing, and writes the blended values to the view.
 * A shared group counts the animations of one call so that its completion runs once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CocosSharp;

namespace BriroVia
{
	enum DHAnimationProperty
	{
		Center,
		Bounds,
		Alpha,
		ScaleX,
		ScaleY,
		Rotation
	}

	/// <summary>
	/// One property of one view that an animation block changed: from what, to what.
	/// </summary>
	class DHAnimationTrack
	{
		public DHAnimationTrack(DHView view, DHAnimationProperty property, float[] from)
		{
			View = view;
			Property = property;
			From = from;
		}

		public DHView View { get; }
		public DHAnimationProperty Property { get; }
		public float[] From { get; }
		public float[] To { get; set; }
	}

	/// <summary>
	/// The views of one Animate call; its completion runs once, when all are done or one is
	/// stopped.
	/// </summary>
	class DHAnimationGroup
	{
		readonly Action<bool> completion;
		int running;
		bool told;

		public DHAnimationGroup(Action<bool> completion)
		{
			this.completion = completion;
		}

		public void Started()
		{
			running++;
		}

		public void Ended(bool finished)
		{
			running--;
			// A stopped animation reports false at once, even while others are still running. A
			// finished one waits until the count reaches zero, and told keeps any later end from
			// calling completion again.
			if (told || (finished && running > 0))
				return;
			told = true;
			completion?.Invoke(finished);
		}
	}

	/// <summary>
	/// Moves a view's changed properties over time, as DHView.Animate asks.
	/// </summary>
	class DHAnimation : CCAction
	{
		public DHAnimation(float duration, float delay, UIViewAnimationOption options, float repeatCount, List<DHAnimationTrack> tracks, DHAnimationGroup group)
		{
			Duration = duration;
			Delay = delay;
			Options = options;
			RepeatCount = repeatCount;
			Tracks = tracks;
			Group = group;
			// The group counts the animation from the moment it is built, not from when it starts
			// to run.
			group.Started();
		}

		public float Duration { get; }
		public float Delay { get; }
		public UIViewAnimationOption Options { get; }
		public float RepeatCount { get; }
		public List<DHAnimationTrack> Tracks { get; }
		public DHAnimationGroup Group { get; }

		protected override CCActionState StartAction(CCNode target)
		{
			return new DHAnimationState(this, (DHView)target);
		}
	}

	class DHAnimationState : CCActionState
	{
		readonly DHAnimation animation;
		readonly DHView view;
		readonly List<DHAnimationTrack> tracks;
		float elapsed;
		bool done;

		public DHAnimationState(DHAnimation animation, DHView view) : base(animation, view)
		{
			this.animation = animation;
			this.view = view;
			// The tracks are copied so that Cancel drops them from this run only.
			tracks = new List<DHAnimationTrack>(animation.Tracks);
			view.RunningAnimations.Add(this);
		}

		public override bool IsDone => done;

		public void Cancel(DHAnimationProperty property)
		{
			tracks.RemoveAll(t => t.Property == property);
		}

		public override void Step(float dt)
		{
			elapsed += dt;
			// t counts durations after the delay. With a zero duration it jumps straight to the
			// end once the delay has passed, and stays negative before that.
			float t = animation.Duration > 0 ? (elapsed - animation.Delay) / animation.Duration : (elapsed >= animation.Delay ? float.MaxValue : -1);
			if (t < 0)
				return;
			bool reverse = (animation.Options & UIViewAnimationOption.Autoreverse) != 0;
			bool forever = (animation.Options & UIViewAnimationOption.Repeat) != 0 && animation.RepeatCount <= 0;
			float length = reverse ? 2 : 1;
			// With autoreverse and a repeat count of 2, the animation ends at t = 4. With Repeat
			// and a count of 0 or less, it never ends.
			float end = length * Math.Max(1, animation.RepeatCount);
			if (!forever && t >= end)
			{
				Apply(1);
				Finish(true);
				return;
			}
			float u = t % length;
			// A u between 1 and 2 is the return leg of an autoreverse, so u = 1.5 is drawn at 0.5.
			Apply(Ease(u > 1 ? 2 - u : u));
		}

		float Ease(float u)
		{
			// The curve is read from the two bits at position 16 of the options, and any other
			// value eases in and out.
			switch ((UIViewAnimationOption)((int)animation.Options & (3 << 16)))
			{
				case UIViewAnimationOption.CurveLinear:
					return u;
				case UIViewAnimationOption.CurveEaseIn:
					return u * u;
				case UIViewAnimationOption.CurveEaseOut:
					return 1 - (1 - u) * (1 - u);
				default:
					return u < 0.5f ? 2 * u * u : 1 - 2 * (1 - u) * (1 - u);
			}
		}

		void Apply(float u)
		{
			foreach (var t in tracks)
				view.Write(t.Property, t.From.Zip(t.To, (a, b) => a + (b - a) * u).ToArray());
		}

		void Finish(bool finished)
		{
			if (done)
				return;
			done = true;
			view.RunningAnimations.Remove(this);
			animation.Group.Ended(finished);
		}

		public override void Stop()
		{
			Finish(false);
		}
	}
}
