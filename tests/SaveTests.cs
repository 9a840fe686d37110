/*
 * Checks saving and restoring the house. Leave presses Back twice, pausing and then leaving, which
 * saves. It then waits for d24.plist to appear. A later Game with freshData false reuses the same
 * folder, so it loads what was saved, and the Game constructor first waits for a running save.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using BriroVia;
using Claunia.PropertyList;
using CocosSharp;
using Xunit;

namespace BriroVia.Tests
{
	public class SaveTests
	{
		static ObjectView Apple(Game game) => game.View("apple");

		static string SaveFile(Game game, string name) => Path.Combine(game.Activity.FilesDir.AbsolutePath, "savegame", name);

		/// <summary>
		/// Moves the apple onto the sofa, then leaves the game, which saves it.
		/// </summary>
		static Game MoveTheAppleAndLeave()
		{
			var game = Game.Playing();
			var apple = Apple(game);
			apple.Object.PlaceAt(new CCPoint(300, 400));
			return Leave(game);
		}

		static Game Leave(Game game)
		{
			game.Back();
			game.Back();
			// Polls up to 100 times at 50 ms, then sleeps 200 ms more so the other save files can
			// follow the house file.
			for (int i = 0; i < 100 && !File.Exists(SaveFile(game, "d24.plist")); i++)
				Thread.Sleep(50);
			Thread.Sleep(200);
			return game;
		}

		[Fact]
		public void LeavingSavesTheHouseAsGzippedPropertyListsAtMostEvery15Seconds()
		{
			var game = MoveTheAppleAndLeave();

			NSDictionary house;
			using (var gz = new GZipStream(File.OpenRead(SaveFile(game, "d24.plist")), CompressionMode.Decompress))
				house = (NSDictionary)PropertyListParser.Parse(gz);
			Assert.Equal(5, ((NSArray)house["rooms"]).Count);
			Assert.True(File.Exists(SaveFile(game, "family.plist")));
			Assert.True(File.Exists(SaveFile(game, "lastsave")));
			// A second store right after the first is refused, since saves happen at most every 15
			// seconds.
			Assert.False(DHHouse.StoreHouse());
		}

		[Fact]
		public void TheNextLaunchRestoresTheHouseAsItWasLeft()
		{
			MoveTheAppleAndLeave();
			var game = Game.Playing(freshData: false);
			var apple = Apple(game).Object;

			Assert.Equal(300, apple.Center.X);
			// The height is 485, not the placed 400: the apple rests on the sofa, as in the
			// falling test.
			Assert.Equal(485, apple.Center.Y);
			Assert.Same(game.Controller.CurrentRoomView.Room, apple.Room);
		}

		[Fact]
		public void WhatIsHeldOrWornComesBackInItsRoom()
		{
			var game = Game.Playing();
			var girl = game.View("girl1");
			girl.Wear(game.View("dress"));
			girl.Sit(game.View("sofa"));
			Leave(game);

			game = Game.Playing(freshData: false);
			var room = game.Controller.CurrentRoomView.Room;
			var sofa = game.View("sofa").Object;
			var sitter = sofa.GetObjectOn("seat");
			Assert.Equal("girl1", sitter.Name);
			Assert.Same(room, sitter.Room);
			// Everything the seated girl wears is restored into the same room as she is.
			Assert.All(sitter.AllWornObjects(), w => Assert.Same(room, ((DHObject)w).Room));
		}

		[Fact]
		public void AnUnreadableSaveGivesTheDefaultHouse()
		{
			var game = MoveTheAppleAndLeave();
			// Text that is neither gzip nor a property list replaces the house save.
			File.WriteAllText(SaveFile(game, "d24.plist"), "not a save");
			game = Game.Playing(freshData: false);

			// 615 is the apple's x in the default house, where other tests pick it up.
			Assert.Equal(615, Apple(game).Object.Center.X);
		}

		[Fact]
		public void TidyHousePutsEverythingBackAndPlaysOn()
		{
			var game = Game.Playing();
			Apple(game).Object.PlaceAt(new CCPoint(300, 400));
			game.Back();
			game.Frames(1);

			// A second finger comes down on the panel as the first lifts off the button.
			game.App.TouchBegan(1, 964, 30);
			game.Frames(0.1f);
			game.App.TouchEnded(1, 964, 30);
			game.App.TouchBegan(2, 900, 700);
			game.App.TouchEnded(2, 900, 700);
			game.Frames(0.5f);

			// The reset flag is cleared, play resumes and the apple is back at its default x.
			Assert.False(Utils.GetBoolPref("force_reset"));
			Assert.False(game.Title.Paused);
			Assert.Equal(615, Apple(game).Object.Center.X);
		}

		[Fact]
		public void SetupGrantsTheSharedSaveAndReturnsOrForwards()
		{
			new Game();
			AndroidHost.StartedActivities.Clear();
			// The started list was just cleared, so Single sees only what setup starts. launchData
			// naming one package finishes with Ok and starts that package.
			var setup = AndroidHost.Launch<SetupActivity>(new Intent().PutExtra("launchData", "setup/com.brirovia.lite"));
			Assert.True(setup.IsFinishing);
			Assert.Equal(Result.Ok, setup.ResultCode);
			Assert.Equal("com.brirovia.lite", AndroidHost.StartedActivities.Single().Package);

			PackageManager.Shared.Install("com.brirovia.school", "1.0.0.24");
			try
			{
				// With a second, installed package before the target, the request is forwarded to
				// that package's SETUP_PROVIDER_ACTIVITY action, with the middle part taken out of
				// launchData.
				AndroidHost.Launch<SetupActivity>(new Intent().PutExtra("launchData", "setup/com.brirovia.school/com.brirovia.lite"));
			}
			finally
			{
				PackageManager.Shared.Uninstall("com.brirovia.school");
			}
			var forward = AndroidHost.StartedActivities.Last();
			Assert.Equal("com.brirovia.school.SETUP_PROVIDER_ACTIVITY", forward.Action);
			Assert.Equal("setup/com.brirovia.lite", forward.GetStringExtra("launchData"));

			Assert.False(DHHouse.CanReadSaveData("com.brirovia"));
			Assert.Null(DHHouse.SaveTime("com.brirovia"));
		}
	}
}
