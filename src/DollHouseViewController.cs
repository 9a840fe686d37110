using System;
using System.Collections.Generic;
using System.Linq;
using Claunia.PropertyList;
using CocosSharp;
using ExtensionMethods;

namespace BriroVia
{
	/// <summary>
	/// Runs the screen: a window view fitted to the device, holding the title screen
	/// (StartViewController), whose house view holds the stage with the room on show. It loads
	/// the house, moves between rooms and hands touches on.
	/// </summary>
	public class DollHouseViewController
	{
		readonly Dictionary<int, DHButton> pressed = new Dictionary<int, DHButton>();
		readonly Dictionary<int, Finger> fingers = new Dictionary<int, Finger>();

		/// <summary>
		/// A finger on an object: where it came down, and the object's centre less the finger's
		/// place, kept while it drags.
		/// </summary>
		class Finger
		{
			public ObjectView View;
			public CCPoint Start;
			public CCPoint Offset;
			public bool Dragging;
			public bool Pulling;
		}

		/// <summary>
		/// How far a finger goes before a touch is a drag and no longer a tap.
		/// </summary>
		const float DragDistance = 10;

		public DollHouseViewController(CCSize screen)
		{
			DHHouse.Controller = this;
			Window = new DHView(CGRect.Make(0, 0, 1024, 768));
			Window.Scale = Math.Min(screen.Width / 1024, screen.Height / 768);
			Window.Center = new CCPoint(screen.Width / 2, screen.Height / 2);

			// The title shows the family, so the default one is there before the house loads.
			DHHouse.SharedDHHouse().LoadDefaultFamily();
			StartViewController = new StartViewController();
			StartViewController.Dhcontroller = this;
			StartViewController.ViewDidLoad();
			Window.AddSubview(StartViewController.View);
			StartViewController.View.Center = new CCPoint(512, 384);

			Stage = new StageView(CGRect.Make(0, 0, 1024, 768));
			Stage.ClipsToBounds = true;
			StartViewController.Appview.AddSubview(Stage);
			DHHouse.FetcherView = new FetcherView(CGRect.Make(0, 0, 1024, 768));
			StartViewController.Appview.AddSubview(DHHouse.FetcherView);

			var listener = new CCEventListenerTouchAllAtOnce();
			listener.OnTouchesBegan = (touches, e) => touches.ForEach(TouchBegan);
			listener.OnTouchesMoved = (touches, e) => touches.ForEach(TouchMoved);
			listener.OnTouchesEnded = (touches, e) => touches.ForEach(TouchEnded);
			listener.OnTouchesCancelled = (touches, e) => touches.ForEach(TouchEnded);
			Window.AddEventListener(listener);
		}

		/// <summary>
		/// The view of the whole screen.
		/// </summary>
		public DHView Window { get; }

		public StartViewController StartViewController { get; }

		public StageView Stage { get; }

		public RoomView CurrentRoomView { get; private set; }

		/// <summary>
		/// Set before a reload that goes straight back to play, without the title screen.
		/// </summary>
		public bool NoTitleScreen { get; set; }

		/// <summary>
		/// Loads the house: the saved one when restore is asked and a save can be read, else the
		/// default house from Content/house.plist; then shows the first room.
		/// </summary>
		public void Reload(bool restore)
		{
			StartViewController.Loading();
			var house = DHHouse.SharedDHHouse();
			if (CurrentRoomView != null)
			{
				CurrentRoomView.Animating = false;
				CurrentRoomView.RemoveFromSuperview();
				CurrentRoomView = null;
			}
			bool reset = Utils.GetBoolPref("force_reset");
			if (!restore || reset || !DHHouse.RestoreHouse())
			{
				using (var stream = Utils.getAsset("Content/house.plist"))
					house.LoadRoomsFromDictionary((NSDictionary)PropertyListParser.Parse(stream));
				if (reset)
					Utils.SetBoolPref("force_reset", false);
			}
			DHHouse.FetcherView.Reset();
			GotoRoomOffset(house.GetRoomAtPositionLeftHeight(0, 0), 0);
			StartViewController.DoneLoading();
			if (NoTitleScreen)
			{
				NoTitleScreen = false;
				StartViewController.StartImmediately();
			}
		}

