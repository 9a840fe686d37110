// Stand-in for MonoGame's Android activity (Microsoft.Xna.Framework.AndroidGameActivity): the
// game's activity derives from it; the game itself runs in the CocosSharp stand-in.
namespace Microsoft.Xna.Framework
{
	public class AndroidGameActivity : Android.App.Activity
	{
		/// <summary>
		/// The back key goes to the game, as its Back key.
		/// </summary>
		internal override void PerformBack()
		{
			CocosSharp.CCApplication.Current?.KeyPressed(CocosSharp.CCKeys.Back);
		}
	}
}
