using System;
using System.Collections.Generic;

namespace BriroVia
{
	/// <summary>
	/// A picture that calls its actions when touched: TouchDown as the finger lands on it,
	/// TouchUpInside as it lifts still inside.
	/// </summary>
	public class DHButton : DHView
	{
		readonly List<(Action action, UIControlEvent events)> targets = new List<(Action, UIControlEvent)>();

		public bool Enabled { get; set; } = true;

		/// <summary>
		/// Shows the picture; a button with no size yet takes the picture's.
		/// </summary>
		public void SetImageForState(DHImage image, UIControlState state)
		{
			if (Bounds.size.Width == 0 && image != null)
				Frame = CGRect.Make(Frame.origin.X, Frame.origin.Y, image.Size.Width, image.Size.Height);
			Layer.Contents = image?.CGImage;
		}

		public void AddTargetActionForControlEvents(Action action, UIControlEvent events)
		{
			targets.Add((action, events));
		}

		/// <summary>
		/// A disabled button takes no touches.
		/// </summary>
		public override DHView HitTest(CocosSharp.CCPoint point)
		{
			return Enabled ? base.HitTest(point) : null;
		}

		public void SendActionsForControlEvents(UIControlEvent events)
		{
			if (!Enabled)
				return;
			foreach (var t in targets.ToArray())
			{
				if (t.events == events)
					t.action();
			}
		}
	}
}