		public bool IsDisplayingRoom(DHRoom room)
		{
			return CurrentRoomView != null && CurrentRoomView.Room == room;
		}

		/// <summary>
		/// Shows the room, the screen at offset across it (a room may be more than one screen
		/// wide), and stops what moved in the room left. A room come into is shown afresh, its
		/// objects' inits run again; the one left stops animating.
		/// </summary>
		public void GotoRoomOffset(DHRoom room, int offset)
		{
			if (room == null)
				return;
			var old = CurrentRoomView;
			if (old != null)
			{
				StopAllMovement(old);
				old.Animating = false;
				if (old.Room != room)
				{
					old.RemoveFromSuperview();
					foreach (var v in old.AllSubViews.OfType<ObjectView>())
						Animator.SharedAnimator.StopAnimating(v);
				}
			}
			var view = old != null && old.Room == room ? old : new RoomView(room);
			if (view.superview != Stage)
				Stage.AddSubview(view);
			view.Center = new CCPoint(-offset * 1024, 0);
			view.LayoutContents();
			view.Animating = true;
			CurrentRoomView = view;
			DHHouse.FetcherView.SetRoom(view);
			Utils.Log("showing room " + room.RoomNumFromLeft + "," + room.RoomNumFromGround + " " + room.Image);
		}

		/// <summary>
		/// Whatever fingers were moving in the room are let go.
		/// </summary>
		public void StopAllMovement(RoomView roomView)
		{
			if (roomView == null)
				return;
			foreach (var v in roomView.AllSubViews.OfType<ObjectView>())
			{
				if (v.Object.Moving)
				{
					FingerRemovedFor(v);
					v.Object.StopMoving();
				}
			}
		}

		/// <summary>
		/// No finger holds the view any more.
		/// </summary>
		public void FingerRemovedFor(ObjectView view)
		{
			foreach (var id in fingers.Where(f => f.Value.View == view).Select(f => f.Key).ToList())
				fingers.Remove(id);
		}

		/// <summary>
		/// A room of another app of the family that is installed at another version stays
		/// locked; an alert tells the user why.
		/// </summary>
		public static void ShowUpdateMessage()
		{
			new Android.App.AlertDialog.Builder(DHHouse.Activity).SetMessage("Update all the apps of the family to open this room.").Show();
		}

		CCPoint OnWindow(CCTouch touch)
		{
			return Window.ConvertPointFromView(touch.LocationOnScreen, null);
		}

		void TouchBegan(CCTouch touch)
		{
			var hit = Window.HitTest(OnWindow(touch));
			if (hit is DHButton button)
			{
				pressed[touch.Id] = button;
				button.SendActionsForControlEvents(UIControlEvent.TouchDown);
			}
			else if (hit is ObjectView view)
			{
				fingers[touch.Id] = new Finger { View = view, Start = OnWindow(touch) };
			}
		}

		/// <summary>
		/// A finger that has gone far enough drags its object, if the object moves: the object
		/// follows it, leaves a trail, and meets what it passes over. A swing swings to the finger
		/// and a curtain's free edge follows it instead; neither leaves its place.
		/// </summary>
		void TouchMoved(CCTouch touch)
		{
			if (!fingers.TryGetValue(touch.Id, out var finger))
				return;
			var view = finger.View;
			var p = OnWindow(touch);
			if (!finger.Dragging)
			{
				if (Math.Abs(p.X - finger.Start.X) + Math.Abs(p.Y - finger.Start.Y) < DragDistance)
					return;
				// A finger gone that far is no tap, and what can't move stays.
				if (!view.Object.Movable)
				{
					fingers.Remove(touch.Id);
					return;
				}
				finger.Dragging = true;
				finger.Pulling = view.Object.Animator_method.IsEqualToString("swing") || view.Object.StringValue("fixed_side") != null;
				// The object keeps its place under the finger; one taken from the panel comes
				// in under it.
				var from = finger.Start;
				if (finger.Pulling)
					view.Object.StartMoving();
				else
				{
					if (view.ForFetcher)
					{
						finger.View = view = TakeFromFetcher(view, touch);
						from = p;
					}
					view.StartMoving();
				}
				finger.Offset = view.Center - view.superview.ConvertPointFromView(from, Window);
			}
			var at = view.superview.ConvertPointFromView(touch.LocationOnScreen, null);
			if (finger.Pulling)
			{
				Pull(view, at);
				return;
			}
			var center = at + finger.Offset;
			view.Center = center;
			view.Object.Center = center;
			view.Object.StoreMovingPosition(center);
			// Only people and wheelchairs go into the panel; it shows the one over it faded.
			bool over = OverFetcher(p) && (view.Object.IsType("person") || view.Object.IsType("wheelchair"));
			if (over != view.Object.OverFetcher)
			{
				view.Object.OverFetcher = over;
				DHHouse.FetcherView.SetNeedsLayout();
			}
			view.DoInteractions(true);
		}

