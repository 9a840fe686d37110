/*
 * Drives the per-frame animation of a car and an ambulance, plus one-time setup of the ambulance's
 * parts and of an exhaust emitter. Ambulance_init finds the ambulance's named child views, places
 * them at fixed offsets and registers them in the object's TempObject store. Car and Ambulance
 * read those entries back each frame and return early when the first lookup finds nothing. Both
 * per-frame methods keep state in the same keys on the object ("on", "left", "lastleft", "xpos",
 * "pitch"). They use recent X positions to pick a facing, mirror the body and seats, and drive a
 * looping sound whose pitch and volume follow speed. When the vehicle is not being moved they also
 * apply friction and edge handling, and a change of facing re-runs the matching setup so the seat
 * layout follows the new direction.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Claunia.PropertyList;
using CocosSharp;
using CocosSharp_Extensions;
using ExtensionMethods;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using BriroVia;

namespace BriroVia {
internal partial class Animations {
	// Car
	public static void Car (ObjectView car)
	{
		// Parts come from the object's TempObject store; a missing first wheel means setup has not
		// registered the parts yet, so nothing is animated this frame.
		ObjectView wheel1 = (ObjectView)car.Object.TempObject ("wheel1");
		if (wheel1 == null)
			return;
		ObjectView wheel2 = (ObjectView)car.Object.TempObject ("wheel2");
		ObjectView seat1 = (ObjectView)car.Object.TempObject ("seat1");
		ObjectView seat2 = (ObjectView)car.Object.TempObject ("seat2");
		ObjectView seat3 = (ObjectView)car.Object.TempObject ("seat3");
		ObjectView seat4 = (ObjectView)car.Object.TempObject ("seat4");
		ObjectView carbags = (ObjectView)car.Object.TempObject ("carbags");
		ObjectView babyseat = (ObjectView)car.Object.TempObject ("babyseat");
		ObjectView dogseat = (ObjectView)car.Object.TempObject ("dogseat");
		ObjectView brakelight = (ObjectView)car.Object.TempObject ("brakelight");

		// Speed at entry, compared against the current speed when deciding the brake light.
		float lastx = Math.Abs (car.Object.Vector_x);

		bool on = car.Object.Bool ("on");
		// The engine counts as running whenever the first or third seat holds someone; the
		// ignition sound plays only on the off-to-on transition.
		if (seat1.Object.GetObjectOn ("seat") != null || seat3.Object.GetObjectOn ("seat") != null) {
			if (!on){
				car.Object.BoolValue ("on", true);
				car.RoomView.PlaySoundMustFinish ("car-ignition", true);
			}
			// arc4random()%2 is 0 or 1, so the offset is 0 or 0.4 points; the body is lifted by it
			// and the wheels lowered by the same amount so they counter the shake.
			float off = (Utils.arc4random()%2)/2.5f;
			car.Center = new CCPoint (car.Center.X, car.Object.Center.Y+off);
			wheel1.Center = new CCPoint (wheel1.Center.X,wheel1.Object.Center.Y-off);
			wheel2.Center = new CCPoint (wheel2.Center.X,wheel2.Object.Center.Y-off);
		} else {
			if (on)
				car.Object.BoolValue ("on", false);
		}

		// "xpos" is a history of X positions, newest first; it only exists as an array after a
		// setup has stored one.
		NSObject o = car.Object.ObjectValue ("xpos");
		NSArray a = null;
		if (o is NSArray) { // turn around when reaching destination
			a = (NSArray)o;
			a.Insert (0, NSObject.Wrap((int)car.Center.X));
			// Once an insert pushes the count past 30 the oldest entry is dropped, keeping 30
			// samples.
			if (a.Count > 30){
				a.RemoveAt(a.Count - 1);
				// switch direction
				int diffx = (int)car.Center.X - a [a.Count - 1].IntValue ();
				// Facing only changes while the object is being moved, and only for a drift larger
				// than 200 points in either direction.
				if (car.Object.Moving) {
					if (diffx > 200) {
						car.Object.BoolValue ("left", false);
					} else if (diffx < -200) {
						car.Object.BoolValue ("left", true);
					}
				}

			}
		}
		bool left = car.Object.Bool ("left");
		if (left) {
			// A negative ScaleX mirrors the body; ScaleY is set to its absolute value so the car
			// is never flipped upside down.
			car.ScaleX = -Math.Abs (car.ScaleX);
			car.ScaleY = -car.ScaleX;
			// Wheel angle is derived from X so the wheels roll with travel: X 1000 at scale 1
			// gives 1000 % 360 = 280 degrees, negated when facing left.
			wheel1.Rotation = wheel2.Rotation = -(int)(car.Center.X / car.ScaleY) % 360;
		} else {
			car.ScaleX = Math.Abs (car.ScaleX);
			wheel1.Rotation = wheel2.Rotation = (int)(car.Center.X / car.ScaleY) % 360;
			car.ScaleY = car.ScaleX;
		}
		// Align persons
		string dir = "right";
		string dir2 = "sitting-right";
		if (left) {
			dir = "left";
			dir2 = "sitting-left";
		}
		// Every seat view gets the direction string and the same mirroring as the body, with
		// ScaleY kept positive.
		foreach (ObjectView os in new List<ObjectView>{ seat1, seat2, seat3, seat4, babyseat, dogseat, carbags }) {
			os.Object.StringValue ("seat", dir);
			os.ScaleX = left ? -Math.Abs (os.ScaleX) : Math.Abs (os.ScaleX);
			os.ScaleY = Math.Abs (os.ScaleX);
			// A seat's first subview is its occupant; it switches to the matching sitting pose and
			// redraws.
			if (os.Subviews.Count > 0) {
				ObjectView ov = (ObjectView)os.Subviews [0];
				ov.Object.Position_state = dir2;
				ov.UpdateImage ();
			}

		}
		// Setup runs again only when facing differs from the last recorded facing, not every
		// frame.
		if (car.Object.Bool ("lastleft") != left) {
			car.Object.BoolValue("lastleft", left);
			Car_init (car);
		}
		
		// The four differences telescope to a[0] - a[4], the travel over the last four frames;
		// fewer than six samples leave it at zero.
		float pitch = 0;
		if (a != null && a.Count > 5) {
			for (int i = 1; i < 5; i++) {
				pitch += a [i - 1].IntValue () - a [i].IntValue ();
			}
		}
		FISound sound = car.RoomView.PlaySoundMustFinish ("car", true);
		float pitch1 = car.Object.Value ("pitch");
		sound.Loop = true;
		// Target pitch grows with speed: 100 points over four frames gives 100 / 50 + 1 = 3.
		float tmp = Math.Abs (pitch) / 50 + 1;
		// Stored pitch moves toward the target by 0.01 per frame, with a ±0.01 band around the
		// target where it holds still.
		if (pitch1 < tmp - 0.01) {
			pitch1 += 0.01f;
		} else if (pitch1 > tmp + 0.01) {
			pitch1 -= 0.01f;
		}
		car.Object.ValueValue ("pitch", pitch1);

		float gain = sound.Gain;
		// With the engine on, volume follows pitch minus 0.5 but may rise by at most 0.05 per
		// frame, while a drop applies at once.
		if (car.Object.Bool ("on")) {
			gain = pitch1 - 0.5f;
			if (gain > sound.Gain) {
				gain = sound.Gain + 0.05f;
			}
		} else {
			// With the engine off, volume fades by 0.01 per frame and pitch is pulled down with
			// it, so the loop winds down instead of cutting out.
			gain -= 0.01f;
			pitch1 = gain + 0.5f;
		}
		// Volume is clamped to the 0..1 range before it is applied.
		gain = Math.Min (gain, 1);
		gain = Math.Max (gain, 0);
		sound.Gain = gain;
		sound.Pitch = pitch1;

		// Brake light is hidden when speed grew since entry or is below 0.1; it is set again after
		// friction when the car is not being moved.
		brakelight.Hidden = Math.Abs (car.Object.Vector_x) > lastx || Math.Abs (car.Object.Vector_x) < 0.1;

		// While the object is being moved, physics and edge handling below are skipped.
		if (car.Object.Moving)
			return;

		// Depth uses the bottom edge (center plus half the scaled height), so a car lower on
		// screen draws in front; ZPosition scales it by 200.
		car.Object.Z = car.Object.Center.Y + (car.Object.Height * car.ScaleY / 2);
		car.Layer.ZPosition = 200 * (int)car.Object.Z;
		bool remove = false;
		// Frame time is expressed in 0.02-second steps so friction is frame-rate independent: an
		// interval of 0.04 gives n = 2 and a factor of 0.95² ≈ 0.90.
		double n = Animator.Interval() / 0.02;
		float decrement = 0.95f;
		bool returned = false;

		// Past the left edge: when a room lies further left and the car is at full scale, only a
		// fast leftward drift far out (X below -500) is halted.
		if (car.Object.Center.X < 0) {
			if (car.ScaleY > 0.99 && DHHouse.SharedDHHouse ().GetRoomAlongRightUp (car.Object.Room, -1) != null) {
				if (remove) {
					
					car.Object.Room.MoveObjectToRoom(car.Object, DHHouse.SharedDHHouse ().GetRoomAlongRightUp (car.Object.Room, -1));
					car.Object.Center = new CCPoint (car.Object.Room.Width,car.Object.Center.Y);
					car.UserInteractionEnabled = false;
					Animator.SharedAnimator.StopAnimatingRecursive (car);
					DHView.Animate(0.5, 0, UIViewAnimationOption.CurveEaseInOut, ()=>{
						car.Center = new CCPoint(car.Center.X+15*car.Object.Vector_x, car.Center.Y);
						car.Alpha = 0;
					}, (bool f)=>{
						car.RemoveFromSuperview();
					});
					return;
				} else 
				if (car.Object.Vector_x < -1 && car.Center.X < -500)
					car.Object.Vector_x = 0;
			} else {
				// With no room beyond, a car still heading out brakes harder; once it has come to
				// rest it is kicked back in at speed 6.
				if (car.Object.Vector_x < 0) {
					returned = true;
				}
				if (car.Object.Vector_x >= 0)
					car.Object.Vector_x = 6;
			}
		}
		// Past the right edge the same rules apply mirrored: a stop beyond X 1524 when a room lies
		// to the right, otherwise braking and a return at speed -6.
		if (car.Object.Center.X > car.Object.Room.Width) {
			if (DHHouse.SharedDHHouse ().GetRoomAlongRightUp (car.Object.Room, 1) != null) {
				if (remove) {
					car.Object.Room.MoveObjectToRoom(car.Object, DHHouse.SharedDHHouse().GetRoomAlongRightUp (car.Object.Room, 1));
					car.Object.Center = new CCPoint(0, car.Object.Center.Y);
					car.UserInteractionEnabled = false;
					Animator.SharedAnimator.StopAnimatingRecursive (car);
					DHView.Animate(0.5, 0, UIViewAnimationOption.CurveEaseInOut, ()=>{
						car.Center = new CCPoint(car.Center.X+15*car.Object.Vector_x, car.Center.Y);
						car.Alpha = 0;
					}, (bool f)=>{
						car.RemoveFromSuperview();
					});
					return;
				} else
				if (car.Object.Vector_x > 1 && car.Center.X > 1536 - 12)
					car.Object.Vector_x = 0;
			} else {
				if (car.Object.Vector_x > 0) {
					returned = true;
				}
				if (car.Object.Vector_x <= 0)
					car.Object.Vector_x = -6;
			}
		}

		if (returned) {
			// Stronger friction while braking at an edge: 0.8 per step instead of 0.95.
			decrement = 0.8f; // car brakes
		}
		car.Object.Vector_x = car.Object.Vector_x * (float)Math.Pow (decrement, n);
		// Speeds below 0.01 snap to zero so the decay ends and the rest checks at the edges can
		// fire.
		if (Math.Abs (car.Object.Vector_x) < 0.01) {
			car.Object.Vector_x = 0;
		}
		// Model position advances by the velocity and the view follows in X only, leaving the
		// jitter-adjusted Y from above intact.
		car.Object.Center = new CCPoint (car.Object.Center.X + car.Object.Vector_x, car.Object.Center.Y);
		car.Center = new CCPoint (car.Object.Center.X,car.Center.Y);
		// After friction the brake light shows whenever the car is still moving at 0.1 or more.
		brakelight.Hidden = Math.Abs (car.Object.Vector_x)  < 0.1;
	}

	// Ambulance
	public static void Ambulance_init(ObjectView car) {
		// When DHHouse.AppPresentSynced returns false for this key, the view is removed and no
		// setup happens.
		if (!DHHouse.AppPresentSynced ("mybriroviahospital", false)) {
			car.RemoveFromSuperview ();
			return;
		}
		// First-time setup, detected by seat1 not yet registered: the position history is created
		// or emptied so old samples cannot trigger a turn.
		if (car.Object.TempObject("seat1") == null) {
			NSObject o = car.Object.ObjectValue ("xpos");
			if (o is NSNull) {
				o = new NSArray(51);
				car.Object.ObjectValue("xpos", o);
			} else {
				((NSArray)o).Clear();
			}
			// Objects placed below Y 500 are reset to full scale, both in the stored value and on
			// the view.
			if (car.Object.Center.Y > 500) {
				car.Object.ValueValue ("scale", 1);
				car.Scale = 1;
			}
		}
		// The siren loop is started muted; Ambulance fades it in once the siren flag is set.
		FISound sound = car.RoomView.PlaySoundMustFinish ("siren", true);
		sound.Gain = 0f;

		ObjectView ambulanceview = null; 
		// The child named "ambulance view" is centered horizontally at the top of the ambulance
		// and clips its contents, so seats moved into it are cut to its bounds.
		foreach (ObjectView sv in car.Subviews) {
			if (sv != null && sv.Object.Name.IsEqualToString("ambulance view")) {
				sv.Object.Center = new CCPoint (car.Object.Width / 2, sv.Object.Height / 2);
				ambulanceview = sv;
				sv.Center = sv.Object.Center;
				sv.ClipsToBounds = true;
			}
		}
		// Iterates over a copy because seats are reparented into the ambulance view during the
		// loop.
		foreach (DHView h in new List<DHView>(car.AllSubViews)) {
			if (h is ObjectView) {
				ObjectView o = h as ObjectView;
				// Each named part is placed at a fixed offset inside the ambulance; the keys
				// stored here are the ones Ambulance and Car look up every frame.
				if (o.Object.Name.IsEqualToString ("ambulance seat 1")) {
					o.Object.Center = new CCPoint (360, 260);
					o.Center = o.Object.Center;
					car.Object.TempObject ("seat1", o);
					o.Scale = 0.9f;
					o.Layer.ZPosition = 190;
					// Seats are moved into the clipping ambulance view; the bed, blanket and bags
					// stay where they are.
					ambulanceview.AddSubview (o);
				} else
				if (o.Object.Name.IsEqualToString ("ambulance seat 3")) {
					o.Object.Center = new CCPoint (405, 215);
					o.Center = o.Object.Center;
					car.Object.TempObject ("seat3", o);
					o.Scale = 0.8f;
					o.Layer.ZPosition = 170;
					ambulanceview.AddSubview (o);
				} else
				if (o.Object.Name.IsEqualToString ("ambulance sleep hover")) {
					o.Object.Center = new CCPoint (210, 167);
					o.Center = o.Object.Center;
					car.Object.TempObject ("bed", o);
					o.ScaleY = 0.7f;
					// The bed is drawn mirrored and shrunk to 70 percent.
					o.ScaleX = -0.7f;
					o.Layer.ZPosition = 170;
				} else
				if (o.Object.Name.IsEqualToString ("ambulance blanket")) {
					o.Object.Center = new CCPoint (222, 160);
					o.Center = o.Object.Center;
					car.Object.TempObject ("blanket", o);
					o.Layer.ZPosition = 180;
				} else
				if (o.Object.Name.IsEqualToString ("ambulance bags")) {
					o.Object.Center = new CCPoint (170, 100);
					o.Center = o.Object.Center;
					car.Object.TempObject ("carbags", o);
					o.Scale = 0.85f;
					o.Layer.ZPosition = 181;
				} else
				if (o.Object.Name.IsEqualToString ("ambulance wheel 1")) {
					o.Object.Center = new CCPoint (98, 301);
					o.Center = o.Object.Center;
					car.Object.TempObject ("wheel1", o);
					// Wheels, fuel tank, brake light and flares sit at 800000 or just above, well
					// over the seats and bed, with the siren switches highest at 800800.
					o.Layer.ZPosition = 1000 * 800;
				} else
				if (o.Object.Name.IsEqualToString ("ambulance wheel 2")) {
					o.Object.Center = new CCPoint (440, 305);
					o.Center = o.Object.Center;
					car.Object.TempObject ("wheel2", o);
					o.Layer.ZPosition = 1000 * 800;
				} else
				if (o.Object.Name.IsEqualToString ("fuel tank")) {
					o.Object.Center = new CCPoint (65, 127);
					o.Center = o.Object.Center;
					o.Layer.ZPosition = 1000 * 800;
				} else
				if (o.Object.Name.IsEqualToString ("car horn")) {
					o.Object.Center = new CCPoint (375, 120);
					o.Center = o.Object.Center;
				} else
				if (o.Object.Name.IsEqualToString ("brake light")) {
					o.Object.Center = new CCPoint (34, 110);
					o.Center = o.Object.Center;
					o.Layer.ZPosition = 1000 * 800;
					car.Object.TempObject ("brakelight", o);
				}
				else
				if (o.Object.Name.IsEqualToString ("flare1")) {
					o.Object.Center = new CCPoint (375, 41);
					o.Center = o.Object.Center;
					o.Layer.ZPosition = 1000 * 800 + 200;
					car.Object.TempObject ("flare1", o);
					o.Scale = 1.5f;
				}
				else
				if (o.Object.Name.IsEqualToString ("flare2")) {
					o.Object.Center = new CCPoint (406, 21);
					o.Center = o.Object.Center;
					o.Layer.ZPosition = 1000 * 800;
					car.Object.TempObject ("flare2", o);
					o.Scale = 1.5f;
				}
				else
				if (o.Object.Name.IsEqualToString ("flare3")) {
					o.Object.Center = new CCPoint (128, 41);
					o.Center = o.Object.Center;
					o.Layer.ZPosition = 1000 * 800;
					car.Object.TempObject ("flare3", o);
				} 
				else
				if (o.Object.Name.IsEqualToString ("flare4")) {
					o.Object.Center = new CCPoint (315, 39);
					o.Center = o.Object.Center;
					o.Layer.ZPosition = 1000 * 800;
					car.Object.TempObject ("flare4", o);
				} 
				else
				if (o.Object.Name.IsEqualToString ("flare5")) {
					o.Object.Center = new CCPoint (410, 60);
					o.Center = o.Object.Center;
					o.Layer.ZPosition = 1000 * 800+400;
					car.Object.TempObject ("flare5", o);
					o.Scale = 0.8f;
				}else
				if (o.Object.Name.IsEqualToString ("flare6")) {
					o.Object.Center = new CCPoint (426, 46);
					o.Center = o.Object.Center;
					o.Layer.ZPosition = 1000 * 800 + 200;
					car.Object.TempObject ("flare6", o);
					o.Scale = 0.8f;
				}else
				if (o.Object.Name.IsEqualToString ("flare7")) {
					o.Object.Center = new CCPoint (156, 38);
					o.Center = o.Object.Center;
					o.Layer.ZPosition = 1000 * 800 + 200;
					car.Object.TempObject ("flare7", o);
				}else
				if (o.Object.Name.IsEqualToString ("flare8")) {
					o.Object.Center = new CCPoint (294, 40);
					o.Center = o.Object.Center;
					o.Layer.ZPosition = 1000 * 800 + 200;
					car.Object.TempObject ("flare8", o);
				}else
				if (o.Object.Name.IsEqualToString ("siren switch front")) {
					o.Object.Center = new CCPoint (345, 40);
					o.Center = o.Object.Center;
					o.Layer.ZPosition = 1000 * 800 + 800;
				}else
				if (o.Object.Name.IsEqualToString ("siren switch back")) {
					o.Object.Center = new CCPoint (140, 40);
					o.Center = o.Object.Center;
					o.Layer.ZPosition = 1000 * 800 + 800;
				}
			}
		}
		// When facing left, seat1 and seat3 swap position, scale and depth. Positions are reset
		// above on every run, so repeated runs do not pile up swaps.
		if (car.Object.Bool ("left")) {
			ObjectView newtop = (ObjectView)car.Object.TempObject ("seat1");
			ObjectView newbottom = (ObjectView)car.Object.TempObject ("seat3");
			float z = newtop.Layer.ZPosition;
			CCPoint pos = newtop.Center;
			float scale = newtop.Scale;
			newtop.Center = newbottom.Center;
			newtop.Scale = newbottom.Scale;
			newtop.Layer.ZPosition = newbottom.Layer.ZPosition;
			newbottom.Center = pos;
			newbottom.Layer.ZPosition = (int)z;
			newbottom.Scale = scale;

		}
	}
	/// <summary>
	/// Flips the "siren" flag on the object holding the switch; Ambulance reads that flag each
	/// frame for flares and sound.
	/// </summary>
	public static void Toggle_siren (ObjectView siren)
	{
		DHObject car = siren.Object.held_by;
		car.BoolValue ("siren", !car.Bool ("siren"));
	}

	public static void MPC_ambulanceXXX (ObjectView car)
	{
		FISound sound = car.RoomView.PlaySoundMustFinish ("siren", true);
		sound.Pitch = (float)car.Object.Value ("pitch");
		sound.Loop = true;
		float gain = sound.Gain;
		if (car.Object.Bool ("siren")) {
			gain = sound.Pitch - 0.5f;
			if (gain > sound.Gain) {
				gain = sound.Gain + 0.05f;
			}
		} else {
			gain -= 0.01f;
			sound.Pitch = (float)(gain + 0.5);
		}
		gain = Math.Min (gain, 1);
		gain = Math.Max (gain, 0);
		sound.Gain = gain;
	}
	public static void Ambulance (ObjectView car)
	{
		// Bed and blanket come from setup; a missing bed means setup has not run, so the frame is
		// skipped.
		ObjectView blanket = (ObjectView)car.Object.TempObject ("blanket");
		ObjectView sleephover = (ObjectView)car.Object.TempObject ("bed");

		if (sleephover == null)
			return;
		
		DHObject person = null;
		if (sleephover is ObjectView) {
			person = sleephover.Object.GetObjectOn ("ambulance");
		}
		// The blanket shows only when someone lies on the bed and that person is not of type
		// "baby".
		blanket.Hidden = (person == null || person.PersonType.IsEqualToString ("baby"));

		ObjectView flare1 = (ObjectView)car.Object.TempObject ("flare1");
		ObjectView flare2 = (ObjectView)car.Object.TempObject ("flare2");
		ObjectView flare3 = (ObjectView)car.Object.TempObject ("flare3");
		ObjectView flare4 = (ObjectView)car.Object.TempObject ("flare4");
		ObjectView flare5 = (ObjectView)car.Object.TempObject ("flare5");
		ObjectView flare6 = (ObjectView)car.Object.TempObject ("flare6");
		ObjectView flare7 = (ObjectView)car.Object.TempObject ("flare7");
		ObjectView flare8 = (ObjectView)car.Object.TempObject ("flare8");

		if (car.Object.Bool ("siren")) {
			DateTime now = System.DateTime.Now;
			// Ticks are 100-nanosecond units, so t is seconds and t * 20 counts steps at 20 per
			// second.
			double t = now.Ticks / 10000000.0;
			ulong k = (ulong)(t * 20);
			// Each flare pair blinks in opposite halves of a 20-step cycle, lit only on even
			// steps: k % 20 = 4 lights flare1 and hides flare2, 14 does the reverse, and 10 lights
			// both.
			flare1.Hidden = (k % 20 > 10 || k % 2 != 0);
			flare2.Hidden = (k % 20 < 10 || k % 2 != 0);
			// The second group cycles at 16 steps per second (1.25 s per cycle) and the third at
			// 25 (0.8 s), so the groups drift against each other.
			k = (ulong)(t * 16);
			flare3.Hidden = (k % 20 > 10 || k % 2 != 0);
			flare4.Hidden = flare3.Hidden;
			flare7.Hidden = (k % 20 < 10 || k % 2 != 0);
			flare8.Hidden = flare7.Hidden;
			k = (ulong)(t * 25);
			flare5.Hidden = (k % 20 > 10 || k % 2 != 0);
			flare6.Hidden = (k % 20 < 10 || k % 2 != 0);

			Bother_dog (car);

		} else {
			// With the siren off every flare is hidden.
			flare1.Hidden = true;
			flare2.Hidden = true;
			flare3.Hidden = true;
			flare4.Hidden = true;
			flare5.Hidden = true;
			flare6.Hidden = true;
			flare7.Hidden = true;
			flare8.Hidden = true;
		}

		ObjectView wheel1 = (ObjectView)car.Object.TempObject ("wheel1");
		ObjectView wheel2 = (ObjectView)car.Object.TempObject ("wheel2");
		ObjectView seat1 = (ObjectView)car.Object.TempObject ("seat1");
		ObjectView seat2 = (ObjectView)car.Object.TempObject ("seat3");

		float lastx = Math.Abs (car.Object.Vector_x);

		bool on = car.Object.Bool ("on");
		// Boarding either seat switches engine and siren on together; emptying both seats switches
		// both off.
		if (seat1.Object.GetObjectOn ("seat") != null || seat2.Object.GetObjectOn ("seat") != null) {
			if (!on) {
				car.Object.BoolValue ("on", true);
				car.Object.BoolValue ("siren", true);
				car.RoomView.PlaySoundMustFinish ("car-ignition", true);
			}
			float off = (Utils.arc4random () % 2) / 2.5f;
			car.Center = new CCPoint (car.Center.X, car.Object.Center.Y + off);
			wheel1.Center = new CCPoint (wheel1.Center.X, wheel1.Object.Center.Y - off);
			wheel2.Center = new CCPoint (wheel2.Center.X, wheel2.Object.Center.Y - off);
		} else {
			if (on) {
				car.Object.BoolValue ("on", false);
				car.Object.BoolValue ("siren", false);
			}
		}

		NSObject o = car.Object.ObjectValue ("xpos");
		NSArray a = null;
		// Same 30-sample position history and 200-point turn rule as in Car.
		if (o is NSArray) { // turn around when reaching destination
			a = (NSArray)o;
			a.Insert (0, NSObject.Wrap((int)car.Center.X));
			if (a.Count > 30){
				a.RemoveAt(a.Count - 1);
				// switch direction
				int diffx = (int)car.Center.X - a [a.Count - 1].IntValue ();
				if (car.Object.Moving) {
					if (diffx > 200) {
						car.Object.BoolValue ("left", false);
					} else if (diffx < -200) {
						car.Object.BoolValue ("left", true);
					}
				}
			}
		}
		bool left = car.Object.Bool ("left");
		if (left) {
			car.ScaleX = -Math.Abs (car.ScaleX);
			car.ScaleY = -car.ScaleX;
			// Wheels turn 1.2 times slower per point of travel than the car's.
			wheel1.Rotation = wheel2.Rotation = -(int)(car.Center.X / 1.2 / car.ScaleY) % 360;
		} else {
			car.ScaleX = Math.Abs (car.ScaleX);
			car.ScaleY = car.ScaleX;
			wheel1.Rotation = wheel2.Rotation = (int)(car.Center.X / 1.2 / car.ScaleY) % 360;
		}
		// Align persons
		string dir = "right";
		string dir2 = "sitting-right";
		if (left) {
			dir = "left";
			dir2 = "sitting-left";
		}
		foreach (ObjectView os in new List<ObjectView>{ seat1, seat2}) {
			os.Object.StringValue ("seat", dir);
			os.ScaleX = left ? -Math.Abs (os.ScaleX) : Math.Abs (os.ScaleX);
			os.ScaleY = Math.Abs (os.ScaleX);
			if (os.Subviews.Count > 0) {
				ObjectView ov = (ObjectView)os.Subviews [0];
				ov.Object.Position_state = dir2;
				ov.UpdateImage ();
			}
		}
		// A facing change re-runs Ambulance_init, which swaps the front and back seats.
		if (car.Object.Bool ("lastleft") != left) {
			car.Object.BoolValue("lastleft", left);
			Ambulance_init (car);
		}
		
		float pitch = 0;
		if (a != null && a.Count > 5) {
			for (int i = 1; i < 5; i++) {
				pitch += a [i - 1].IntValue () - a [i].IntValue ();
			}
		}
		FISound sound = car.RoomView.PlaySoundMustFinish ("siren", true);
		float pitch1 = car.Object.Value ("pitch");
		sound.Loop = true;
		// The siren pitch reacts ten times less to speed than the car engine: 100 points over four
		// frames gives 1.2.
		float tmp = Math.Abs (pitch) / 500 + 1;
		// With no band around the target, the pitch keeps stepping 0.01 either side of it.
		if (pitch1 < tmp) {
			pitch1 += 0.01f;
		} else if (pitch1 > tmp) {
			pitch1 -= 0.01f;
		}
		float gain = sound.Gain;
		// Volume follows the siren flag rather than the engine, with the same limited rise, 0.01
		// fade and 0..1 clamp as in Car.
		if (car.Object.Bool ("siren")) {
			gain = pitch1 - 0.5f;
			if (gain > sound.Gain) {
				gain = sound.Gain + 0.05f;
			}
		} else {
			gain -= 0.01f;
			pitch1 = gain + 0.5f;
		}
		gain = Math.Min (gain, 1);
		gain = Math.Max (gain, 0);
		sound.Gain = gain;
		sound.Pitch = pitch1;
		// Pitch is stored after the fade step, so a fading siren keeps its lowered pitch for the
		// next frame.
		car.Object.ValueValue ("pitch", pitch1);

		// The physics below matches Car's, but there is no brake light here.
		if (car.Object.Moving)
			return;

		car.Object.Z = car.Object.Center.Y + (car.Object.Height * car.ScaleY / 2);
		car.Layer.ZPosition = 200 * (int)car.Object.Z;
		bool remove = false;
		double n = Animator.Interval() / 0.02;
		float decrement = 0.95f;
		bool returned = false;

		if (car.Object.Center.X < 0 ) {
			if (car.ScaleY > 0.99 && DHHouse.SharedDHHouse ().GetRoomAlongRightUp (car.Object.Room, -1) != null) {
				if (remove)
				{
					car.Object.Room.MoveObjectToRoom(car.Object, DHHouse.SharedDHHouse().GetRoomAlongRightUp (car.Object.Room, -1));
					car.Object.Center = new CCPoint (car.Object.Room.Width,car.Object.Center.Y);
					car.UserInteractionEnabled = false;
					Animator.SharedAnimator.StopAnimatingRecursive (car);
					DHView.Animate(0.5, 0, UIViewAnimationOption.CurveEaseInOut, ()=>{
						car.Center = new CCPoint(car.Center.X+15*car.Object.Vector_x, car.Center.Y);
						car.Alpha = 0;
					}, (bool f)=>{
						car.RoomView.StopSound("siren");
						car.RemoveFromSuperview();
					});
					return;
				}
				else
				if (car.Object.Vector_x < -1 && car.Center.X < -500)
					car.Object.Vector_x = 0;
			} else {
				if (car.Object.Vector_x < 0) {
					returned = true;
				}
				if (car.Object.Vector_x >= 0)
					car.Object.Vector_x = 6;
			}
		}
		if (car.Object.Center.X > car.Object.Room.Width) {
			if (DHHouse.SharedDHHouse ().GetRoomAlongRightUp (car.Object.Room, 1) != null) {
				if (remove){
					car.Object.Room.MoveObjectToRoom(car.Object, DHHouse.SharedDHHouse().GetRoomAlongRightUp (car.Object.Room, 1));
					car.Object.Center = new CCPoint(0, car.Object.Center.Y);
					car.UserInteractionEnabled = false;
					Animator.SharedAnimator.StopAnimatingRecursive (car);
					DHView.Animate(0.5, 0, UIViewAnimationOption.CurveEaseInOut, ()=>{
						car.Center = new CCPoint(car.Center.X+15*car.Object.Vector_x, car.Center.Y);
						car.Alpha = 0;
					}, (bool f)=>{
						car.RoomView.StopSound("siren");
						car.RemoveFromSuperview();
					});
					return;
				}
				else
				if (car.Object.Vector_x > 1 && car.Center.X > 1536 - 12)
					car.Object.Vector_x = 0;
			} else {
				if (car.Object.Vector_x > 0) {
					returned = true;
				}
				if (car.Object.Vector_x <= 0)
					car.Object.Vector_x = -6;
			}
		}

		if (returned) {
			decrement = 0.8f; // car brakes
		}
		car.Object.Vector_x = car.Object.Vector_x * (float)Math.Pow (decrement, n);
		if (Math.Abs (car.Object.Vector_x) < 0.01) {
			car.Object.Vector_x = 0;
		}
		car.Object.Center = new CCPoint (car.Object.Center.X + car.Object.Vector_x, car.Object.Center.Y);
		car.Center = new CCPoint (car.Object.Center.X,car.Center.Y);
	}
	public static void Exhaust_init (ObjectView view)
	{
		// The emitter covers an area three times the screen width around the view, and particles
		// start from its center.
		ParticleEmitter pe = new ParticleEmitter (CGRect.Make (-1024, -768, 3072, 1768));
		view.AddSubview (pe);
		pe.StartAtParticle (new CCPoint (1024, 768), typeof(ExhaustSmokeParticle), 5, 0.4f, null, null);
		// Stopped right after starting, so it stays set up but idle until restarted.
		pe.Stop ();
		// The objects with UIDs "car" and "ambulance" are each passed to FindVehicleView along
		// with this view.
		DHObject o = DHHouse.GetObjectWithUID("car");
		FindVehicleView (o, view);
		o = DHHouse.GetObjectWithUID("ambulance");
		FindVehicleView (o, view);
	}
}
}
