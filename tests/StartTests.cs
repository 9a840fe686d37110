/*
 * Checks the title screen and its buttons: what launch shows, what the start button does, how Back
 * pauses and then leaves, and where the more-rooms button goes with no store app. StartX and
 * StartY are the point Game.Playing taps to start.
 */
using System.Linq;
using Android.App;
using Android.Content;
using BriroVia;
using Xunit;

namespace BriroVia.Tests
{
	public class StartTests
	{
		const float StartX = 824, StartY = 438;

		[Fact]
		public void LaunchShowsTheTitleWithTheManifestVersionAndLoadsTheDefaultHouse()
		{
			var game = new Game();

			Assert.True(game.Title.Paused);
			Assert.True(DHHouse.SharedDHHouse().HouseLoaded);
			Assert.Equal(0, game.Controller.CurrentRoomView.Room.RoomNumFromLeft);
			// The title's only label holds the version from the manifest.
			var version = game.Title.View.subviews.OfType<DHLabel>().Single();
			Assert.Equal("1.0.0.24", version.Text);
			Assert.Equal(0, game.Title.Appview.Alpha);
		}

		[Fact]
		public void StartBringsTheHouseToFullSizeAndHidesTheTitle()
		{
			var game = new Game();
			game.Tap(StartX, StartY);
			game.Frames(1.5f);

			Assert.False(game.Title.Paused);
			Assert.Equal(1, game.Title.Appview.Alpha);
			Assert.Equal(1, game.Title.Appview.Scale);
			Assert.True(game.Title.Appview.UserInteractionEnabled);
			Assert.All(game.Title.View.subviews.Where(v => v != game.Title.Appview), v => Assert.True(v.Hidden));
			// A hit near the top of the screen lands on the room view, so the title no longer
			// takes touches.
			Assert.Same(game.Controller.CurrentRoomView, game.Controller.Window.HitTest(new CocosSharp.CCPoint(512, 100)));
		}

		[Fact]
		public void BackPausesThenLeaves()
		{
			var game = new Game();
			game.Tap(StartX, StartY);
			game.Frames(1.5f);

			game.Back();
			game.Frames(1);
			Assert.True(game.Title.Paused);
			// The first Back pauses and shrinks the house view to half size. Only the second Back
			// finishes the activity.
			Assert.Equal(0.5f, game.Title.Appview.Scale);
			Assert.False(game.Activity.IsFinishing);

			game.Back();
			Assert.True(game.Activity.IsFinishing);
		}

		[Fact]
		public void GetMoreRoomsOpensTheWebAddressWithNoStoreApp()
		{
			var game = new Game();
			AndroidHost.StartedActivities.Clear();
			game.Tap(924, 723);

			var intent = AndroidHost.StartedActivities.Single();
			Assert.Equal(Intent.ActionView, intent.Action);
			Assert.StartsWith("https://", intent.DataString);
		}
	}
}
