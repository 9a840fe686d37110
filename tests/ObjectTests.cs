/*
 * Checks how objects in the starting rooms answer drags and drops: falling onto surfaces, being
 * held, worn, sat on, swung, rolled and eaten. Each test starts a fresh game through Playing or
 * InRoom, so drag points are screen pixels over the default layout. Results are read from the
 * objects' model (Held_by, WhereHolding, Position_state, Center) and from their views' textures,
 * alpha and layers.
 */
using BriroVia;
using ExtensionMethods;
using CocosSharp;
using Xunit;

namespace BriroVia.Tests
{
	public class ObjectTests
	{
		/// <summary>
		/// Runs frames after the press and again after the release, so the game sees the touch
		/// begin and the drop settle. Slide ends slowly, so the object is set down rather than
		/// thrown.
		/// </summary>
		static void Drag(Game game, float x1, float y1, float x2, float y2)
		{
			game.App.TouchBegan(1, x1, y1);
			game.Frames(0.05f);
			game.Slide(1, x1, y1, x2, y2);
			game.App.TouchEnded(1, x2, y2);
			game.Frames(0.05f);
		}

		[Fact]
		public void ADroppedObjectFallsOntoTheSurfaceBelow()
		{
			var game = Game.Playing();
			var apple = game.View("apple");

			Drag(game, 615, 525, 300, 300);
			// Moving is already false at release, but the fall onto the sofa still needs the three
			// seconds of frames that follow.
			Assert.False(apple.Object.Moving);
			game.Frames(3);

			// The sofa's top is at 500 across 100 to 400: the apple comes to rest on it.
			Assert.InRange(apple.Object.Center.X, 100, 400);
			Assert.Equal(485, apple.Object.Center.Y, 0);
		}

		[Fact]
		public void TouchingAnObjectThatCannotMoveMovesNothing()
		{
			var game = Game.Playing();
			var table = game.View("table");
			var before = table.Center;

			Drag(game, 660, 620, 660, 300);

			Assert.Equal(before, table.Center);
			Assert.False(table.Object.Moving);
			// A swipe across the TV is no tap: it stays off.
			Drag(game, 700, 345, 300, 150);
			Assert.False(game.View("tv").Object.BoolValue("on"));
		}

		[Fact]
		public void AnObjectDroppedOnAHandIsHeldAndStaysHeldWhenTheHolderSits()
		{
			var game = Game.Playing();
			var apple = game.View("apple").Object;
			var girl = game.View("girl1").Object;

			Drag(game, 615, 525, 430, 520);
			// Let go at 430, 520, the apple lands in the girl's left hand and stops moving instead
			// of falling.
			Assert.Same(girl, apple.Held_by);
			Assert.Equal("lefthand", girl.WhereHolding(apple));
			Assert.False(apple.Moving);

			// Dragging the girl by her body onto the sofa seats her without dropping what she
			// holds.
			Drag(game, 470, 580, 250, 540);
			Assert.Equal("seat", game.View("sofa").Object.WhereHolding(girl));
			Assert.Equal("lefthand", girl.WhereHolding(apple));
			// A copy of her holds a copy of the apple in the same hand.
			Assert.Equal("apple", girl.Copy().GetObjectOn("lefthand").Name);
		}

		[Fact]
		public void ClothesAreTriedOnWhileDraggedAndWornWhenDropped()
		{
			var game = Game.Playing();
			var dress = game.View("dress").Object;
			var girl = game.View("girl1");

			game.App.TouchBegan(1, 880, 590);
			game.Frames(0.05f);
			game.Slide(1, 880, 590, 470, 520);
			Assert.Same(girl, game.View("dress").InteractingWith);
			// She wears nothing yet; the dress shows on her.
			game.Frames(0.05f);
			// The texture name joins the person's image and each shown clothing image with a plus
			// sign.
			Assert.Equal("girl1.png+dress-girl.png", girl.Sprite.Texture.Name);
			game.App.TouchEnded(1, 470, 520);
			game.Frames(0.05f);

			Assert.Contains(dress, girl.Object.AllWornObjects());

			// Each type she wears is drawn on her.
			var shoes = dress.Copy();
			// A deep copy of the dress's clothes dictionary gets the type shoes and a new default
			// image, so the dress keeps its own clothes data.
			var clothes = ((Claunia.PropertyList.NSDictionary)dress.ObjectValue("clothes")).MutableDeepCopy();
			clothes["type"] = new Claunia.PropertyList.NSString("shoes");
			((Claunia.PropertyList.NSDictionary)clothes["states"])["default"] = new Claunia.PropertyList.NSString("hat.png");
			shoes.ObjectValue("clothes", clothes);
			girl.Object.Wear(shoes);
			girl.DrawRect();
			Assert.Contains("dress-girl.png", girl.Sprite.Texture.Name);
			Assert.Contains("hat.png", girl.Sprite.Texture.Name);
		}

