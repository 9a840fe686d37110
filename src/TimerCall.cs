using System;
using CocosSharp;

namespace BriroVia
{
	/// <summary>
	/// Calls a method once, after a delay in seconds, on the game's frame.
	/// </summary>
	public class TimerCall<T>
	{
		readonly Action call;
		float left;

		public TimerCall(Action<T> method, T argument, float delay) : this(() => method(argument), delay)
		{
		}

		public TimerCall(Action method, float delay)
		{
			call = method;
			left = delay;
			CCScheduler.Shared.Schedule(Tick, this, 0);
		}

		void Tick(float dt)
		{
			left -= dt;
			if (left > 0)
				return;
			CCScheduler.Shared.Unschedule(Tick, this);
			call();
		}
	}
}
