/*
 * Drives the hospital and x-ray room props: the heart monitor, oxygen masks, scope, x-ray bed,
 * camera arm, wall screens, printer, door light and dogs. Each handler takes an ObjectView and
 * keeps its state between calls in the DHObject's value, string, bool and temp-object slots. The
 * init handlers cache buffers and view references that the matching handlers later cast back, so
 * they must run first. The camera position set by Xray_machine_position drives both the panning in
 * Xray_screen and the print offset in Take_xray. The contents of the bed's "xraybed" slot decide
 * what the screen, lights and overlay show.
 */
using System;
using Claunia.PropertyList;
using CocosSharp;
using ExtensionMethods;
using System.Linq;
using Microsoft.AppCenter.Analytics;

namespace BriroVia
{
	internal partial class Animations
	{
		/// <summary>
		/// Any object in the "hospitalbed" slot gives the state "occupied", otherwise the state is
		/// empty, and UpdateImage then picks the image for that state.
		/// </summary>
		public static void Hospital_bed (ObjectView bed)
		{
			if (bed.Object.GetObjectsOn ("hospitalbed").Count > 0) {
				bed.Object.State = "occupied";
			} else {
				bed.Object.State = "";
			}
			bed.UpdateImage ();
		}

		/// <summary>
		/// On device types above 0 this allocates a 250-sample ring buffer at the baseline value
		/// 10; type 0 gets no buffer. The board is created once and reused, and the 62x50 view
		/// added here becomes Subviews[0], which Ecg writes into.
		/// </summary>
		public static void Ecg_init (ObjectView view)
		{
			if (DHHouse.DeviceType () > 0) {
				var graph = new float[250];
				view.Object.TempObject ("graph", graph);
				for (int i = 0; i < 250; i++) {
					graph [i] = 10;
				}
			}
			// The random start time below 1000 sets the starting phase of the trace against the
			// beat interval.
			view.Object.ValueValue ("time", Utils.arc4random () % 1000);
			DHBlackboard board = view.Object.ObjectValue ("board") as DHBlackboard;
			if (board == null) {
				board = new DHBlackboard (62, 50, false);
				board.NoMPC = true;
				board.SetColour (UIColor.GreenColor ());
				view.Object.ObjectValue ("board", board);
			}
			var boardView = new DHView (CGRect.Make (0, 0, 62, 50));
			view.AddSubview (boardView);
			boardView.Scale = 0.52f;
			boardView.Alpha = 0.75f;
			boardView.Center = new CCPoint (37, 17);
			boardView.Rotation = -1;
			view.AnchorPoint = view.AnchorPoint;
			boardView.Layer.sprite.BlendFunc = new CCBlendFunc(CCOGLES.GL_ONE, CCOGLES.GL_ONE_MINUS_SRC_COLOR);
		}

		/// <summary>
		/// Only silences the beep in Ecg; the trace keeps drawing while "off" is set.
		/// </summary>
		public static void Ecg_toggle (ObjectView view)
		{
			view.Object.BoolValue ("off", !view.Object.Bool ("off"));
			view.RoomView.PlaySoundMustFinish ("switch", false);
		}

