/*
 * Checks moving between rooms: the entrance arrow works only through an open door, and the stores
 * room depends on an installed stores app and its data version. The lift carries objects and the
 * viewer upstairs. Installed apps are faked through the static PackageManager, and each install is
 * followed by an activity result before the game is checked. Tests that install uninstall again in
 * finally, because the package list outlives the test.
 */
using System;
using System.IO;
using Android.App;
using Android.Content.PM;
using BriroVia;
using CocosSharp;
using Xunit;

namespace BriroVia.Tests
{
	public class RoomTests
	{
		[Fact]
		public void TheArrowLeadsToTheNextRoomOnlyThroughAnOpenDoor()
		{
			var game = Game.Playing();
			var livingroom = game.Controller.CurrentRoomView;
			var apple = livingroom.FindObjectViewWithName("apple");
			// The apple is set moving so the test can see that changing room stops it.
			apple.StartMoving();

			// With the front door still closed, the arrow tap leaves the view in the living room.
			game.Tap(830, 450);
			Assert.Same(livingroom, game.Controller.CurrentRoomView);

			game.Tap(850, 360);
			Assert.True(livingroom.FindObjectViewWithName("front door").Object.Open);
			game.Tap(830, 450);
			game.Frames(0.3f);

			var kitchen = game.Controller.CurrentRoomView;
			Assert.Equal(1, kitchen.Room.RoomNumFromLeft);
			Assert.True(game.Controller.IsDisplayingRoom(kitchen.Room));
			Assert.False(game.Controller.IsDisplayingRoom(livingroom.Room));
			Assert.False(apple.Object.Moving);
		}

		[Fact]
		public void TheStoresRoomStaysLockedWithoutTheStoresApp()
		{
			var game = Game.Playing();
			var house = DHHouse.SharedDHHouse();
			game.Controller.GotoRoomOffset(house.GetRoomAtPositionLeftHeight(1, 0), 0);
			var kitchen = game.Controller.CurrentRoomView;
			// Without the stores app, the kitchen's entrance arrow is in its icon state.
			Assert.Equal("icon", kitchen.FindObjectViewWithName("entrance arrow").Object.State);

			game.Tap(970, 450);
			game.Frames(0.5f);

			// The tap on the arrow does not change room and brings up the advert instead.
			Assert.Same(kitchen, game.Controller.CurrentRoomView);
			var advert = kitchen.FindObjectViewWithName("advert");
			Assert.False(advert.Hidden);
			Assert.Equal(1, advert.Alpha);

			// A tap on the advert hides it and brings the arrow back.
			game.Tap(500, 350);
			game.Frames(0.5f);
			Assert.True(advert.Hidden);
			Assert.Equal(1, kitchen.FindObjectViewWithName("entrance arrow").Alpha);
		}

		[Fact]
		public void ARoomComeIntoAgainIsShownAsAtItsFirstShowing()
		{
			var game = Game.Playing();
			var house = DHHouse.SharedDHHouse();
			game.Tap(850, 360);
			game.Tap(830, 450);
			game.Frames(0.3f);
			Assert.Equal("icon", game.View("entrance arrow").Object.State);
			game.Tap(50, 450);
			game.Frames(0.3f);
			Assert.Equal(1, game.View("entrance arrow").Alpha);

			// Once a stores app with the manifest's version is installed and the activity result
			// handled, the kitchen's arrow turns open.
			PackageManager.Shared.Install("com.brirovia.stores", "1.0.0.24");
			try
			{
				AndroidHost.ActivityResult(game.Activity, 1, Result.Ok, null);
				game.Tap(830, 450);
				game.Frames(0.3f);
				Assert.Equal("open", game.View("entrance arrow").Object.State);

				// The stores room has its way back.
				game.Tap(970, 450);
				game.Frames(0.3f);
				Assert.Equal(2, game.Controller.CurrentRoomView.Room.RoomNumFromLeft);
				game.Tap(50, 450);
				game.Frames(0.3f);
				Assert.Equal(1, game.Controller.CurrentRoomView.Room.RoomNumFromLeft);
			}
			finally
			{
				PackageManager.Shared.Uninstall("com.brirovia.stores");
				AndroidHost.ActivityResult(game.Activity, 1, Result.Ok, null);
			}
		}

		[Fact]
		public void AStoresAppOfAnotherDataVersionBlocksTheArrowAndTellsTheUser()
		{
			var game = Game.Playing();
			PackageManager.Shared.Install("com.brirovia.stores", "1.0.0.23");
			var log = new StringWriter();
			var stderr = Console.Error;
			try
			{
				AndroidHost.ActivityResult(game.Activity, 1, Result.Ok, null);
				// Turns on the update warning, so the blocked arrow's tap shows a dialog that the
				// host writes to the error stream.
				Utils.SetBoolPref("show_update_warning", true);
				var house = DHHouse.SharedDHHouse();
				game.Controller.GotoRoomOffset(house.GetRoomAtPositionLeftHeight(1, 0), 0);
				Assert.Equal("blocked", game.View("entrance arrow").Object.State);

				Console.SetError(log);
				game.Tap(970, 450);
			}
			finally
			{
				// Restored in finally, so later tests write to the real error stream even if the
				// tap throws.
				Console.SetError(stderr);
				PackageManager.Shared.Uninstall("com.brirovia.stores");
				AndroidHost.ActivityResult(game.Activity, 1, Result.Ok, null);
			}
			Assert.Contains("dialog: Update all the apps of the family", log.ToString());
			Assert.Equal(1, game.Controller.CurrentRoomView.Room.RoomNumFromLeft);
		}

		[Fact]
		public void TheLiftTakesWhatStandsInItAndTheViewerUpstairs()
		{
			var game = Game.Playing();
			var livingroom = game.Controller.CurrentRoomView;
			var apple = livingroom.FindObjectViewWithName("apple").Object;
			// Set directly to a point in the lift, without a drag.
			apple.Center = new CCPoint(920, 585);

			game.Tap(1000, 465);
			// 4.2 seconds of frames let the lift ride finish.
			game.Frames(4.2f);

			var bedroom = DHHouse.SharedDHHouse().GetRoomAtPositionLeftHeight(0, 1);
			Assert.Same(bedroom, apple.Room);
			Assert.Same(bedroom, game.Controller.CurrentRoomView.Room);
			Assert.NotNull(game.Controller.CurrentRoomView.FindObjectView(apple));
		}
	}
}
