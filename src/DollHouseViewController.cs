using System;
using System.Collections.Generic;
using System.Linq;
using Claunia.PropertyList;
using CocosSharp;

namespace BriroVia
{
	/// <summary>
	/// Runs the screen: a window view fitted to the device, holding the title screen
	/// (StartViewController), whose house view holds the stage with the room on show. It loads
	/// the house, moves between rooms and hands touches on.
	/// </summary>
	public class DollHouseViewController
	{
		readonly Dictionary<DHRoom, RoomView> roomViews = new Dictionary<DHRoom, RoomView>();
		readonly Dictionary<int, DHButton> pressed = new Dictionary<int, DHButton>();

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

			var listener = new CCEventListenerTouchAllAtOnce();
			listener.OnTouchesBegan = (touches, e) => touches.ForEach(TouchBegan);
			listener.OnTouchesEnded = (touches, e) => touches.ForEach(TouchEnded);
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
			roomViews.Clear();
			bool reset = Utils.GetBoolPref("force_reset");
			if (!restore || reset || !DHHouse.RestoreHouse())
			{
				using (var stream = Utils.getAsset("Content/house.plist"))
					house.LoadRoomsFromDictionary((NSDictionary)PropertyListParser.Parse(stream));
				if (reset)
					Utils.SetBoolPref("force_reset", false);
			}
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
		/// wide), and stops what moved in the room left.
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
					old.RemoveFromSuperview();
			}
			if (!roomViews.TryGetValue(room, out var view))
			{
				view = new RoomView(room);
				roomViews[room] = view;
			}
			if (view.superview != Stage)
				Stage.AddSubview(view);
			view.Center = new CCPoint(-offset * 1024, 0);
			view.LayoutContents();
			view.Animating = true;
			CurrentRoomView = view;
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
		}

		/// <summary>
		/// Rooms of the other apps of the family are locked here; this tells the user why.
		/// </summary>
		public static void ShowUpdateMessage()
		{
			Utils.Log("This room comes with another app of the family: get it to open the room.");
		}

		CCPoint OnWindow(CCTouch touch)
		{
			return Window.ConvertPointFromView(touch.LocationOnScreen, null);
		}

		void TouchBegan(CCTouch touch)
		{
			if (Window.HitTest(OnWindow(touch)) is DHButton button)
			{
				pressed[touch.Id] = button;
				button.SendActionsForControlEvents(UIControlEvent.TouchDown);
			}
		}

		void TouchEnded(CCTouch touch)
		{
			if (pressed.Remove(touch.Id, out var button))
			{
				var p = button.ConvertPointFromView(touch.LocationOnScreen, null);
				if (CGRect.ContainsPoint(CGRect.Make(0, 0, button.Bounds.size.Width, button.Bounds.size.Height), p))
					button.SendActionsForControlEvents(UIControlEvent.TouchUpInside);
			}
		}
	}
}