		/// <summary>
		/// Steps are batched. intervals = round(Interval / 0.02), and while the "skipframe"
		/// countdown stays above 0 the steps pile up in "skipframes". Example with an Interval of
		/// 0.04 and a countdown of 5: calls 1 to 4 store 2, 4, 6 and 8, and call 5 draws 10 steps
		/// and resets the counters.
		/// </summary>
		public static void Ecg (ObjectView view)
		{
			int intervals = (int)System.Math.Round (Animator.Interval () / 0.02);
			int extraframes = (int)view.Object.Value ("skipframe");
			extraframes--;
			intervals += (int)view.Object.Value ("skipframes");
			if (extraframes > 0) {
				view.Object.ValueValue ("skipframes", intervals);
				view.Object.ValueValue ("skipframe", extraframes);
				return;
			}
			view.Object.ValueValue ("skipframe", 5);
			view.Object.ValueValue ("skipframes", 0);
			// Only draws when the monitor's centre lies within x 0 to 1024 in the coordinate space
			// of RoomView.Superview.Superview. Because the counters were already reset, the
			// batched steps are dropped and time does not advance.
			CCPoint inPoint = view.Superview.ConvertPointToView (view.Center, view.RoomView.Superview.Superview);
			if (inPoint.X < 0 || inPoint.X > 1024) {
				return;
			}
			DHBlackboard board = view.Object.ObjectValue ("board") as DHBlackboard;
			var bedName = view.Object.String ("bed");
			ObjectView bed = view.RoomView.FindObjectViewWithName (bedName);
			// With no one in the "hospitalbed" slot, the trace is a flat 10 and the heart icon
			// dims to 0.4.
			DHObject hostpitalBed = bed.Object.GetObjectOn ("hospitalbed");
			int bedinterval = (int)bed.Object.Value ("beatinterval");
			var heartName = view.Object.String ("heart");
			ObjectView heart = view.RoomView.FindObjectViewWithName (heartName);
			var graph = view.Object.TempObject ("graph") as float[];
			for (int i = 0; i < intervals; i++) {
				var time = (int)view.Object.Value ("time");
				var t = time % 250;
				int lifetime = time;
				float last = view.Object.Value ("last");
				float v = Utils.arc4random () % 10 + 10f;
				if (hostpitalBed == null) {
					v = 10;
					heart.Alpha = 0.4f;
				} else {
					// time between heart beats
					bedinterval = (int)bed.Object.Value ("beatinterval") + (int)hostpitalBed.Value ("heartoffset");
					// The beat shape follows lifetime % bedinterval: 0 spikes to 60–69 and beeps,
					// 3 dips to 0–4, 11 rises to 30–39, and the rest is noise of 10–19. Example
					// with beatinterval 35 and heartoffset 5: a spike at 80, a dip at 83 and a
					// second peak at 91.
					if (lifetime % bedinterval == 0) { // spike up, spike down
						heart.Alpha = 1;
						v = Utils.arc4random () % 10 + 60f;
						if (!view.Object.Bool ("off")) {
							view.PlaySound ();
						}
					} else if (lifetime % bedinterval == 3) {
						v = Utils.arc4random () % 5;
					} else if (lifetime % bedinterval == 11) {
						v = Utils.arc4random () % 10 + 30f;
					}
					// After each beat the icon fades by 0.05 per step and stops at about 0.5.
					if (heart.Alpha > 0.5) {
						heart.Alpha -= 0.05f;
					}
				}
				// Only device types above 0 keep the graph; type 0 clears the board instead.
				if (graph != null)
					graph [t] = v;
				view.Object.ValueValue ("last", v);
				view.Object.ValueValue ("time", time + 1);
				if (DHHouse.DeviceType () == 0) {
					board.Clear ();
				} else {
					// The 250 samples map onto 62 pixel columns through /4. A 5-wide column at t/4
					// is erased ahead of the pen. The sample 130 steps back ((t+120)%250) is
					// redrawn dark green and the one 16 back ((t+234)%250) bright green, leaving
					// the newest segment white. Example t=10: erase column 2, darken 130, green
					// 244.
					board.EraseRect (t / 4, 0, 5, 25);
					int x = (t + 50) % 250;
					x = (t + 120) % 250;
					board.SetColour (new CCColor4F (0, 0.5f, 0, 1));
					board.DrawSimple (x / 4, graph [x] / 4, (x + 1) / 4, graph [(x + 1) % 250] / 4, 1);
					x = (t + 234) % 250;
					board.SetColour (UIColor.GreenColor ());
					board.DrawSimple (x / 4, graph [x] / 4, (x + 1) / 4, graph [(x + 1) % 250] / 4, 1);
					board.SetColour (UIColor.WhiteColor ());
				} //if not phone
				// Joins the previous sample value to the new one, so the "last" slot must hold the
				// value drawn one step earlier.
				board.DrawSimple ((t - 1) / 4, last / 4, t / 4, v / 4, 1);
			}
			// Depends on Ecg_init having added the board view as the first subview.
			view.Subviews [0].Layer.Contents = board.CGImageRef ();
		}