		void Pull(ObjectView view, CCPoint at)
		{
			if (view.Object.StringValue("fixed_side") != null)
			{
				view.Object.NumberValue("open_at_x", at.X);
				view.Object.NumberValue("open_at_y", at.Y);
				view.SetFixedSideFrame(at);
			}
			else
			{
				view.SwingToPoint(at);
			}
		}

		/// <summary>
		/// A person dragged out of the panel comes into the room on show, under the finger.
		/// </summary>
		ObjectView TakeFromFetcher(ObjectView panelView, CCTouch touch)
		{
			var person = panelView.Object;
			var room = CurrentRoomView.Room;
			if (person.Room != room)
				person.Room.MoveObjectToRoom(person, room);
			person.Center = CurrentRoomView.ConvertPointFromView(touch.LocationOnScreen, null);
			CurrentRoomView.LayoutContents();
			DHHouse.FetcherView.SetNeedsLayout();
			return CurrentRoomView.FindObjectView(person);
		}

		/// <summary>
		/// Whether the point is over the panel's background.
		/// </summary>
		bool OverFetcher(CCPoint p)
		{
			var panel = DHHouse.FetcherView.Subviews.OfType<DHImageView>().FirstOrDefault();
			return panel != null && CGRect.ContainsPoint(panel.Bounds, panel.ConvertPointFromView(p, Window));
		}

		void TouchEnded(CCTouch touch)
		{
			if (pressed.Remove(touch.Id, out var button))
			{
				var p = button.ConvertPointFromView(touch.LocationOnScreen, null);
				if (CGRect.ContainsPoint(CGRect.Make(0, 0, button.Bounds.size.Width, button.Bounds.size.Height), p))
					button.SendActionsForControlEvents(UIControlEvent.TouchUpInside);
			}
			else if (fingers.Remove(touch.Id, out var finger))
			{
				if (finger.Pulling)
					finger.View.Object.StopMoving();
				else if (finger.Dragging)
					Release(finger.View);
				else
					Tap(finger.View);
			}
		}

		/// <summary>
		/// A tap runs the object's action, plays its sound, opens or closes a door and starts or
		/// stops a video.
		/// </summary>
		void Tap(ObjectView view)
		{
			var action = view.Object.StringValue("action");
			if (action != null)
				Animations.GetAction(action)?.Invoke(view);
			view.PlaySound();
			if (view.Object.door)
			{
				view.Object.Open = !view.Object.Open;
				view.DoCocosDoorTransform();
				view.UpdateImage();
			}
			if (view.Object.StringValue("video") != null)
				view.ToggleVideo();
		}

		/// <summary>
		/// A dragged object let go keeps the speed it was moving at; what it was dropped on may
		/// take it, or else it is put down on the surface below; either way the room is laid out
		/// again. Then it stops moving, held or not, and shows its resting picture.
		/// </summary>
		void Release(ObjectView view)
		{
			var thing = view.Object;
			var direction = thing.MovingVector();
			var speed = thing.MovingSpeed() * Animator.Interval();
			thing.Vector_x = (float)(direction.dx * speed);
			thing.Vector_y = (float)(direction.dy * speed);
			if (!view.DoInteractions(false))
				view.PutDown();
			else
				CurrentRoomView.ContentsNeedLayout();
			thing.StopMoving();
			view.UpdateImage();
		}
	}
}
