/*
 * Names the touch events a control reports: down, and up inside.
 */
namespace BriroVia
{
	public enum UIControlEvent
	{
		TouchDown,
		TouchUpInside
	}
}
