/*
 * Drives the shared FetcherView, the panel of people who are not in the shown room: who it shows,
 * how switching its set wraps, and how a person is dragged from it into a room and back, while
 * anything else let go over it stays put. InPanel finds a visible panel entry by name. OnScreen
 * turns that entry's centre into the screen point the touch calls take.
 */
using System.Linq;
using BriroVia;
using CocosSharp;
using Xunit;

namespace BriroVia.Tests
{
	public class FetcherTests
	{
		/// <summary>
		/// Entries hidden at alpha 0 are skipped, and First throws when no visible entry has that
		/// name, which fails the test.
		/// </summary>
		static ObjectView InPanel(string name) =>
			FetcherView.SharedFetcherView.AllSubViews.OfType<ObjectView>().First(v => v.Object.Name == name && v.Alpha > 0);

		static CCPoint OnScreen(DHView view) =>
			view.ConvertPointToView(new CCPoint(view.Bounds.size.Width / 2, view.Bounds.size.Height / 2), null);

		[Fact]
		public void ThePanelShowsTheFamilyThatIsNotInTheRoom()
		{
			var game = Game.InRoom(1, 0);
			Assert.Same(DHHouse.FetcherView, FetcherView.SharedFetcherView);
			foreach (var name in new[] { "daddy1", "mummy1", "girl1", "boy1", "baby1" })
				Assert.Equal(1, InPanel(name).Alpha);

			// The family is in the room at (0, 0), so going there leaves no panel entry visible.
			game.Controller.GotoRoomOffset(DHHouse.SharedDHHouse().GetRoomAtPositionLeftHeight(0, 0), 0);
			game.Frames(0.5f);
			Assert.DoesNotContain(FetcherView.SharedFetcherView.AllSubViews.OfType<ObjectView>(), v => v.Alpha > 0);
		}

		[Fact]
		public void ThereIsOnlyTheFamilySetSoSwitchingWrapsToIt()
		{
			var game = Game.InRoom(1, 0);
			// This asks for set 3. The family entries still showing a few frames later is how the
			// test sees the wrap.
			FetcherView.SharedFetcherView.SwitchSet(3);
			game.Frames(0.1f);
			Assert.Equal(1, InPanel("girl1").Alpha);
		}

		[Fact]
		public void APersonIsDraggedFromThePanelIntoTheRoomAndBack()
		{
			var game = Game.InRoom(1, 0);
			var girl = InPanel("girl1").Object;
			var kitchen = game.Controller.CurrentRoomView;
			var from = OnScreen(InPanel("girl1"));

			game.App.TouchBegan(1, from.X, from.Y);
			game.Slide(1, from.X, from.Y, 100, 400);
			game.App.TouchEnded(1, 100, 400);
			game.Frames(0.5f);
			Assert.Same(kitchen.Room, girl.Room);
			Assert.NotNull(kitchen.FindObjectView(girl));
			Assert.DoesNotContain(FetcherView.SharedFetcherView.AllSubViews.OfType<ObjectView>(), v => v.Object == girl && v.Alpha > 0);

			var back = OnScreen(kitchen.FindObjectView(girl));
			game.App.TouchBegan(1, back.X, back.Y);
			game.Slide(1, back.X, back.Y, from.X, from.Y);
			game.App.TouchEnded(1, from.X, from.Y);
			game.Frames(0.5f);
			// Dropped back over her panel entry, she goes to the room numbered 1000 from the left
			// and shows in the panel again.
			Assert.Equal(1000, girl.Room.RoomNumFromLeft);
			Assert.Equal(1, InPanel("girl1").Alpha);
		}

		[Fact]
		public void AThingThatIsNoPersonLetGoOverThePanelStaysInTheRoom()
		{
			var game = Game.Playing();
			var apple = game.View("apple").Object;
			var room = apple.Room;

			game.App.TouchBegan(1, 615, 525);
			game.Slide(1, 615, 525, 900, 100);
			game.App.TouchEnded(1, 900, 100);
			game.Frames(0.5f);

			Assert.Same(room, apple.Room);
			Assert.NotNull(game.View("apple"));
		}
	}
}