		[Fact]
		public void WhatIsDraggedOnPastAPersonOrASeatLeavesThemAsTheyWere()
		{
			var game = Game.Playing();
			var dress = game.View("dress");
			var girl = game.View("girl1");

			game.App.TouchBegan(1, 880, 590);
			game.Slide(1, 880, 590, 470, 520);
			Assert.Same(girl, dress.InteractingWith);
			game.Slide(1, 470, 520, 200, 700);
			game.App.TouchEnded(1, 200, 700);
			game.Frames(0.5f);
			Assert.Equal("girl1.png", girl.Sprite.Texture.Name);
			Assert.Empty(girl.TryWearing);
			Assert.Equal(1, dress.Alpha);
			Assert.DoesNotContain(dress.Object, girl.Object.AllWornObjects());

			game.App.TouchBegan(1, 470, 520);
			game.Slide(1, 470, 520, 250, 480);
			Assert.Equal("sitting-right", girl.Object.Position_state);
			game.Slide(1, 250, 480, 650, 680);
			game.App.TouchEnded(1, 650, 680);
			game.Frames(0.1f);
			// Moved on from the sofa and dropped on open floor, she has her sitting state cleared
			// to an empty string.
			Assert.Equal("", girl.Object.Position_state);
		}

		[Fact]
		public void AThingLetGoOverTheFloorRestsWhereItIsInFrontOfWhatIsBehind()
		{
			var game = Game.Playing();
			var mug = game.View("mug");
			var hat = game.View("hat").Object;

			Drag(game, 660, 530, 400, 700);
			Assert.Equal(400, mug.Object.Center.X, 0);
			Assert.Equal(700, mug.Object.Center.Y, 0);
			Assert.Equal("", mug.Object.Position_state);
			Assert.Equal("mug.png", mug.Sprite.Texture.Name);

			// A tray lying on the floor takes what is let go above it, on its top.
			var tray = game.View("tray");
			Drag(game, 840, 706, 480, 700);
			Drag(game, 710, 719, 480, 450);
			var plate = game.View("plate");
			Assert.Same(tray.Object, plate.Object.Held_by);
			game.Frames(0.5f);
			// The plate's centre is in its holder's coordinates, so it is converted to the room
			// view's before checking that it rests at 690.
			Assert.Equal(690, plate.superview.ConvertPointToView(plate.Center, game.Controller.CurrentRoomView).Y, 0);

			// Over the sofa's foot the hat is put just in front of the sofa.
			Drag(game, 970, 605, 250, 615);
			Assert.Equal(250, hat.Center.X, 0);
			Assert.InRange(hat.Z, game.View("sofa").Object.Z, game.View("sofa").Object.Z + 30);

			// What a holder holds weighs once, however deep it is held.
			var girl = game.View("girl1").Object;
			float weight = girl.TotalWeight();
			girl.HoldOn(tray.Object, "lefthand");
			// Holding the tray adds its whole weight, plate included, exactly once, to three
			// decimal places.
			Assert.Equal(weight + tray.Object.TotalWeight(), girl.TotalWeight(), 3);
		}

		[Fact]
		public void ASwingPulledAsideSwingsAndACurtainStaysWherePulled()
		{
			var game = Game.InRoom(1, 0);
			var swing = game.View("swing");
			var curtain = game.View("curtain");

			Drag(game, 230, 300, 330, 300);
			// While held aside, the swing's view is centred on the top edge of its object's rect
			// and tilted between -25 and -40. After 1.2 seconds it has swung to the other side,
			// between 10 and 40.
			Assert.Equal(swing.Object.Rect.origin.Y, swing.Center.Y, 0);
			Assert.InRange(swing.Rotation, -40, -25);
			game.Frames(1.2f);
			Assert.InRange(swing.Rotation, 10, 40);

			Drag(game, 740, 230, 660, 230);
			// Pulled 80 pixels left, the curtain's frame is 130 wide and starts at 560.
			Assert.Equal(130, curtain.Frame.size.Width, 0);
			Assert.Equal(560, curtain.Frame.origin.X, 0);
		}