		/// <summary>
		/// Returns false on every path. A moving mask is left alone, and so is a mask already in
		/// its holder. A mask held by a person stays held and chirps, if not already sounding, at
		/// pitch 1.5, 1.2 for mummy or 0.9 for daddy. Held by anything else, the mask is dropped
		/// and then, like an unheld mask, taken back by the holder.
		/// </summary>
		public static bool ReturnMaskToHolder (ObjectView mask, string holder)
		{
			if (mask.Object.Moving) {
				return false;
			}

			DHObject parent = mask.Object.Held_by;
			if (parent != null) {
				if (parent.Name.IsEqualToString (holder)) {
					return false;
				} else if (parent.IsType ("person")) {
					if (!mask.SoundPlaying) {
						var sound = mask.PlaySound ();
						sound.Pitch = 1.5f;
						if (parent.PersonType.IsEqualToString ("mummy")) {
							sound.Pitch = 1.2f;
						} else if (parent.PersonType.IsEqualToString ("daddy")) {
							sound.Pitch = 0.9f;
						}
					}
					return false;
				}
				mask.Object.Held_by.Drop (mask.Object);
			}
			var holderview = mask.RoomView.FindObjectViewWithName (holder);
			holderview.Hold (mask, "default");
			return false;
		}

		public static void Return_to_mask_holder (ObjectView mask)
		{
			ReturnMaskToHolder (mask, "oxygen mask holder");
		}

		public static void Return_to_mask_holder2 (ObjectView mask)
		{
			ReturnMaskToHolder (mask, "oxygen mask holder 2");
		}

		/// <summary>
		/// When the scope is neither held nor moving, it goes back into the holder's "default"
		/// slot.
		/// </summary>
		public static void Opthalmoscope (ObjectView scope)
		{
			if (scope.Object.Held) {
				return;
			}
			if (scope.Object.Moving) {
				return;
			}
			var holder = scope.RoomView.FindObjectViewWithName ("opthalmoscope holder");
			holder.Hold (scope, "default");
		}

