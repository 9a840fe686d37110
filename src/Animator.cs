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
		readonly Dictionary<ObjectView, List<DHInteraction>> interacting = new Dictionary<ObjectView, List<DHInteraction>>();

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
			if (!interacting.TryGetValue(view, out var list))
				interacting[view] = list = new List<DHInteraction>();
			if (!list.Contains(interaction))
				list.Add(interaction);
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
			foreach (var e in interacting.ToList())
			{
				if (e.Key.IsRunning && e.Key.RoomView != null)
				{
					foreach (var interaction in e.Value)
						RunInteraction(e.Key, interaction);
				}
			}
		}

		/// <summary>
		/// The interaction runs with the first view it meets that it is for, as when that view
		/// meets it in a drag: the other view first, then the view that has the interaction.
		/// </summary>
		static void RunInteraction(ObjectView view, DHInteraction interaction)
		{
			var carried = view.AllSubViews;
			foreach (var other in view.RoomView.GetAllObjectViewsForInteraction())
			{
				if (other == view || carried.Contains(other) || other.Object.Hidden)
					continue;
				var meeting = interaction.Subject ? view.Object.InteractsWithWhileMoving(other.Object, interaction.Moving) : other.Object.InteractsWithWhileMoving(view.Object, interaction.Moving);
				if (meeting.Contains(interaction) && view.IntersectsWith(other) && Interactions.Invoke(interaction.Action, other, view))
					return;
			}
		}
	}
}
