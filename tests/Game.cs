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
			// Each launch stands for a new process: the house starts again, once the last one's
			// save, which runs on a thread of its own, is written.
			var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
			for (int i = 0; i < 500 && (bool)typeof(DHHouse).GetField("_savinggame", flags).GetValue(null); i++)
				System.Threading.Thread.Sleep(10);
			if (freshData)
				Environment.SetEnvironmentVariable("ANDROID_DATA", Path.Combine(Path.GetTempPath(), "brirovia-tests", Guid.NewGuid().ToString()));
			typeof(DHHouse).GetField("_dhhouse", flags).SetValue(null, null);
			Activity = AndroidHost.Launch<AndroidActivity>();
			App = CCApplication.Current;
			Frames(3);
		}

		/// <summary>
		/// Launched and started: the house is on show and takes touches.
		/// </summary>
		public static Game Playing(bool freshData = true)
		{
			var game = new Game(freshData);
			game.Tap(824, 438);
			game.Frames(1.5f);
			return game;
		}

		/// <summary>
		/// Playing, in the room at that place in the house.
		/// </summary>
		public static Game InRoom(int fromLeft, int fromGround)
		{
			var game = Playing();
			game.Controller.GotoRoomOffset(DHHouse.SharedDHHouse().GetRoomAtPositionLeftHeight(fromLeft, fromGround), 0);
			game.Frames(0.5f);
			return game;
		}

		public ObjectView View(string name) => Controller.CurrentRoomView.FindObjectViewWithName(name);

		public DollHouseViewController Controller => DHHouse.Controller;

		public StartViewController Title => DHHouse.Controller.StartViewController;

		/// <summary>
		/// Runs the frames of that many seconds; in real time where the game reads the clock.
		/// </summary>
		public void Frames(float seconds, bool realTime = false)
		{
			for (int i = 0; i < (int)(seconds * 60); i++)
			{
				App.Frame(1 / 60f);
				if (realTime)
					System.Threading.Thread.Sleep(16);
			}
		}

		public void Tap(float x, float y)
		{
			App.TouchBegan(1, x, y);
			Frames(0.1f);
			App.TouchEnded(1, x, y);
			Frames(0.1f);
		}

		/// <summary>
		/// A finger slides from one point to the other as a hand does, a frame at a time in real
		/// time, and slows to a stop at the end, so the object is not thrown.
		/// </summary>
		public void Slide(int id, float x1, float y1, float x2, float y2)
		{
			for (int i = 1; i <= 20; i++)
			{
				App.TouchMoved(id, x1 + (x2 - x1) * i / 20, y1 + (y2 - y1) * i / 20);
				App.Frame(1 / 60f);
				System.Threading.Thread.Sleep(16);
			}
			for (int i = 1; i <= 6; i++)
			{
				App.TouchMoved(id, x2 + (i % 2) * 0.5f, y2);
				App.Frame(1 / 60f);
				System.Threading.Thread.Sleep(16);
			}
		}

		public void Back()
		{
			AndroidHost.Back(Activity);
			Frames(0.1f);
		}
	}
}