		/* xray */
		public static void Xray_bed (ObjectView bed)
		{
			// ct is the view of whatever sits in the bed's "blanket" slot and acts as the x-ray
			// overlay; its state and depth depend on the patient.
			var ct = bed.FindObjectView (bed.Object.GetObjectOn ("blanket")); // this mus be the blanket
			var darkness = bed.RoomView.FindObjectViewWithName ("darkness");
			var flash = bed.RoomView.FindObjectViewWithName ("button flash");
			var light = bed.RoomView.FindObjectViewWithName ("red light");
			var on_bed = bed.Object.GetObjectsOn ("xraybed") as NSArray;
			DHObject patient = null;
			if (on_bed != null && on_bed.Count == 1) {
				patient = on_bed [0] as DHObject;
			}
			// This branch covers an empty bed, more than one occupant, or a baby. The darkness
			// fades by 0.01 per call, the flash and red light go off, and a single occupant is
			// raised to z 1000, above the overlay.
			if (!(patient != null && !patient.PersonType.IsEqualToString ("baby"))) {
				ct.Object.State = "";
				if (darkness.Alpha > 0) {
					darkness.Alpha -= 0.01f;
				}
				flash.Hidden = true;
				ct.Layer.ZPosition = 1;
				if (patient != null) {
					var person = bed.FindObjectView (patient);
					person.Layer.ZPosition = 1000;
				}

				light.Alpha = 0;
			} else {
				ct.Layer.ZPosition = 1000;
				// Children get the "full" overlay and other non-baby types get "adult"; ct at z
				// 1000 covers the patient.
				if (patient.PersonType.IsEqualToString ("boy") || patient.PersonType.IsEqualToString ("girl")) {
					ct.Object.State = "full";
				} else if (patient.PersonType.IsEqualToString ("baby")) {
					ct.Object.State = "";
					ct.Layer.ZPosition = 1;
					var person = bed.FindObjectView (patient);
					person.Layer.ZPosition = 2;
				} else {
					ct.Object.State = "adult";
				}
				if (darkness.Alpha < 1) {
					darkness.Alpha += 0.01f;
				}
				// The clock value runs from 0 to 59999 ms within the minute. The flash hides in
				// the second half of each second, and the red light ramps by 0.02 during 800–1599
				// of each 1600 ms cycle. Since 60000 is not a multiple of 1600, the phase jumps
				// once a minute.
				int time = DateTime.Now.Second * 1000 + DateTime.Now.Millisecond;
				flash.Hidden = (time % 1000) > 500;
				if ((time % 1600) > 800) {
					light.Alpha += 0.02f;
				} else {
					light.Alpha -= 0.02f;
				}
				if (light.Alpha > 1) {
					light.Alpha = 1;
				} else if (light.Alpha < 0) {
					light.Alpha = 0;
				}
				var pview = bed.RoomView.FindObjectViewWithName ("printer");
				// A print waiting in the printer's "xrayprinter" slot stops the flash.
				if (pview.Object.GetObjectsOn ("xrayprinter").Count > 0) {
					flash.Hidden = true;
				}
				var pview2 = bed.FindObjectView (patient);
				// Hides every subview of the patient's view while the x-ray is shown.
				foreach (var v in pview2.Subviews) {
					v.Alpha = 0;
				}
			}
			ct.UpdateImage ();



			// x = W/2 + (W - w)/2 + 8, and y likewise. Example: a bed 200 wide and an overlay 160
			// wide gives 100 + 20 + 8 = 128.
			ct.Center = new CCPoint (bed.Object.Width / 2f + (bed.Object.Width - ct.Object.Width) / 2f + 8, bed.Object.Height / 2f + (bed.Object.Height - ct.Object.Height) / 2f + 8);
			ct.Object.Center = ct.Center;

			// While "bedmoving" is set, the bed moves 0.5 per call, up when "bedup" is set and
			// down otherwise, clamped to 550–570, and it stays pinned at the limit until the flag
			// clears.
			if (!bed.Object.Bool ("bedmoving")) {
				return;
			}
			float y = bed.Object.Center.Y;

			if (bed.Object.Bool ("bedup")) {
				y -= 0.5f;
			} else {
				y += 0.5f;
			}
			if (y < 550) {
				y = 550;
			}
			if (y > 570) {
				y = 570;
			}
			bed.Object.Center = new CCPoint (bed.Object.Center.X, y);
			bed.Center = bed.Object.Center;
		}

		public static void Move_bed_tray (ObjectView table)
		{
		}

		/// <summary>
		/// Xray_machine_position casts these cached views back without a null check, so this init
		/// must run first.
		/// </summary>
		public static void Xray_machine_init (ObjectView camera)
		{
			var top = camera.RoomView.FindObjectViewWithName ("xray camera top");
			var middle = camera.RoomView.FindObjectViewWithName ("xray camera middle");
			camera.Object.TempObject ("camtop", top);
			camera.Object.TempObject ("cammiddle", middle);
			top.Object.TempObject ("cam", camera);
		}

