using System;
using System.Collections.Generic;
using System.Reflection;
using ExtensionMethods;

namespace BriroVia
{
	/// <summary>
	/// What objects do to each other when they meet, by the names that the objects'
	/// "interactions" give: each takes the view acted on, then the view acting, and says whether
	/// anything happened.
	/// </summary>
	public static class Interactions
	{
		public static Dictionary<string, Func<ObjectView, ObjectView, bool>> DelegateCache = new Dictionary<string, Func<ObjectView, ObjectView, bool>>();

		/// <summary>
		/// Calls the interaction of that name, as ObjectView.DoInteractions does; false when there
		/// is none.
		/// </summary>
		internal static bool Invoke(string action, ObjectView onView, ObjectView offView)
		{
			if (!DelegateCache.TryGetValue(action, out var method))
			{
				MethodInfo me = typeof(Interactions).GetMethod(action.Substring(0, 1).ToUpper() + action.Substring(1), new[] { typeof(ObjectView), typeof(ObjectView) });
				if (me != null)
					method = (Func<ObjectView, ObjectView, bool>)Delegate.CreateDelegate(typeof(Func<ObjectView, ObjectView, bool>), me);
				DelegateCache[action] = method;
			}
			return method != null && method(onView, offView);
		}

		/// <summary>
		/// The eater takes a bite, and is less hungry: the food goes on to its next "eatenN"
		/// state, up to its "eaten-states" (3 when unset). Food marked "dont_eat", or eaten up, is
		/// left alone.
		/// </summary>
		public static bool Eat(ObjectView eater, ObjectView food)
		{
			if (food == null || food.Object.BoolValue("dont_eat"))
				return false;
			int states = (int)food.Object.Value("eaten-states");
			if (states == 0)
				states = 3;
			var state = food.Object.State;
			int eaten = state.StartsWith("eaten") && int.TryParse(state.Substring(5), out var n) ? n : 0;
			if (eaten >= states)
				return false;
			food.Object.State = "eaten" + (eaten + 1);
			food.UpdateImage();
			eater.Object.UpdateHunger(food.Object);
			return true;
		}

		/// <summary>
		/// Clothing dragged on past the person it was tried on is taken off her again.
		/// </summary>
		public static void TryOn_stop(ObjectView clothes)
		{
			clothes.InteractingWith?.StopTryingOn(clothes);
		}

		/// <summary>
		/// A person dragged on past a seat loses the sitting pose the seat gave her.
		/// </summary>
		public static void Sitting_stop(ObjectView sitter)
		{
			if (sitter.Object.held || !sitter.Object.Position_state.StartsWith("sitting-"))
				return;
			sitter.Object.Position_state = sitter.Object.Moving ? "moving" : "";
			sitter.UpdateImage();
		}

		/// <summary>
		/// The tray takes the item where it came to rest, on its top.
		/// </summary>
		public static bool Hold_on_tray(ObjectView item, ObjectView tray)
		{
			if (item == null || tray == null)
				return false;
			item.Center = item.Object.Center;
			tray.Hold(item, "tray");
			return true;
		}

		/// <summary>
		/// The holder takes the tray.
		/// </summary>
		public static bool Hold_tray(ObjectView tray, ObjectView holder)
		{
			if (tray == null || holder == null)
				return false;
			holder.Hold(tray, "traystack");
			return true;
		}
	}
}
