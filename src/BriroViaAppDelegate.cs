using System;
using CocosSharp;

namespace BriroVia
{
	/// <summary>
	/// Starts the game in the window CocosSharp opens: the scene, flipped so that views have y
	/// growing downward, the controller with its views, the back key, and the house.
	/// </summary>
	public class BriroViaAppDelegate : CCApplicationDelegate
	{
		public DollHouseViewController viewController;

		/// <summary>
		/// What the back key does; the activity sets it.
		/// </summary>
		public Action BackButton { get; set; }

		public override void ApplicationDidFinishLaunching(CCApplication application, CCWindow mainWindow)
		{
			application.ContentSearchPaths.Add("Objects");
			var size = mainWindow.WindowSizeInPixels;
			var scene = new CCScene(mainWindow);
			var flip = new CCNode();
			flip.Position = new CCPoint(0, size.Height);
			flip.ScaleY = -1;
			scene.AddChild(flip);

			viewController = new DollHouseViewController(size);
			flip.AddChild(viewController.Window);

			var keys = new CCEventListenerKeyboard();
			keys.OnKeyPressed = e =>
			{
				if (e.Keys == CCKeys.Back)
					BackButton?.Invoke();
			};
			scene.AddEventListener(keys);

			mainWindow.RunWithScene(scene);
			viewController.Reload(true);
		}

		/// <summary>
		/// Saves the game as the app goes to the background.
		/// </summary>
		public override void ApplicationDidEnterBackground(CCApplication application)
		{
			Utils.Log("going to background");
			DHHouse.SaveGame();
		}

		/// <summary>
		/// Another app of the family has finished setting up its shared save; which apps are
		/// there, and in step, is looked at again.
		/// </summary>
		public static void ProviderFinished()
		{
			Utils.Log("provider finished");
			DHHouse.SharedDHHouse().CheckSyncedApps();
		}
	}
}