		/// <summary>
		/// The hydraulic loop starts once at volume 0 and is reused through BackgroundSound.
		/// </summary>
		public static void Xray_machine_position (ObjectView camera)
		{
			var soundPlayer = camera.BackgroundSound;
			if (soundPlayer == null) {
				soundPlayer = camera.PlayBackgroundSound ("hydraulic-loop.wav");
				soundPlayer.Volume = 0;
			}
			float x = camera.Object.Value ("targetx");
			bool isMoving = false;
			// A targetx above 0 means a drag target exists. The target minus the drag offset is
			// clamped to x 320–590 and y 390–425; the lower y clamp applies only to a positive y.
			if (x > 0) //if has position
			{
				float y = camera.Object.Value ("targety");

				float xOffset = camera.Object.Value ("dragoffsetx");
				x -= xOffset;
				float yOffset = camera.Object.Value ("dragoffsety");
				y -= yOffset;
				if (x > 590) {
					x = 590;
				}
				if (x < 320) {
					x = 320;
				}
				if (y > 425) {
					y = 425;
				}
				if (y < 390 && y > 0) {
					y = 390;
				}
				var top = camera.Object.TempObject ("camtop") as ObjectView;
				var middle = camera.Object.TempObject ("cammiddle") as ObjectView;
				float speed = 1;
				// Each axis moves 1 unit per call with a dead zone of ±1. The top follows x only,
				// and the middle follows x fully and y at half speed. Example: camera x 400 and
				// target 405 give four steps to 404, where it stops.
				if (x > 0) {
					if (x < camera.Center.X - 1) {
						camera.Center = new CCPoint (camera.Center.X - speed, camera.Center.Y);
						top.Center = new CCPoint (top.Center.X - speed, top.Center.Y);
						middle.Center = new CCPoint (middle.Center.X - speed, middle.Center.Y);
						isMoving = true;
					} else if (x > camera.Center.X + 1) {
						top.Center = new CCPoint (top.Center.X + speed, top.Center.Y);
						camera.Center = new CCPoint (camera.Center.X + speed, camera.Center.Y);
						middle.Center = new CCPoint (middle.Center.X + speed, middle.Center.Y);
						isMoving = true;
					}
				}
				if (y > 0) {
					if (y < camera.Center.Y - 1) {
						camera.Center = new CCPoint (camera.Center.X, camera.Center.Y - speed);
						middle.Center = new CCPoint (middle.Center.X, middle.Center.Y - speed / 2);
						isMoving = true;
					} else if (y > camera.Center.Y + 1) {
						camera.Center = new CCPoint (camera.Center.X, camera.Center.Y + speed);
						middle.Center = new CCPoint (middle.Center.X, middle.Center.Y + speed / 2);
						isMoving = true;
					}
				}
				// Copies the view centres back to the objects so the screen and print math read
				// the new position.
				camera.Object.Center = camera.Center;
				middle.Object.Center = middle.Center;
				top.Object.Center = top.Center;
			}
			// Moving resets a 30-call countdown, plays the start sound when the volume is 0, and
			// ramps the volume by 0.02 up to 0.5. Once still, the countdown runs out, and the
			// volume going back to 0 makes the stop sound play only once.
			var count = (int)camera.Object.Value ("soundcount");
			if (!isMoving) {
				if (count > 0) {
					count--;
				}
				if (count == 0 && soundPlayer.Volume > 0) {
					soundPlayer.Volume = 0;
					camera.RoomView.PlaySoundMustFinish ("hydraulic-stop", true).Gain = 0.5f;
				}
			} else {
				count = 30;
				if (soundPlayer.Volume == 0) {
					camera.RoomView.PlaySoundMustFinish ("hydraulic-start", true).Gain = 0.5f;
				}
				soundPlayer.Volume += 0.02f;
				if (soundPlayer.Volume > 0.5) {
					soundPlayer.Volume = 0.5f;
				}
			}
			camera.Object.ValueValue ("soundcount", count);
		}

