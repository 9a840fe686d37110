/*
 * Names a control's states; Normal is the only one here.
 */
namespace BriroVia
{
	public enum UIControlState
	{
		Normal
	}
}
