/*
 * Scene handlers for a school and canteen room. Each takes an ObjectView and acts on the object it
 * shows and on the room around it. Init handlers clone a hidden prototype held on a named surface
 * until a stack or basket reaches its target size. Take handlers run when an item is held by a
 * holder: they re-enable the next stacked item, or refill a basket and fade out the oldest copies.
 * Other handlers drive timed animations for a backdrop lever, bell, photocopier, clock hands and
 * light switch. State such as "backdrop", "on", "switchtime" and "last_time" is stored as named
 * values on the objects, not in fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CocosSharp;
using Claunia.PropertyList;
using ExtensionMethods;

namespace BriroVia
{
	internal partial class Animations
	{
		/// <summary>
		/// The first object on "pencils" is a prototype: its view is hidden and made
		/// non-interactive, and copies of it are held on the same surface until the surface holds
		/// 20 objects, prototype included. For example, with only the prototype present the loop
		/// runs for i = 1 to 19 and adds 19 copies.
		/// </summary>
		public static void Init_pencil_box(ObjectView view)
		{
			var pencils = view.Object.GetObjectsOn ("pencils") as NSArray;
			var protoPencil = pencils [0] as DHObject;
			var pencil = view.FindObjectView (protoPencil);
			pencil.Hidden = true;
			pencil.UserInteractionEnabled = false;
			ObjectView pencilView = null;
			// Starting at the current count means a second call only tops the box up to 20.
			for (int i = pencils.Count; i < 20; i++) {// pencil initial count
				var pencilObject = protoPencil.Copy ();
				pencilView = new ObjectView (pencilObject);

				view.Hold (pencilView, "pencils");

				// The basket handlers below sort objects by this "last_time" value.
				pencilView.Object.ObjectValue ("last_time", DateTime.Now);
				pencilView.Object.Center = new CCPoint (view.Object.Width / 2, view.Object.Height / 2);
				pencilView.Center = pencilView.Object.Center;
				// Copies start at the box's center in the "invisible" position state, and
				// UpdateImage applies that state to the view.
				pencilObject.Position_state = "invisible";
				pencilView.UpdateImage ();
			}
		}

		/// <summary>
		/// Reparents backdrop1 to backdrop4 into this clipped view and parks each one right-aligned
		/// at y = -100. The backdrop whose number matches the "backdrop" value is lowered so its
		/// bottom rests on the bottom of the bounds. A value of 0 lowers none. The method returns
		/// at the first backdrop it cannot find, so any later backdrops are left unset.
		/// </summary>
		public static void Init_stage_backdrop(ObjectView view)
		{
			var bg = view.RoomView.FindObjectViewWithName ("backdrop1");
			if (bg == null)
				return;
			view.AddSubview (bg);
			view.ClipsToBounds = true;
			// This x puts the backdrop's right edge on the view's right edge: bounds width minus
			// half the frame width.
			bg.Center = new CCPoint (view.Bounds.Size.Width - bg.Frame.Size.Width / 2, -100);
			if (view.Object.Value("backdrop") == 1)
				bg.Center = new CCPoint (bg.Center.X, view.Bounds.GetMaxY () - bg.Object.Height / 2);

			bg = view.RoomView.FindObjectViewWithName ("backdrop2");
			if (bg == null)
				return;
			view.AddSubview (bg);
			bg.Center = new CCPoint (view.Bounds.Size.Width - bg.Frame.Size.Width / 2, -100);
			if (view.Object.Value("backdrop") == 2)
				bg.Center = new CCPoint (bg.Center.X, view.Bounds.GetMaxY () - bg.Object.Height / 2);

			bg = view.RoomView.FindObjectViewWithName ("backdrop3");
			if (bg == null)
				return;
			view.AddSubview (bg);
			bg.Center = new CCPoint (view.Bounds.Size.Width - bg.Frame.Size.Width / 2, -100);
			if (view.Object.Value("backdrop") == 3)
				bg.Center = new CCPoint (bg.Center.X, view.Bounds.GetMaxY () - bg.Object.Height / 2);

			bg = view.RoomView.FindObjectViewWithName ("backdrop4");
			if (bg == null)
				return;
			view.AddSubview (bg);
			bg.Center = new CCPoint (view.Bounds.Size.Width - bg.Frame.Size.Width / 2, -100);
			if (view.Object.Value("backdrop") == 4)
				bg.Center = new CCPoint (bg.Center.X, view.Bounds.GetMaxY () - bg.Object.Height / 2);
		}

		/// <summary>
		/// A lever pull cycles the backdrop number and animates the change. Pulls within 2 seconds
		/// of the "switchtime" stored on the lever are ignored.
		/// </summary>
		public static void Change_backdrop(ObjectView lever)
		{
			ObjectView bgView = lever.RoomView.FindObjectViewWithName ("backdrop");
			var _time = DateTime.Now;
			var _lasttime = lever.Object.ObjectValue ("switchtime").ToObject() as DateTime?;
			if (_lasttime != null) {
				if ((_time.Subtract ((DateTime) _lasttime).TotalSeconds) < 2)
					return;
			}
			// The time is stored before the animation starts, so a quick second tap falls inside
			// the 2-second window.
			lever.Object.ObjectValue ("switchtime", _time);

			// Setting the anchor to (0,1) and moving the center to the object's matching corner
			// keeps the lever where it was while making it rotate about that corner.
			lever.Layer.AnchorPoint = new CCPoint (0.0f, 1.0f);
			lever.Center = new CCPoint (lever.Object.Center.X - lever.Object.Width / 2, lever.Object.Center.Y + lever.Object.Height / 2);

			// The lever swings to 70 degrees over 0.5 s, and its completion swings it back to 0
			// over another 0.5 s.
			DHView.Animate (0.5, 0, UIViewAnimationOption.CurveEaseInOut, () => {
				lever.Rotation = 70.0f;
			}, (bool finished) => {
				DHView.Animate (0.5, () => {
					lever.Rotation = 0.0f;
				});
			});
			lever.PlaySound ();
			bgView.PlaySound ();

			// change backdrop number
			var bgNo = (int)bgView.Object.Value ("backdrop");
			var lastBgNo = bgNo;
			// The number cycles through 0 to 4; for example 3 becomes 4, 4 becomes 0 (no
			// backdrop), and 0 becomes 1.
			bgNo = (bgNo + 1) % 5;
			bgView.Object.ValueValue ("backdrop", bgNo);


			ObjectView bg1 = bgView.RoomView.FindObjectViewWithName ("backdrop1");
			ObjectView bg2 = bgView.RoomView.FindObjectViewWithName ("backdrop2");
			ObjectView bg3 = bgView.RoomView.FindObjectViewWithName ("backdrop3");
			ObjectView bg4 = bgView.RoomView.FindObjectViewWithName ("backdrop4");

			// Over 1.9 s the outgoing backdrop rises to y = -100 and the incoming one drops to the
			// bottom of bgView. When either number is 0 no view matches it, so only one backdrop
			// moves.
			DHView.Animate (1.9, () => {
				ObjectView outView = null;
				ObjectView inView = null;
				if (lastBgNo == 1) outView = bg1;
				if (lastBgNo == 2) outView = bg2;
				if (lastBgNo == 3) outView = bg3;
				if (lastBgNo == 4) outView = bg4;
				if (bgNo == 1) inView = bg1;
				if (bgNo == 2) inView = bg2;
				if (bgNo == 3) inView = bg3;
				if (bgNo == 4) inView = bg4;
				if (outView != null)
					outView.Center = new CCPoint (outView.Center.X, -100);
				if (inView != null)
					inView.Center = new CCPoint (inView.Center.X, bgView.Bounds.GetMaxY () - inView.Object.Height / 2);
			});

		}

		/// <summary>
		/// The darkness overlay is opaque unless this object's "on" flag is true. If the room has
		/// no darkness view, nothing happens.
		/// </summary>
		public static void Lightswitch_init(ObjectView objectView)
		{
			var darkness = objectView.RoomView.FindObjectViewWithName ("darkness");
			if (darkness == null)
				return;
			darkness.Alpha = 1;
			if (objectView.Object.Bool ("on"))
				darkness.Alpha = 0;
		}

		/// <summary>
		/// This toggles "on" on the room's object named "switch", not necessarily on the tapped
		/// view, and then applies the same darkness rule as Lightswitch_init.
		/// </summary>
		public static void Lightswitch(ObjectView objectView)
		{
			ObjectView switchView = objectView.RoomView.FindObjectViewWithName ("switch");
			switchView.Object.BoolValue ("on", !switchView.Object.Bool ("on"));
			var darkness = objectView.RoomView.FindObjectViewWithName ("darkness");
			if (darkness == null)
				return;
			darkness.Alpha = 1;
			if (switchView.Object.Bool ("on"))
				darkness.Alpha = 0;
		}

		public static void Play_piano(ObjectView piano)
		{
			var notes = new List<string>{ "PianoNoteA3", "PianoNoteE3", "PianoNoteG3", "PianoNoteC3", "PianoNoteD3" };
			// Picks one of the five notes by taking the random value modulo the list count, and
			// plays it at gain 0.35.
			FISound fiSound = piano.RoomView.PlaySoundMustFinish (notes[Utils.arc4random () % notes.Count], false);
			fiSound.Gain = 0.35f;
		}

		/// <summary>
		/// Toggles the auditorium music object's "roomsound" between the silent file and the
		/// prelude. When switching on, it also starts the prelude through the stage view that
		/// contains the room. Roomsound is then run on the music object's view so the room follows
		/// the new value.
		/// </summary>
		public static void Auditorium_togglemusic(ObjectView v)
		{
			var auditorium_music = DHHouse.GetObjectWithUID ("auditorium_music");
			if (auditorium_music.String ("roomsound").IsEqualToString ("silence.wav")) {
				auditorium_music.StringValue ("roomsound", "Bach_Prelude.mp3");
				((StageView)v.RoomView.Superview).PlayBackgroundSound ("Bach_Prelude.mp3", false);
			}
			else {
				auditorium_music.StringValue ("roomsound", "silence.wav");
			}
			Roomsound (v.RoomView.FindObjectView (auditorium_music));
		}

		public static void School_bell_init(ObjectView bell)
		{
			// The clapper is moved into the bell, anchored at (0,0) and placed at (42,8) in the
			// bell's coordinates. Both anchors set here are the pivots for the rotations in
			// School_bell.
			var clapper = bell.RoomView.FindObjectViewWithName ("bell clapper");
			bell.AddSubview (clapper);
			clapper.Layer.AnchorPoint = new CCPoint (0.0f, 0.0f);
			clapper.Center = new CCPoint (42, 8);
			bell.Layer.AnchorPoint = new CCPoint (0.5f, 0.05f);
		}

		public static void School_bell(ObjectView bell)
		{
			// Taps are ignored while the bell sound is playing, so the ringing animation cannot
			// restart midway.
			if (bell.SoundPlaying)
				return;
			bell.PlaySound ();
			Bother_dog (bell);
			var clapper = bell.RoomView.FindObjectViewWithName ("bell clapper");
			// A 0.04 s swing that reverses itself and repeats 53 times: the clapper turns to 18
			// degrees and the bell to 2 degrees.
			DHView.Animate (0.04, 0, UIViewAnimationOption.Autoreverse | UIViewAnimationOption.CurveEaseInOut, () => {
				DHView.SetAnimationRepeatCount (53);
				clapper.Rotation = 18.0f;
				bell.Rotation = 2.0f;
			}, (bool finished) => {
				// After a 0.1 s delay, both settle back to 0 starting from wherever the repeating
				// animation left them.
				DHView.Animate (0.04, 0.1, UIViewAnimationOption.BeginFromCurrentState | UIViewAnimationOption.CurveEaseInOut, () => {
					clapper.Rotation = 0;
					bell.Rotation = 0;
				}, (bool finished2) => {
				});
			});
		}

		/// <summary>
		/// Hides the light and the copier's prototype copy, and moves the prototype's object to
		/// (-1000,-1000). It returns early if "protocopy" is null or empty, and logs if the
		/// prototype has no view.
		/// </summary>
		public static void Photocopier_init(ObjectView view)
		{
			var light = view.RoomView.FindObjectViewWithName ("photocopier light");
			light.Hidden = true;
			var protoCopies = view.Object.GetObjectsOn ("protocopy") as NSArray;
			if ((protoCopies == null) || (protoCopies.Count == 0))
				return;
			var protocopy = view.FindObjectView (protoCopies [0] as DHObject);
			if (protocopy == null) {
				Console.WriteLine ("ERRORRRRR!!!! Photocopy not found");
				return;
			}
			protocopy.Hidden = true;
			protocopy.Object.Center = new CCPoint (-1000, -1000);
		}

		/// <summary>
		/// Ignores taps while the copier sound plays. Otherwise it clones the prototype into a new
		/// hidden copy held on "copies" and sweeps the light across. After the sweep the copy
		/// slides out, tilts, becomes interactive and then settles.
		/// </summary>
		public static void Photocopier(ObjectView view)
		{
			var light = view.RoomView.FindObjectViewWithName ("photocopier light");
			if (view.SoundPlaying)
				return;
			view.PlaySound ();
			// The light starts at (765,350), present but transparent, so it can fade in before it
			// moves.
			light.Center = new CCPoint (765, 350);
			light.Hidden = false;
			light.Alpha = 0;
			DHObject protocopy = ((DHObject)(((NSArray)view.Object.GetObjectsOn ("protocopy"))[0]));
			DHObject copy = protocopy.Copy ();
			ObjectView copyView = new ObjectView (copy); 
			copyView.Hidden = true;
			view.Hold (copyView, "copies");
			copy.Center = new CCPoint (70, 30);
			copyView.Center = copy.Center;
			copy.Position_state = "hanging";
			copyView.UpdateImage ();
			// Only the object's center moves to (124,18); the view stays at (70,30) until the
			// later animation moves it to copy.Center.
			copy.Center = new CCPoint (124, 18);
			copyView.UserInteractionEnabled = false;
			copyView.Scale = 0.88f;
			// After a 0.3 s delay the fade-in (0.2 s) and the 70-point sweep to the right (2.7 s)
			// run together.
			DHView.Animate (0.2, 0.3, UIViewAnimationOption.CurveLinear, () => {
				light.Alpha = 1;
			}, (bool f) => {});
			DHView.Animate  (2.7, 0.3, UIViewAnimationOption.CurveLinear, () => {
				light.Center = new CCPoint (light.Center.X + 70, light.Center.Y);
			}, (bool f) => {
				copyView.Hidden = false;
				// After a 0.8 s delay the copy slides to (124,18) over 2 s, growing from 0.88 to
				// 0.9 scale and tilting 4 degrees.
				DHView.Animate (2, 0.8, UIViewAnimationOption.CurveLinear, () => {
					copyView.Center = copy.Center;
					copyView.Scale = 0.9f;
					copyView.Rotation = 4.0f;
				}, (bool f2) => {
					// The copy becomes interactive only after it arrives, then snaps to (125,19)
					// and rotation 0 over 0.1 s.
					copyView.UserInteractionEnabled = true;
					DHView.Animate (0.1, 0, UIViewAnimationOption.CurveEaseIn, () => {
						copy.Center = new CCPoint (125, 19);
						copyView.Center = copy.Center;
						copyView.Rotation = 0;
					}, null);
				});
				// This fade-out starts when the sweep finishes, at the same time as the copy's
				// slide.
				DHView.Animate (0.3, 0, UIViewAnimationOption.CurveLinear, () => {
					light.Alpha = 0;
				}, (bool f3) => {
					light.Hidden = true;
				});
			});
		}

		/// <summary>
		/// Moves the hands that are not held by anything into the clock before setting up their
		/// animators; the second hand is optional. The hand handlers below center each hand in its
		/// Superview's bounds.
		/// </summary>
		public static void Clock_init(ObjectView clock)
		{
			var secondHandView = clock.RoomView.FindObjectViewWithNameNotHeld ("second hand");
			if (secondHandView != null) {
				clock.AddSubview (secondHandView);
				secondHandView.initialiseAnimators ();
			}

			var hourHandView = clock.RoomView.FindObjectViewWithNameNotHeld ("hour hand");
			clock.AddSubview (hourHandView);
			hourHandView.initialiseAnimators ();

			var minuteHandView = clock.RoomView.FindObjectViewWithNameNotHeld ("minute hand");
			clock.AddSubview (minuteHandView);
			minuteHandView.initialiseAnimators ();
		}

		public static void Hour_hand(ObjectView hand)
		{
			hand.Layer.AnchorPoint = new CCPoint (0.5f, 0.9f);
			hand.Center = new CCPoint (hand.Superview.Bounds.Size.Width / 2, hand.Superview.Bounds.Size.Height / 2);
			// 30 degrees per hour, with minutes giving a fraction of an hour. At 3:30, 30 × (3 +
			// 30/60f) = 105. The 60f keeps the division from truncating to 0.
			hand.Rotation = 30 * ((DateTime.Now.ToLocalTime ().Hour % 12) + DateTime.Now.ToLocalTime ().Minute / 60f);
		}

		public static void Minute_hand(ObjectView hand)
		{
			hand.Layer.AnchorPoint = new CCPoint (0.5f, 0.9f);
			hand.Center = new CCPoint (hand.Superview.Bounds.Size.Width / 2, hand.Superview.Bounds.Size.Height / 2);
			// 6 degrees per whole minute, so 15 minutes gives 90 and the hand moves in
			// whole-minute steps.
			hand.Rotation = 6 * DateTime.Now.ToLocalTime ().Minute;
		}

		public static void Second_hand(ObjectView hand)
		{
			hand.Layer.AnchorPoint = new CCPoint (0.5f, 0.7f);
			hand.Center = new CCPoint (hand.Superview.Bounds.Size.Width / 2, hand.Superview.Bounds.Size.Height / 2);
			// 6 degrees per whole second; this hand pivots at anchor y 0.7 rather than 0.9.
			hand.Rotation = 6 * DateTime.Now.ToLocalTime ().Second;
		}

		/// <summary>
		/// Hides the prototype tray and adds copies to "traystack". The target comes from the
		/// "start with" value, or 10 when that value is 0.
		/// </summary>
		public static void Init_tray_stack(ObjectView view)
		{
			var trays = view.Object.GetObjectsOn ("traystack") as NSArray;
			var protoTray = (DHObject)trays [0];
			var tray = view.FindObjectView (protoTray);
			tray.Hidden = true;
			tray.UserInteractionEnabled = false;
			ObjectView trayView = null;
			int max = (int)view.Object.Value ("start with");
			if (max == 0)
				max = 10;
			// The loop runs while i <= max, so the stack ends with max + 1 objects, prototype
			// included. For example, 1 tray and max 10 add copies for i = 1 to 10.
			for (int i = trays.Count; i <= max; i++) {// tray initial count
				var trayObject = protoTray.Copy ();
				trayView = new ObjectView (trayObject);
				view.Hold (trayView, "traystack");
			}
		}

		/// <summary>
		/// Same as Init_tray_stack but for "platestack": the target is "start with" or 10, and the
		/// stack ends at max + 1 objects.
		/// </summary>
		public static void Init_plate_stack(ObjectView view)
		{
			var plates = view.Object.GetObjectsOn ("platestack") as NSArray;
			var protoPlate = (DHObject)plates [0];
			var plate = view.FindObjectView (protoPlate);
			plate.Hidden = true;
			plate.UserInteractionEnabled = false;
			ObjectView plateView = null;
			int max = (int)view.Object.Value ("start with");
			if (max == 0)
				max = 10;
			for (int i = plates.Count; i <= max; i++) {// plate initial count
				var plateObject = protoPlate.Copy ();
				plateView = new ObjectView (plateObject);
				view.Hold (plateView, "platestack");
			}
		}

		/// <summary>
		/// Fills "cupstack" up to 20 objects, prototype included, and sets each copy to the
		/// "stacked" position state.
		/// </summary>
		public static void Init_cup_stack(ObjectView view)
		{
			var cups = view.Object.GetObjectsOn ("cupstack") as NSArray;
			var protoCup = (DHObject)cups [0];
			var cup = view.FindObjectView (protoCup);
			cup.Hidden = true;
			cup.UserInteractionEnabled = false;
			ObjectView cupView = null;
			for (int i = cups.Count; i < 20; i++) {// cup initial count
				var cupObject = protoCup.Copy ();
				cupView = new ObjectView (cupObject);
				view.Hold (cupView, "cupstack");
				cupObject.Position_state = "stacked";
				cupView.UpdateImage ();
			}
		}

		/// <summary>
		/// Fills "forkstack" up to 10 objects, prototype included.
		/// </summary>
		public static void Init_fork_stack(ObjectView view)
		{
			var forks = view.Object.GetObjectsOn ("forkstack") as NSArray;
			var protoFork = (DHObject)forks [0];
			var fork = view.FindObjectView (protoFork);
			fork.Hidden = true;
			fork.UserInteractionEnabled = false;
			ObjectView forkView = null;
			for (int i = forks.Count; i < 10; i++) {// fork initial count
				var forkObject = protoFork.Copy ();
				forkView = new ObjectView (forkObject);
				view.Hold (forkView, "forkstack");
			}
		}

		/// <summary>
		/// Lays loose forks flat. Forks that are moving, or held by a person or by the fork holder,
		/// are skipped.
		/// </summary>
		public static void Fork_fall(ObjectView fork)
		{
			if (fork.Object.Moving)
				return;
			if (fork.Object.Held) {
				if (fork.Object.Held_by.IsType ("person"))
					return;
				if (fork.Object.Held_by.Name.IsEqualToString ("fork holder"))
					return;
			}
			if (fork.Object.Position_state.IsEqualToString (""))
			{
				// The rotation check means a fork already placed at -90 is not shifted again on
				// later calls.
				if (fork.Object.State.IsEqualToString("") || (fork.Rotation != -90.0f)) {
					// The view's center is offset from the object's center by half the object's
					// height before it rotates.
					fork.Center = new CCPoint (fork.Object.Center.X, fork.Object.Center.Y + fork.Object.Height / 2);
					fork.Object.State = "placed";
					fork.UpdateImage ();
					fork.Rotation = -90.0f;
					Holders.Fork (fork);
				}
			} else if (fork.Object.Position_state.IsEqualToString ("moving")) {
				fork.Rotation = 0;
				fork.Object.State = "";
			} else {
				fork.Object.State = "";
				fork.Rotation = 0.0f;
			}
		}

		/// <summary>
		/// Returns a taken fork upright with an empty state, then runs Holders.Fork. If the fork
		/// ends up inside the fork holder, it plays the take sound and inspects the stack.
		/// </summary>
		public static void Take_fork(ObjectView fork)
		{
			fork.Rotation = 0.0f;
			fork.Object.State = "";
			fork.UpdateImage ();
			Holders.Fork (fork);
			if (!fork.Object.Held)
				return;
			ObjectView holder = (ObjectView)fork.Superview;
			if (holder.Object.Name.IsEqualToString ("fork holder")) {
				fork.Layer.AnchorPoint = new CCPoint (0.5f, 0.5f);
				fork.RoomView.PlaySoundMustFinish ("cutlery-take", false);
				var stack = holder.Object;
				// Works on a copy, so removing moving forks changes neither the stored array nor
				// the array being iterated.
				NSArray forks = ((NSArray)stack.GetObjectsOn ("forkstack")).Copy();
				foreach (DHObject fk in (NSArray)stack.GetObjectsOn ("forkstack")) {
					if (fk.Moving)
						forks.Remove (fk);
				}

				// show_tan becomes false when the first non-moving fork's view is hidden, as the
				// prototype's is after Init_fork_stack.
				var show_tan = true;
				if (forks.Count > 0) {
					var tanObject = forks[0] as DHObject;
					var tan = ((ObjectView)fork.Superview).FindObjectView (tanObject);
					if (tan.Hidden)
						show_tan = false;
				}
			}
		}

		/// <summary>
		/// When an item is held by a basket-type holder, it starts moving, plays its "basket-sound"
		/// and the basket is refilled. Then, among room objects with the item's name, the oldest by
		/// "last_time" are removed until at most 5 remain.
		/// </summary>
		public static void Canteen_refresh_basket(ObjectView item)
		{
			if (!item.Object.Held)
				return;
			ObjectView holder = (ObjectView)item.Superview;
			if (holder.Object.IsType ("basket")) {
				item.Object.StartMoving ();
				item.RoomView.PlaySoundMustFinish (item.Object.String ("basket-sound"), false);
				Animations.Canteen_init_basket ((ObjectView)item.Superview);
				var toBeDeletedItems = item.RoomView.Room.FindObjectsWithName (item.Object.Name).OrderBy ((DHObject a) => {
					return a.ObjectValue("last_time").ToObject();
				}).ToList ();

				if (item.Object.IsType ("bag")) {
					// Iterates over a copy of the list so bags can be dropped from it during the
					// loop. Bags that hold anything in "bag" are kept.
					foreach (DHObject bag in new List<DHObject>(toBeDeletedItems)) {
						if (((NSArray)bag.Holding.ObjectForKey ("bag")).Count > 0)
							toBeDeletedItems.Remove (bag);
					}
				}
				// For example, with 7 matching objects, the 2 with the earliest "last_time" are
				// removed.
				while (toBeDeletedItems.Count > 5) {
					DHObject dc = toBeDeletedItems [0];
					ObjectView deadcarrotview = item.RoomView.FindObjectView (dc);
					if (deadcarrotview != null) {
						// Objects with a view fade out over 0.5 s and are marked Destroyed at the
						// start; the view is destroyed when the fade completes. Objects without a
						// view are destroyed at once.
						DHView.Animate (0.5, () => {
							deadcarrotview.Alpha = 0;
							deadcarrotview.Object.Destroyed = true;
						}, (c) => {
							deadcarrotview.Destroy ();
						});
					} else {
						dc.Destroy ();
					}
					toBeDeletedItems.RemoveAt (0);
				};
			}
		}

		/// <summary>
		/// Hides every prototype in "protobasket" and adds copies of randomly chosen prototypes
		/// until "basket" holds 8 items. Each copy starts at y = -20 near the basket's horizontal
		/// center, in the "invisible" state.
		/// </summary>
		public static void Canteen_init_basket(ObjectView view)
		{
			var protobasket = view.Object.GetObjectsOn ("protobasket") as NSArray;
			// Returning on an empty prototype list avoids taking a random value modulo 0 below.
			if (protobasket.Count == 0)
				return;
			for (int i = 0; i < protobasket.Count; i++) {
				var item = protobasket [i] as DHObject;
				ObjectView itemView = view.FindObjectView (item);
				itemView.Hidden = true;
				itemView.UserInteractionEnabled = false;
			}
			ObjectView itemView2 = null;
			var basket = view.Object.GetObjectsOn ("basket") as NSArray;
			for (int i = basket.Count; i < 8; i++) {
				var item = protobasket[Utils.arc4random () % protobasket.Count] as DHObject;
				var itemObject = item.Copy ();
				itemView2 = new ObjectView (itemObject);
				view.Hold (itemView2, "basket");
				itemView2.Object.Center = new CCPoint (view.Object.Width / 2 + Utils.arc4random () % 50 - 25, -20);
				itemView2.Center = itemView2.Object.Center;
				itemObject.Position_state = "invisible";
				itemView2.UpdateImage ();
			}
		}

		/// <summary>
		/// Picks a tray image from its horizontal position in the room, in fifths of the room
		/// width. For example, x = 300 in a room 1000 wide gives 0.3, so "left".
		/// </summary>
		public static void Tray_perspective(ObjectView tray)
		{
			bool mycondition = tray.Object.Held && tray.Object.Held_by.Name.IsEqualToString ("counter front");
			// Perspective applies to resting trays and to trays held by the counter front or the
			// tray holder. Moving trays use the center image ("").
			if ((!tray.Object.Held && !tray.Object.Moving) || mycondition || (tray.Object.held && tray.Object.held_by.Name.IsEqualToString ("tray holder"))) {
				var x = tray.Superview.ConvertPointToView(tray.Center, tray.RoomView).X / tray.RoomView.Frame.Size.Width;
				if (x < 0.2)
					tray.Object.State = "lefter";
				else if (x < 0.4)
					tray.Object.State = "left";
				else if (x < 0.6)
					tray.Object.State = "";
				else if (x < 0.8)
					tray.Object.State = "right";
				else
					tray.Object.State = "righter";
			} else if (tray.Object.Moving)
				tray.Object.State = "";
			else
				return;
			tray.UpdateImage ();
		}

		/// <summary>
		/// When a tray is held by the tray holder, finds the stacked tray just before it among the
		/// non-moving trays and makes that tray interactive.
		/// </summary>
		public static void Take_tray(ObjectView tray)
		{
			if (!tray.Object.Held)
				return;
			if (tray.Object.Held_by.Name.IsEqualToString ("tray holder")) {
				ObjectView holder = (ObjectView)tray.Superview;
				var stack = holder.Object;
				NSArray trays = ((NSArray)stack.GetObjectsOn ("traystack")).Copy();
				foreach (DHObject tr in (NSArray)stack.GetObjectsOn ("traystack")) {
					if (tr.Moving)
						trays.Remove (tr);
				}

				var show_tan = true;
				if (trays.Count > 0) {
					var tanObject = trays[0] as DHObject;
					var tan = ((ObjectView)tray.Superview).FindObjectView (tanObject);
					if (tan.Hidden)
						show_tan = false;
				}
				// There must be at least one tray besides a hidden leading prototype, so two
				// entries are needed when the prototype is still first.
				if (trays.Count < (show_tan ? 1 : 2))
					return;
				ObjectView nexttanView = null;
				// The loop skips a hidden first entry and records each tray until it reaches the
				// taken one. Setting i to the count ends the loop. For example, with [prototype,
				// A, B, C] and C taken, B is enabled. If the taken tray is the first visible one,
				// nothing is enabled.
				for (int i = (show_tan ? 0 : 1); i < trays.Count; i++) {
					var tanObject = trays[i] as DHObject;
					if (tanObject != tray.Object)
						nexttanView = holder.FindObjectView (tanObject);
					else
						i = trays.Count;
				}
				if (nexttanView != null)
					nexttanView.UserInteractionEnabled = true;
			}
		}

		/// <summary>
		/// Same stack walk as Take_tray, for plates in "plate holder" on "platestack".
		/// </summary>
		public static void Take_plate(ObjectView plate)
		{
			if (!plate.Object.Held)
				return;
			ObjectView holder = (ObjectView)plate.Superview;
			if (holder.Object.Name.IsEqualToString ("plate holder")) {
				var stack = holder.Object;
				NSArray plates = ((NSArray)stack.GetObjectsOn ("platestack")).Copy();
				foreach (DHObject pl in (NSArray)stack.GetObjectsOn ("platestack")) {
					if (pl.Moving)
						plates.Remove (pl);
				}

				var show_tan = true;
				if (plates.Count > 0) {
					var tanObject = plates[0] as DHObject;
					var tan = ((ObjectView)plate.Superview).FindObjectView (tanObject);
					if (tan.Hidden)
						show_tan = false;
				}
				if (plates.Count < (show_tan ? 1 : 2))
					return;
				ObjectView nexttanView = null;
				for (int i = (show_tan ? 0 : 1); i < plates.Count; i++) {
					var tanObject = plates[i] as DHObject;
					if (tanObject != plate.Object)
						nexttanView = holder.FindObjectView (tanObject);
					else
						i = plates.Count;
				}
				if (nexttanView != null)
					nexttanView.UserInteractionEnabled = true;
			}
		}

		/// <summary>
		/// Same stack walk for cups in "cup holder". It also returns the cup upright, plays the
		/// holder's sound, and finally runs the cup's own animator method through the shared
		/// Animator.
		/// </summary>
		public static void Take_cup(ObjectView cup)
		{
			if (!cup.Object.Held)
				return;
			ObjectView holder = (ObjectView)cup.Superview;
			if (holder.Object.Name.IsEqualToString ("cup holder")) {
				cup.Rotation = 0.0f;
				((ObjectView)cup.Superview).PlaySound ();
				var stack = holder.Object;
				NSArray cups = ((NSArray)stack.GetObjectsOn ("cupstack")).Copy();
				foreach (DHObject ct in (NSArray)stack.GetObjectsOn ("cupstack")) {
					if (ct.Moving)
						cups.Remove (ct);
				}

				var show_tan = true;
				if (cups.Count > 0) {
					var tanObject = cups[0] as DHObject;
					var tan = ((ObjectView)cup.Superview).FindObjectView (tanObject);
					if (tan.Hidden)
						show_tan = false;
				}
				if (cups.Count < (show_tan ? 1 : 2))
					return;
				ObjectView nexttanView = null;
				for (int i = (show_tan ? 0 : 1); i < cups.Count; i++) {
					var tanObject = cups[i] as DHObject;
					if (tanObject != cup.Object)
						nexttanView = holder.FindObjectView (tanObject);
					else
						i = cups.Count;
				}
				if (nexttanView != null)
					nexttanView.UserInteractionEnabled = true;
				Animator.SharedAnimator.Animate (cup, cup.Object.Animator_method);
			}
		}

		/// <summary>
		/// Places a plate on the first of tray2, tray3 or tray4 that is not already held, then
		/// holds that tray on the holder. It returns if tray2 or its plate is missing.
		/// </summary>
		public static void Setup_finished_tray(ObjectView holder)
		{
			var tray = holder.RoomView.FindObjectViewWithName("tray2");
			var plate_for_last_tray = holder.RoomView.FindObjectViewWithName ("plate for tray2");
			if (tray == null)
				return;
			if (plate_for_last_tray == null)
				return;
			if (tray.Object.Held) {
				tray = holder.RoomView.FindObjectViewWithName("tray3");
				plate_for_last_tray = holder.RoomView.FindObjectViewWithName ("plate for tray3");
				if ((tray == null) || (tray.Object.Held)) {
					tray = holder.RoomView.FindObjectViewWithName ("tray4");
					plate_for_last_tray = holder.RoomView.FindObjectViewWithName ("plate for tray4");
				} else {
					// Only the tray3 case also puts fork4 on the tray.
					var fork_for_last_tray = holder.RoomView.FindObjectViewWithName ("fork4");
					Interactions.Hold_on_tray (fork_for_last_tray, tray);
				}
			}
			Interactions.Hold_on_tray (plate_for_last_tray, tray);
			Interactions.Hold_tray (tray, holder);
		}

		/// <summary>
		/// Same as Canteen_init_basket, filling "basket" to 8, but each copy gets a narrower random
		/// offset from the center.
		/// </summary>
		public static void Init_lollipops(ObjectView view)
		{
			var protobasket = view.Object.GetObjectsOn ("protobasket") as NSArray;
			if (protobasket.Count == 0)
				return;
			for (int i = 0; i < protobasket.Count; i++) {
				var item = protobasket [i] as DHObject;
				ObjectView itemView = view.FindObjectView (item);
				itemView.Hidden = true;
				itemView.UserInteractionEnabled = false;
			}
			ObjectView itemView2 = null;
			var basket = view.Object.GetObjectsOn ("basket") as NSArray;
			for (int i = basket.Count; i < 8; i++) {
				var item = protobasket[Utils.arc4random () % protobasket.Count] as DHObject;
				var itemObject = item.Copy ();
				itemView2 = new ObjectView (itemObject);
				view.Hold (itemView2, "basket");
				itemView2.Object.Center = new CCPoint (view.Object.Width / 2 + Utils.arc4random () % 20 - 10, -20);
				itemView2.Center = itemView2.Object.Center;
				itemObject.Position_state = "invisible";
				itemView2.UpdateImage ();
			}
		}

		/// <summary>
		/// Like Canteen_refresh_basket, but it refills using Init_lollipops. It matches every room
		/// object of type "lollipop" regardless of name and keeps the 15 newest by "last_time".
		/// </summary>
		public static void Take_lollipop(ObjectView item)
		{
			if (!item.Object.Held)
				return;
			ObjectView holder = (ObjectView)item.Superview;
			if (holder.Object.IsType ("basket")) {
				item.Object.StartMoving ();
				item.RoomView.PlaySoundMustFinish (item.Object.String ("basket-sound"), false);
				Init_lollipops ((ObjectView)item.Superview);
				var toBeDeletedItems = item.RoomView.Room.FindObjectsWithType ("lollipop").OrderBy ((DHObject a) => {
					return a.ObjectValue("last_time").ToObject();
				}).ToList ();
				while (toBeDeletedItems.Count > 15) {
					DHObject dc = toBeDeletedItems [0];
					ObjectView deadcarrotview = item.RoomView.FindObjectView (dc);
					if (deadcarrotview != null) {
						DHView.Animate (0.5, () => {
							deadcarrotview.Alpha = 0;
							deadcarrotview.Object.Destroyed = true;
						}, (c) => {
							deadcarrotview.Destroy ();
						});
					} else {
						dc.Destroy ();
					}
					toBeDeletedItems.RemoveAt (0);
				};
			}
		}

		/// <summary>
		/// Puts the object on the "lockersurface" of the locker named by its "locker" string, but
		/// only once. The "started_in_locker" flag stops later calls from putting it back, and it
		/// is set only when the locker is found.
		/// </summary>
		public static void Start_in_locker(ObjectView thing)
		{
			ObjectView lockerView = thing.RoomView.FindObjectViewWithName (thing.Object.String ("locker"));
			if (lockerView != null) {
				if (thing.Object.Bool ("started_in_locker"))
					return;
				lockerView.Hold (thing, "lockersurface");
				thing.Object.BoolValue ("started_in_locker", true);
			}
		}
	}
}
