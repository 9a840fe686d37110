using BriroVia;
using CocosSharp;
using Xunit;

namespace BriroVia.Tests
{
	public class ObjectTests
	{
		static Game Playing()
		{
			var game = new Game();
			game.Tap(824, 438);
			game.Frames(1.5f);
			return game;
		}

		static void Drag(Game game, float x1, float y1, float x2, float y2)
		{
			game.App.TouchBegan(1, x1, y1);
			game.Frames(0.05f);
			game.Slide(1, x1, y1, x2, y2);
			game.App.TouchEnded(1, x2, y2);
			game.Frames(0.05f);
		}

		static ObjectView View(Game game, string name) => game.Controller.CurrentRoomView.FindObjectViewWithName(name);

		[Fact]
		public void ATapRunsTheObjectsAction()
		{
			var game = Playing();
			game.Tap(700, 345);
			Assert.True(View(game, "tv").Object.BoolValue("on"));
		}

		[Fact]
		public void ADroppedObjectFallsOntoTheSurfaceBelow()
		{
			var game = Playing();
			var apple = View(game, "apple");

			Drag(game, 615, 525, 300, 300);
			Assert.False(apple.Object.Moving);
			game.Frames(3);

			// The sofa's top is at 500 across 100 to 400: the apple comes to rest on it.
			Assert.InRange(apple.Object.Center.X, 100, 400);
			Assert.Equal(485, apple.Object.Center.Y, 0);
		}

		[Fact]
		public void TouchingAnObjectThatCannotMoveMovesNothing()
		{
			var game = Playing();
			var table = View(game, "table");
			var before = table.Center;

			Drag(game, 660, 620, 660, 300);

			Assert.Equal(before, table.Center);
			Assert.False(table.Object.Moving);
		}

		[Fact]
		public void AnObjectDroppedOnAHandIsHeld()
		{
			var game = Playing();
			var apple = View(game, "apple").Object;
			var girl = View(game, "girl1").Object;

			Drag(game, 615, 525, 430, 520);

			Assert.Same(girl, apple.Held_by);
			Assert.Equal("lefthand", girl.WhereHolding(apple));
		}

		[Fact]
		public void ClothesAreTriedOnWhileDraggedAndWornWhenDropped()
		{
			var game = Playing();
			var dress = View(game, "dress").Object;
			var girl = View(game, "girl1");

			game.App.TouchBegan(1, 880, 590);
			game.Frames(0.05f);
			game.Slide(1, 880, 590, 470, 520);
			Assert.Same(girl, View(game, "dress").InteractingWith);
			game.App.TouchEnded(1, 470, 520);
			game.Frames(0.05f);

			Assert.Contains(dress, girl.Object.AllWornObjects());
		}

		[Fact]
		public void AHatGoesOnTheHead()
		{
			var game = Playing();
			var hat = View(game, "hat").Object;

			Drag(game, 970, 605, 470, 455);

			Assert.Equal("head", View(game, "girl1").Object.WhereHolding(hat));
		}

		[Fact]
		public void APersonDroppedOnASeatSits()
		{
			var game = Playing();
			var girl = View(game, "girl1").Object;

			Drag(game, 470, 520, 250, 480);

			Assert.Equal("seat", View(game, "sofa").Object.WhereHolding(girl));
			Assert.Equal("sitting-right", girl.Position_state);
		}

		[Fact]
		public void FoodDroppedOnAPersonIsEatenAndAlwaysInteractionsRunEachFrame()
		{
			var game = Playing();
			var cookie = View(game, "cookie").Object;

			Drag(game, 712, 527, 470, 600);
			Assert.Equal("eaten1", cookie.State);

			var sweet = View(game, "sweet");
			sweet.Object.Center = new CCPoint(470, 600);
			sweet.Center = sweet.Object.Center;
			game.Frames(0.2f);
			Assert.Equal("eaten3", sweet.Object.State);
		}
	}
}