		/// <summary>
		/// Adds the clipping container that SetXrayScreenTo fills as subviews[0]. It clears
		/// "xrayimg" so the first SetXrayScreenTo always builds an image, sets the skew (0.25, or
		/// -0.23 for "xray screen 2") scaled by half the height, and caches the camera and bed.
		/// </summary>
		public static void Xray_screen_init (ObjectView xray)
		{
			var imgView = new DHView (xray.Bounds);
			xray.AddSubview (imgView);
			imgView.ClipsToBounds = true;
			xray.Object.StringValue ("xrayimg", "");
			xray.Object.TempObject ("ximg", null);
			xray.SkewY = 0.25f;
			xray.Scale = 0.6f;
			if (xray.Object.Name.IsEqualToString("xray screen 2")) {
				xray.SkewY = -0.23f;
				xray.Scale = 0.6f;
			}
			xray.SkewY = xray.SkewY * xray.Object.Height / 2;
			var cam = xray.RoomView.FindObjectViewWithName ("xray camera");
			xray.Object.TempObject ("cam", cam);
			var bed = xray.RoomView.FindObjectViewWithName ("xray bed");
			xray.Object.TempObject ("bed", bed);
		}

		public static void MPC_xray_screen (ObjectView xray)
		{
			Xray_screen (xray);
		}

		public static void Xray_screen (ObjectView xray)
		{
			var img = xray.Object.TempObject ("ximg") as DHImageView;
			var cam = xray.Object.TempObject ("cam") as ObjectView;
			var bed = xray.Object.TempObject ("bed") as ObjectView;
			var plArray = bed?.Object.GetObjectsOn ("xraybed") as NSArray;
			// With not exactly one occupant, or a baby, the image container is hidden; before any
			// image exists there is nothing to hide.
			if (plArray == null || plArray.Count != 1) {
				if (img == null) {
					return;
				}
				img.superview.Hidden = true;
			} else {
				var patient = plArray [0] as DHObject;
				if (img != null) {
					img.superview.Hidden = false;
				}
				if (patient.PersonType.IsEqualToString ("baby")) {
					if (img != null) {
						img.superview.Hidden = true;
					}
				} else if (patient.PersonType.IsEqualToString ("boy") || patient.PersonType.IsEqualToString ("girl")) {
					SetXrayScreenTo (xray, "hospital-xray-body-screen-child.png");
				} else if (patient.PersonType.IsEqualToString ("mummy") && (patient.Wearing ["outfit"] as DHObject).BoolValue ("pregnancy")) {
					SetXrayScreenTo (xray, "hospital-xray-body-screen-pregnant.png");
				} else {
					SetXrayScreenTo (xray, "hospital-xray-body-screen.png");
				}
				// Read again because SetXrayScreenTo may have replaced the image view.
				img = xray.Object.TempObject ("ximg") as DHImageView;
			}

			if (img == null) {
				return;
			}

			var h = img.Frame.Size.Height;
			var w = img.Frame.Size.Width;

			// The clamp ranges normalise the camera: (y - 390)/35 and (x - 320)/270 each run from
			// 0 to 1 and pan the image across the screen. Example: an image 600 wide, a screen 200
			// wide and camera y 407.5 give (1 - 0.5) * -400 + 300 = 100.
			img.Center = new CCPoint ((1 - (cam.Object.Center.Y - 390) / 35) * -(w - xray.Object.Width) + w / 2, (cam.Object.Center.X - 320) / 270 * -(h - xray.Object.Height) + h / 2);
			// Flickers the alpha between 0.85 and 0.99.
			xray.Alpha = 0.85f + (Utils.arc4random () % 15) / 100f;
		}

		/// <summary>
		/// Does nothing if the name is unchanged. Otherwise it swaps the old image view for a new
		/// one at z 10 and records both the name and the view.
		/// </summary>
		public static void SetXrayScreenTo (ObjectView screen, string img)
		{
			if (screen.Object.String ("xrayimg").IsEqualToString (img)) {
				return;
			}
			(screen.Object.TempObject ("ximg") as DHImageView)?.RemoveFromSuperview ();
			screen.Object.StringValue ("xrayimg", img);
			var imgView = new DHImageView (DHImage.ImageNamed (img));
			screen.subviews [0].AddSubview (imgView);
			imgView.Layer.ZPosition = 10;
			screen.Object.TempObject ("ximg", imgView);
		}

