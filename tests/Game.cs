using System;
using System.IO;
using Android.App;
using BriroVia;
using CocosSharp;

namespace BriroVia.Tests
{
	/// <summary>
	/// Plays the host for a test: launches the game in a fresh data folder, pumps frames, and
	/// touches the screen (pixels, origin top left).
	/// </summary>
	class Game
	{
		public AndroidActivity Activity { get; }
		public CCApplication App { get; }

		public Game(bool freshData = true)
		{
			if (freshData)
				Environment.SetEnvironmentVariable("ANDROID_DATA", Path.Combine(Path.GetTempPath(), "brirovia-tests", Guid.NewGuid().ToString()));
			Activity = AndroidHost.Launch<AndroidActivity>();
			App = CCApplication.Current;
			Frames(3);
		}

		public DollHouseViewController Controller => DHHouse.Controller;

		public StartViewController Title => DHHouse.Controller.StartViewController;

		public void Frames(float seconds)
		{
			for (int i = 0; i < (int)(seconds * 60); i++)
				App.Frame(1 / 60f);
		}

		public void Tap(float x, float y)
		{
			App.TouchBegan(1, x, y);
			Frames(0.1f);
			App.TouchEnded(1, x, y);
			Frames(0.1f);
		}

		public void Back()
		{
			AndroidHost.Back(Activity);
			Frames(0.1f);
		}
	}
}
