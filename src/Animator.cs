using System;
using System.Collections.Generic;
using System.Linq;
using CocosSharp;

namespace BriroVia
{
	/// <summary>
	/// Runs each object's "animator" method, and its "always" interactions, once a frame while its
	/// view is on screen.
	/// </summary>
	public class Animator
	{
		static Animator sharedAnimator;
		static float interval = 1 / 60f;

		readonly Dictionary<ObjectView, Action<ObjectView>> animators = new Dictionary<ObjectView, Action<ObjectView>>();
		readonly HashSet<ObjectView> interacting = new HashSet<ObjectView>();

		public static Animator SharedAnimator => sharedAnimator ??= new Animator();

		Animator()
		{
			CCScheduler.Shared.Schedule(Tick, this, 0);
		}

		/// <summary>
		/// The time of the frame being run, in seconds.
		/// </summary>
		public static double Interval()
		{
			return interval;
		}

		public void Animate(ObjectView view, string method)
		{
			var action = Animations.GetAction(method);
			if (action != null)
				animators[view] = action;
		}

		public void AnimateInteraction(ObjectView view, DHInteraction interaction)
		{
			interacting.Add(view);
		}

		public void StopAnimating(ObjectView view)
		{
			animators.Remove(view);
			interacting.Remove(view);
		}

		public void StopAnimatingRecursive(ObjectView view)
		{
			StopAnimating(view);
			foreach (var v in view.AllSubViews.OfType<ObjectView>())
				StopAnimating(v);
		}

		void Tick(float dt)
		{
			interval = dt;
			foreach (var e in animators.ToList())
			{
				if (!e.Key.IsRunning || !animators.ContainsKey(e.Key))
					continue;
				try
				{
					e.Value(e.Key);
				}
				catch (Exception ex)
				{
					Utils.Log("animator " + e.Key.Object.Animator_method + " of " + e.Key.Object.Name + " failed: " + ex);
					StopAnimating(e.Key);
				}
			}
			foreach (var view in interacting.ToList())
			{
				if (view.IsRunning && view.RoomView != null)
					view.DoInteractions(false);
			}
		}
	}
}