		/// <summary>
		/// Returns without printing when the bed is empty, the printer's sound is still playing, or
		/// the sole occupant is a baby.
		/// </summary>
		public static void Take_xray (ObjectView view)
		{
			var bedview = view.RoomView.FindObjectViewWithName ("xray bed");
			if (bedview.Object.GetObjectsOn ("xraybed").Count == 0) {
				return;
			}
			var printerview = view.RoomView.FindObjectViewWithName ("printer");
			if (printerview.SoundPlaying) {
				return;
			}
			var on_bed = bedview.Object.GetObjectsOn ("xraybed") as NSArray;
			if (on_bed != null && on_bed.Count == 1) {
				var patient = on_bed [0] as DHObject;
				if (patient.PersonType.IsEqualToString ("baby")) {
					return;
				}
			}
			view.RoomView.PlaySoundMustFinish ("bigswitch", false);
			printerview.PlaySound ();
			// The printer's first subview object is copied as the template for the new print.
			var screenview = printerview.Subviews [0] as ObjectView;
			var screen_copy = screenview.Object.Copy ();
			var xray = new ObjectView (screen_copy);
			printerview.AddSubview (xray);
			xray.Center = new CCPoint (20, 10);
			var cam = xray.RoomView.FindObjectViewWithName ("xray camera");
			var screen = xray.RoomView.FindObjectViewWithName ("xray screen");
			var fname = screen.Object.String ("xrayimg");
			// Takes the image name from "xray screen", so it depends on Xray_screen having set
			// one. "body-screen" is swapped for "skeleton", e.g.
			// hospital-xray-body-screen-child.png becomes hospital-xray-skeleton-child.png.
			fname = fname.Replace ("body-screen", "skeleton");
			xray.Object.StringValue ("ximg", fname);
			var img = DHImage.ImageNamed (fname);
			var h = img.Size.Height;
			var w = img.Size.Width;
			// Uses the same pan formula as Xray_screen, measured against the print image size and
			// stored as xx/xy.
			var pt = new CCPoint ((1 - (cam.Object.Center.Y - 390) / 35) * -(w - xray.Object.Width) + w / 2, (cam.Object.Center.X - 320) / 270 * -(h - xray.Object.Height) + h / 2);
			xray.Object.ValueValue ("xx", pt.X);
			xray.Object.ValueValue ("xy", pt.Y);
			xray.UserInteractionEnabled = false;
			xray.Hidden = true;
			DHView.Animate (0.1, 0, UIViewAnimationOption.CurveEaseInOut, () => {
				view.RoomView.Alpha = 1;
			}, null);

			// The "xrayprinter" slot is what Xray_bed and Xray_printer_light check for a waiting
			// print.
			printerview.Hold (xray, "xrayprinter");
			xray.Object.Position_state = "printer";
			xray.Center = new CCPoint (20, 10);
			// The print stays hidden and untouchable until this 4 s slide to (56,-14), started
			// after 3.5 s, completes.
			DHView.Animate (4, 3.5, UIViewAnimationOption.CurveEaseInOut, () => {
				xray.Hidden = false;
				xray.Center = new CCPoint (56, -14);
				xray.Object.Center = xray.Center;
			}, (presenting) => {
				xray.UserInteractionEnabled = true;
			});
		}

		/// <summary>
		/// Pulses only while a print is waiting: 0.02 per call, reversing at 0 and 1. It holds its
		/// alpha once the print is taken.
		/// </summary>
		public static void Xray_printer_light (ObjectView view)
		{
			var printerview = view.RoomView.FindObjectViewWithName ("printer");
			if (printerview.Object.GetObjectsOn ("xrayprinter").Count == 0) {
				return;
			}
			var dir = view.Object.Bool ("fadein");
			if (dir) {
				view.Alpha += 0.02f;
				if (view.Alpha >= 1) {
					view.Object.BoolValue ("fadein", false);
				}
			} else {
				view.Alpha -= 0.02f;
				if (view.Alpha <= 0) {
					view.Object.BoolValue ("fadein", true);
				}
			}
		}

