// Stand-in for the CocosSharp engine: actions, and the scheduler that runs them and the
// schedules each frame for the nodes on screen.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CocosSharp
{
	public abstract class CCAction
	{
		protected abstract CCActionState StartAction(CCNode target);

		internal CCActionState Start(CCNode target) => StartAction(target);
	}

	public abstract class CCActionState
	{
		protected CCActionState(CCAction action, CCNode target)
		{
			Action = action;
			Target = target;
		}

		public CCAction Action { get; }

		public CCNode Target { get; }

		public virtual bool IsDone => false;

		/// <summary>
		/// Advances the action by the frame's time.
		/// </summary>
		public abstract void Step(float dt);

		public virtual void Stop()
		{
		}
	}

	public abstract class CCFiniteTimeAction : CCAction
	{
		protected CCFiniteTimeAction()
		{
		}

		protected CCFiniteTimeAction(float duration)
		{
			Duration = duration;
		}

		public float Duration { get; protected set; }

		public abstract CCFiniteTimeAction Reverse();
	}

	public class CCFiniteTimeActionState : CCActionState
	{
		float elapsed;
		bool firstTick = true;

		public CCFiniteTimeActionState(CCFiniteTimeAction action, CCNode target) : base(action, target)
		{
			Duration = action.Duration;
		}

		public float Duration { get; }

		public override bool IsDone => elapsed >= Duration;

		public override void Step(float dt)
		{
			if (firstTick)
			{
				firstTick = false;
				elapsed = 0;
			}
			else
				elapsed += dt;
			Update(Duration > 0 ? Math.Clamp(elapsed / Duration, 0, 1) : 1);
		}

		/// <summary>
		/// Sets the target for the share of time gone, 0 to 1.
		/// </summary>
		public virtual void Update(float time)
		{
		}
	}

	public class CCRotateBy : CCFiniteTimeAction
	{
		public float Angle { get; }

		public CCRotateBy(float duration, float deltaAngle) : base(duration)
		{
			Angle = deltaAngle;
		}

		public override CCFiniteTimeAction Reverse()
		{
			return new CCRotateBy(Duration, -Angle);
		}

		protected override CCActionState StartAction(CCNode target)
		{
			return new CCRotateByState(this, target);
		}

		class CCRotateByState : CCFiniteTimeActionState
		{
			readonly float start;
			readonly float angle;

			public CCRotateByState(CCRotateBy action, CCNode target) : base(action, target)
			{
				start = target.Rotation;
				angle = action.Angle;
			}

			public override void Update(float time)
			{
				Target.Rotation = start + angle * time;
			}
		}
	}

	/// <summary>
	/// Runs its action the given number of times.
	/// </summary>
	public class CCRepeat : CCFiniteTimeAction
	{
		public CCFiniteTimeAction InnerAction { get; }

		public uint Times { get; }

		public CCRepeat(CCFiniteTimeAction action, uint times) : base(action.Duration * times)
		{
			InnerAction = action;
			Times = times;
		}

		public override CCFiniteTimeAction Reverse()
		{
			return new CCRepeat(InnerAction.Reverse(), Times);
		}

		protected override CCActionState StartAction(CCNode target)
		{
			return new CCRepeatState(this, target, Times);
		}
	}

	public class CCRepeatForever : CCAction
	{
		public CCFiniteTimeAction InnerAction { get; }

		public CCRepeatForever(CCFiniteTimeAction action)
		{
			InnerAction = action;
		}

		protected override CCActionState StartAction(CCNode target)
		{
			return new CCRepeatState(this, target, 0);
		}
	}

	/// <summary>
	/// Restarts the inner action each time it is done; times 0 repeats forever.
	/// </summary>
	class CCRepeatState : CCActionState
	{
		readonly CCFiniteTimeAction inner;
		readonly uint times;
		uint done;
		CCActionState current;

		public CCRepeatState(CCAction action, CCNode target, uint times) : base(action, target)
		{
			inner = action is CCRepeat r ? r.InnerAction : ((CCRepeatForever)action).InnerAction;
			this.times = times;
			current = inner.Start(target);
		}

		public override bool IsDone => times > 0 && done >= times;

		public override void Step(float dt)
		{
			current.Step(dt);
			if (current.IsDone)
			{
				done++;
				if (!IsDone)
					current = inner.Start(Target);
			}
		}
	}

	/// <summary>
	/// Runs the actions and the scheduled calls of the nodes on screen, once a frame.
	/// </summary>
	public class CCScheduler
	{
		class Entry
		{
			public Action<float> Selector;
			public object Target;
			public float Interval;
			public float Elapsed;
		}

		readonly List<Entry> entries = new List<Entry>();
		readonly List<CCActionState> actions = new List<CCActionState>();

		public static CCScheduler Shared { get; } = new CCScheduler();

		internal CCActionState RunAction(CCAction action, CCNode target)
		{
			var state = action.Start(target);
			actions.Add(state);
			return state;
		}

		internal void StopAllActions(CCNode target)
		{
			foreach (var state in actions.Where(a => a.Target == target).ToList())
			{
				state.Stop();
				actions.Remove(state);
			}
		}

		/// <summary>
		/// Calls the selector each interval; a target that is no node runs whether or not
		/// anything is on screen.
		/// </summary>
		public void Schedule(Action<float> selector, object target, float interval)
		{
			var entry = entries.FirstOrDefault(e => e.Target == target && e.Selector == selector);
			if (entry != null)
				entry.Interval = interval;
			else
				entries.Add(new Entry { Selector = selector, Target = target, Interval = interval });
		}

		public void Unschedule(Action<float> selector, object target)
		{
			entries.RemoveAll(e => e.Target == target && e.Selector == selector);
		}

		internal void UnscheduleAll(object target)
		{
			entries.RemoveAll(e => e.Target == target);
		}

		/// <summary>
		/// One frame of dt seconds: schedules first, then actions. Those of nodes off screen wait.
		/// </summary>
		public void Update(float dt)
		{
			foreach (var e in entries.ToList())
			{
				if (!entries.Contains(e) || (e.Target is CCNode node && !node.IsRunning))
					continue;
				e.Elapsed += dt;
				if (e.Elapsed >= e.Interval)
				{
					float elapsed = e.Elapsed;
					e.Elapsed = 0;
					e.Selector(elapsed);
				}
			}
			foreach (var state in actions.ToList())
			{
				if (!actions.Contains(state) || !state.Target.IsRunning)
					continue;
				state.Step(dt);
				if (state.IsDone)
				{
					actions.Remove(state);
					state.Stop();
				}
			}
		}
	}
}