		[Fact]
		public void ACarMadeFromItsDataRollsWhenThrown()
		{
			var game = Game.InRoom(1, 0);
			var car = game.View("car");
			var wheel = game.View("car wheel 1");
			Assert.Same(car.Object, wheel.Object.Held_by);
			float x = car.Object.Center.X;

			game.App.TouchBegan(1, 700, 520);
			// Unlike Slide, the finger moves 15 pixels every frame, 90 in all from 700 to 790, and
			// lifts without slowing, so the car is thrown.
			for (int i = 1; i <= 6; i++)
			{
				game.App.TouchMoved(1, 700 + 15 * i, 520);
				game.App.Frame(1 / 60f);
				System.Threading.Thread.Sleep(16);
			}
			game.App.TouchEnded(1, 790, 520);
			game.Frames(0.2f);
			Assert.False(game.View("brake light").Hidden);
			game.Frames(3);

			// Three seconds on, it has rolled 120 to 400 pixels right of where it stood and its
			// wheel has turned. The brake light, lit at 0.2 seconds, is off again.
			Assert.InRange(car.Object.Center.X, x + 120, x + 400);
			Assert.NotEqual(0, wheel.Rotation);
			Assert.True(game.View("brake light").Hidden);
		}

		[Fact]
		public void ABandageGoesOnAnArmOrTheHead()
		{
			var game = Game.Playing();
			var bandage = game.View("bandage").Object;

			Drag(game, 145, 696, 460, 500);
			// On the girl, the bandage goes in the bandages slot and is marked as on her left arm.
			// Moved up to the boy at 560, 450, it is marked as on his head.
			Assert.Equal("bandages", game.View("girl1").Object.WhereHolding(bandage));
			Assert.Equal("leftarm", bandage.StringValue("bandageon"));

			Drag(game, 463, 530, 560, 450);
			Assert.Equal("bandages", game.View("boy1").Object.WhereHolding(bandage));
			Assert.Equal("head", bandage.StringValue("bandageon"));
		}

		[Fact]
		public void AHatGoesOnTheHead()
		{
			var game = Game.Playing();
			var hat = game.View("hat").Object;

			Drag(game, 970, 605, 470, 455);

			Assert.Equal("head", game.View("girl1").Object.WhereHolding(hat));
		}

		[Fact]
		public void APersonDroppedOnASeatSits()
		{
			var game = Game.Playing();
			var girl = game.View("girl1").Object;

			Drag(game, 470, 520, 250, 480);

			Assert.Equal("seat", game.View("sofa").Object.WhereHolding(girl));
			Assert.Equal("sitting-right", girl.Position_state);
		}

		[Fact]
		public void FoodDroppedOnAPersonIsEatenAndAlwaysInteractionsRunEachFrame()
		{
			var game = Game.Playing();
			var cookie = game.View("cookie").Object;

			Drag(game, 712, 527, 470, 600);
			Assert.Equal("eaten1", cookie.State);
			// Taken by the interaction, it is no longer drawn in front of everything.
			Assert.Equal(cookie.Z * 200, game.View("cookie").Layer.ZPosition);
			Assert.Equal(70, game.View("girl1").Object.NumberValue("hunger"), 0);
			// Ten seconds on she is ten hungrier.
			game.View("girl1").Object.NumberValue("lastate", System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 10000);
			// Her last meal is set ten seconds back, so a hunger of 70 becomes about 80. The extra
			// point allows for time passing between the set and the read.
			Assert.InRange(game.View("girl1").Object.GetHunger(), 80, 81);

			// An always-interaction runs alone: the sweet at her hand is eaten, not held.
			var sweet = game.View("sweet");
			// The sweet is moved to her hand without a drag, so only the per-frame
			// always-interactions act on it.
			sweet.Object.Center = new CCPoint(440, 520);
			sweet.Center = sweet.Object.Center;
			game.Frames(0.2f);
			Assert.Equal("eaten3", sweet.Object.State);
			Assert.Null(sweet.Object.Held_by);
		}
	}
}