		/// <summary>
		/// Uses the same 1.6 s pulse as the red light in Xray_bed, shown whenever the "xraybed"
		/// slot of the bed found by UID is filled.
		/// </summary>
		public static void Xray_door_light (ObjectView light)
		{
			var bed = DHHouse.GetObjectWithUID ("xray bed");
			if (bed.GetObjectOn ("xraybed") != null) {
				light.Hidden = false;
				var time = DateTime.Now.Millisecond + DateTime.Now.Second * 1000;

				if ((time % 1600) > 800) {
					light.Alpha += 0.02f;
				} else {
					light.Alpha -= 0.02f;
				}
				if (light.Alpha > 1) {
					light.Alpha = 1;
				} else if (light.Alpha < 0) {
					light.Alpha = 0;
				}
			} else {
				light.Hidden = true;
			}
		}

		/// <summary>
		/// Picks the nearest movable, visible object of the given type not marked "dont_eat", by
		/// squared distance over centre X and Z. When hunger is below 60, food beyond 1000 squared
		/// is rejected, e.g. dx 30 and dz 10 give exactly 1000, which passes.
		/// </summary>
		private static ObjectView FindFoodFor (string type, ObjectView pet)
		{
			ObjectView inview = null;
			float mdist = 1e14f;
			foreach (var vw in pet.RoomView.AllSubViews) {
				if (vw is ObjectView) {
					ObjectView view = vw as ObjectView;
					DHObject obj = view.Object;
					if (obj.Movable && !obj.Hidden && obj.IsType (type) && !obj.Bool ("dont_eat")) {
						if (inview == null) {
							inview = view;
							float xdist = inview.Center.X - pet.Center.X;
							float ydist = inview.Object.Z - pet.Object.Z;
							mdist = xdist * xdist + ydist * ydist;
						} else {
							float xx = view.Center.X - pet.Center.X;
							float yy = view.Object.Z - pet.Object.Z;
							if (xx * xx + yy * yy < mdist) {
								inview = view;
								xx = inview.Center.X - pet.Center.X;
								yy = inview.Object.Z - pet.Object.Z;
								mdist = xx * xx + yy * yy;
							}
						}
					}
				}
			}
			float hunger = pet.Object.GetHunger ();
			if (hunger < 60) {
				Utils.Log ("nearest food " + mdist);
				if (mdist > 1000) {
					inview = null;
				}
			}
			return inview;
		}

		/// <summary>
		/// A still, unheld dog is made to sit. If it was asleep, it is queued to go back to sleep;
		/// if it was not already sitting, it is queued to walk. Every dog, moving or held alike,
		/// gets a next-state time 7–11 s ahead and "bothered" 100.
		/// </summary>
		public static void Bother_dog (ObjectView obj)
		{
			var dogs = obj.Object.Room.FindAllObjectsWithType ("dog");
			foreach (var d in dogs) {
				if (!d.Moving && !d.Position_state.Contains ("held")) {
					if (d.Position_state.Contains ("sleep")) {
						d.Position_state = "sitting-right";
						d.StringValue ("nextstate", "sleep");
						d.StringValue ("mission", "sleep");
					} else if (!d.Position_state.Contains ("sitting")) {
						d.Position_state = "sitting-right";
						d.ObjectValue ("lastmoved", new NSDate (DateTime.Now));
						d.StringValue ("nextstate", "walk");
						d.StringValue ("mission", "");
					}
				}
				d.ObjectValue ("nextstatetime", new NSDate (DateTime.Now.AddSeconds (7 + (Utils.arc4random () % 5))));
				d.ValueValue ("bothered", 100);
			}
		}
	}
}
