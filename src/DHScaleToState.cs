using CocosSharp;

namespace BriroVia
{
	/// <summary>
	/// Scales the target from its scale at the start to the action's end scale.
	/// </summary>
	public class DHScaleToState : CCFiniteTimeActionState
	{
		readonly float startX;
		readonly float startY;
		readonly float endX;
		readonly float endY;

		public DHScaleToState(DHScaleTo action, CCNode target) : base(action, target)
		{
			startX = target.ScaleX;
			startY = target.ScaleY;
			endX = action.EndScaleX;
			endY = action.EndScaleY;
		}

		public override void Update(float time)
		{
			Target.ScaleX = startX + (endX - startX) * time;
			Target.ScaleY = startY + (endY - startY) * time;
		}
	}
}
