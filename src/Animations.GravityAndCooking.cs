/*
 * Per-frame animation routines for room objects: falling and landing, wheelchair layout and
 * pushing, bunk blanket masking, heat decay, beaker chemistry and smoke puffs. Gravity keeps the
 * model Center at its start position while it looks up the surface below, and then moves it once
 * at the end from Vector_x and Vector_y scaled to frame time. Gravity then copies the result to
 * the view and tells the room about moved surfaces. State that must last between frames is kept in
 * the object's keyed values ("onsurface", "heat", "heating", "full", "chem-rule", "chem-timer",
 * the slurp values), not in fields. Beaker runs Cook first and reads the heat that Cook stores,
 * and it calls CreateSmokePuff to spawn drifting smoke objects.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Claunia.PropertyList;
using Microsoft.Xna.Framework;
using CocosSharp;
using ExtensionMethods;

namespace BriroVia
{
	// Miscellaneous animations to run after each frame    
	partial class Animations
	{
		// Default gravity
		// The 'ObjectView' is usually the sender of Animator.AddTarget(), but could be one of subviews 
		public static void Gravity(ObjectView objectView)
		{
			var thisObject = objectView.Object;

			// The wheel and wheelchair views stay null unless the object is a wheelchair, and
			// later code reads them only under the same wheelchair check.
			ObjectView frontwheelview = null;

			ObjectView backwheelview = null;

			ObjectView wheelchairview = null;

			// Set only when a person pushes the chair forward this frame; it gates the hand-off to
			// a neighbouring room at the room edges.
			bool pushedoff = false;

			if (objectView.Object.IsType("wheelchair"))
			{
				wheelchairview = objectView;

				var seat = wheelchairview.Object.GetObjectOn("seat");

				ObjectView personview = null;

				// Sorts the chair's subviews into the seat occupant, the front wheel and the back
				// wheel by matching the seat object and the wheel names.
				foreach (ObjectView view in wheelchairview.Subviews) {
					if (view != null) {
						if (view.Object == seat) {
							personview = view;
						} else if (view.Object.Name.Equals("wheelchair wheel")) {
							frontwheelview = view;
						} else if (view.Object.Name.Equals("wheelchair wheel back")) {
							backwheelview = view;
						}
					}
				}

				if (personview != null) {
					personview.Object.Position_state = "sitting-" + wheelchairview.Object.StringValue("seat");
					personview.UpdateImage();
				}

				// A zero Vector_x changes neither branch, so a chair that stops keeps the facing
				// it had last.
				if (wheelchairview.Object.Vector_x < 0) {
					wheelchairview.Object.State = "left";
				}
				if (wheelchairview.Object.Vector_x > 0) {
					wheelchairview.Object.State = "";
				}

				// An empty State means facing right: the seat sits at x 99 (124 for a boy or
				// girl), and the person tilts -12. The left branch mirrors these against Width, so
				// a chair 200 wide puts the seat at 101 and the front wheel at x 145.
				if (wheelchairview.Object.State.Equals("")) {
					wheelchairview.Object.StringValue("seat", "right");
					wheelchairview.Object.NumberValue("seatx", 99);

					if(seat != null){
						seat.Position_state = "sitting-right";
						personview.Rotation = -12;
						if(personview.Object.PersonType.Equals("boy") || personview.Object.PersonType.Equals("girl")){
							wheelchairview.Object.NumberValue("seatx", 124);
						}
					}

					frontwheelview.Object.Center = new CCPoint(55, 131);
					backwheelview.Object.Center = new CCPoint(89, 102);
				} else {
					wheelchairview.Object.StringValue("seat", "left");
					wheelchairview.Object.NumberValue("seatx", wheelchairview.Object.Width - 99);

					if(seat != null){
						seat.Position_state = "sitting-left";
						if(personview.Object.PersonType.Equals("boy") || personview.Object.PersonType.Equals("girl")){
							wheelchairview.Object.NumberValue("seatx", wheelchairview.Object.Width - 124);
						}
						personview.Rotation = 12;
					}

					frontwheelview.Object.Center = new CCPoint(wheelchairview.Object.Width - 55, 131);
					backwheelview.Object.Center = new CCPoint(wheelchairview.Object.Width - 89, 102);
				}

				if(personview != null){
					// Only the person's X follows the seat; its Y is kept. The view centre is then
					// copied from the model.
					personview.Object.Center = new CCPoint((float)wheelchairview.Object.NumberValue("seatx"), personview.Object.Center.Y);
					personview.Center = personview.Object.Center;
					personview.UpdateImage();
					personview.Layer.ZPosition = 0;
				}

				wheelchairview.UpdateImage();

				frontwheelview.Center = frontwheelview.Object.Center;
				backwheelview.Center = backwheelview.Object.Center;

				// The back wheel is drawn smaller and behind the chair (-10), and the front wheel
				// in front of everything (1000), to give some depth.
				backwheelview.Scale = .85f;
				backwheelview.Layer.ZPosition = -10;
				frontwheelview.Layer.ZPosition = 1000;



				// Checks other people taller than 100, excluding pets, that overlap the chair.
				// objcenter and otherviewcenter are bottom edges. They count as level with the
				// chair when the chair's bottom is less than 80 below the person's and the
				// person's bottom is less than depth below the chair's. For example, bottoms of
				// 500 and 450 give 50 < 80 and -50 < 27, so the person is in range.
				foreach (ObjectView view in objectView.superview.Subviews) {
					if (view != objectView && view.Object.Height > 100 && view.Object.IsType("person") && !view.Object.IsType("pet") && view.IntersectsWith(objectView)) {
						float objcenter = (objectView.Frame.origin.Y + objectView.Frame.size.Height);

						float otherviewcenter = view.Frame.origin.Y + view.Frame.size.Height;

						int depth = (int)view.Object.NumberValue("depth");
						int allowed = 80; //80
						// A missing or zero "depth" value falls back to 27.
						if (depth == 0){
							depth = 27;
						}

						if (objcenter - otherviewcenter < allowed && otherviewcenter - objcenter < depth) {
							
							// Facing right with the chair's left edge past the person's horizontal
							// middle means the person is behind the chair.
							if (wheelchairview.Object.State.Equals("") && objectView.Frame.origin.X > view.Frame.origin.X + (view.Frame.size.Width / 2)) {
								// An immovable person reverses and halves leftward speed, so a
								// Vector_x of -4 becomes 2.
								if (!view.Object.Movable && thisObject.Vector_x < 0) {
									thisObject.Vector_x = (-0.5f) * thisObject.Vector_x;
								}

								// A person moving right faster than the chair launches it at 1.5
								// times the person's speed: person 4 and chair 2 give the chair 6,
								// and pushedoff is set.
								if (view.Object.Vector_x >= 0 && thisObject.Vector_x >= 0 && thisObject.Vector_x < view.Object.Vector_x * 0.9) {
									thisObject.Vector_x = view.Object.Vector_x * 1.5f;
									pushedoff = true;
								}

								// A chair rolling left into a person moving right gets a 4:1
								// weighted average: chair -5 and person 5 give (-20 + 5) / 5 = -3.
								if (view.Object.Vector_x >= 0 && thisObject.Vector_x < 0) {
									thisObject.Vector_x = (4 * thisObject.Vector_x + view.Object.Vector_x) / 5;
								}
							}

							// Mirror of the block above for a left-facing chair with the person to
							// its right. Here the immovable check runs last, after the push and
							// the blend.
							if (wheelchairview.Object.State.Equals("left") && objectView.Frame.origin.X + (objectView.Frame.size.Width / 2) < view.Frame.origin.X) {
								if (view.Object.Vector_x <= 0 && thisObject.Vector_x <= 0 && thisObject.Vector_x > view.Object.Vector_x * 0.9) {
									thisObject.Vector_x = view.Object.Vector_x * 1.5f;
									pushedoff = true;
								}

								if (view.Object.Vector_x <= 0 && thisObject.Vector_x > 0) {
									thisObject.Vector_x = (4 * thisObject.Vector_x + view.Object.Vector_x) / 5;
								}

								if (!view.Object.Movable && thisObject.Vector_x > 0) {
									thisObject.Vector_x = (-0.5f) * thisObject.Vector_x;
								}

							}
						}
					}
				}
			}

			// Don't even try if the object is... um...
			if (thisObject.Moving || thisObject.held || thisObject.Hidden) {
				// The wheelchair layout above still runs while the object is moving, held or
				// hidden. Only the physics below is skipped.
				return;
			}

			// The ratio of the real frame interval to about one sixtieth of a second: 1 at 60 fps
			// and about 2 at 30 fps. Decay and motion below use it so their per-second effect
			// stays much the same at any frame rate.
			double aFrameCoefficient = Animator.Interval() / .01666666753590107;

			if (objectView.Object.IsType("wheelchair")) {
				// Wheel rotation is the chair's X taken mod 360, so the wheels turn in step with
				// the distance rolled.
				frontwheelview.Rotation = ((int)(wheelchairview.Center.X) % 360);
				backwheelview.Rotation = ((int)(wheelchairview.Center.X) % 360);
			}

			// MoveToSurface moves the object itself. The start position is saved so the object can
			// be restored before the real motion step at the end.
			CCPoint originalCenter = thisObject.Center;

			// For a wheelchair the surface lookup starts 30 units higher (Y grows downward here),
			// and the ground found is shifted back down by 30.
			if (objectView.Object.IsType("wheelchair")) {
				thisObject.Center = new CCPoint(thisObject.Center.X, thisObject.Center.Y - 30);
			}
			DHObject surface = thisObject.MoveToSurface();
			if (objectView.Object.IsType("wheelchair")) {
				thisObject.Center = new CCPoint(thisObject.Center.X, thisObject.Center.Y + 30);
			}

			// After MoveToSurface, Center.Y is the resting Y for this object. Larger Y is lower:
			// the object lands when Y + Vector_y reaches this value.
			float groundHeight = thisObject.Center.Y;
			float yourHomeGround = (float)thisObject.NumberValue("ground_point");

			// A product that already rests on a surface, but whose computed ground lies above it,
			// is left where it was, and the rest of the frame is skipped.
			if (groundHeight < originalCenter.Y && thisObject.BoolValue("onsurface") && thisObject.IsType("product")) {
				// If anything in your home falls, let's put it back on the floor 
				thisObject.Center = originalCenter;
				return;
			}

			// Apply limited perspective only to NON-WALL surfaces
			float scale = 1;

			// Perspective applies only when the surface below defines a non-zero
			// "perspective_scale_top".
			if (surface != null && surface.NumberValue("perspective_scale_top") != 0) {
				var wallZ = objectView.RoomView.GetWallZatPoint(objectView.Center);

				// An airborne object behind a wall (Z below wallZ + 2) is put onto the wall's
				// surface, grounded 3 below it, and given Z = wallZ + 2. Its layer depth is set to
				// Z × 200, as at the end of Gravity.
				if (thisObject.BoolValue("onsurface") == false && wallZ != 0 && thisObject.Z < wallZ + 2) {
					thisObject.MoveToSurface(wallZ);

					groundHeight = thisObject.Center.Y + 3;
					thisObject.Z = wallZ + 2;

					objectView.Layer.ZPosition = ((int)(thisObject.Z * 200));
				}

				float curved_scale = (float)surface.NumberValue("perspective_scale_top");
				float parallel_scale = (float)surface.NumberValue("perspective_scale_bottom");

				float front_edge = (surface.Center.Y - (surface.Height / 2));

				// Linear interpolation by depth across the surface. With top 0.8, bottom 1.0,
				// centre Y 300 and height 200, the front edge is 200, so Z 250 gives 0.8 + (50 /
				// 200) × 0.2 = 0.85.
				scale = curved_scale + ((thisObject.Z - front_edge) / surface.Height) * (parallel_scale - curved_scale);                              
			}

			objectView.Scale = scale;
			thisObject.NumberValue("scale", scale);


			// With no surface found, "ground_point" acts as a fallback floor when it lies lower
			// than the computed ground, and Z follows it.
			if (surface == null && yourHomeGround > 0 && yourHomeGround > groundHeight) {
				groundHeight = yourHomeGround;
				thisObject.Z = groundHeight;
			}

			// On a movable surface, Z is kept one above the surface so the object draws in front
			// of it.
			if (surface != null && surface.Movable) {
				thisObject.Z = surface.Z + 1;
			}

			// Put the object back so we can move it at the end of gravity 
			thisObject.Center = originalCenter;

			// Apply some friction (Air Resistance?) 
			thisObject.Vector_x = (float)(thisObject.Vector_x * Math.Pow(0.95, aFrameCoefficient));

			// It's at rest, lets stop it here 
			if (thisObject.Vector_x < .1 && thisObject.Vector_x > -.1) {
				// Speeds below 0.1 in either direction become zero so the object does not creep
				// forever.
				thisObject.Vector_x = 0f;
			}

			// Snaps a slow downward drift (0 to 2) that would end within 2 above the ground. For
			// example, ground 400, Y 399 and Vector_y 0.5 give 399.5, which lands at exactly 400.
			if (thisObject.Vector_y >= 0 && thisObject.Vector_y < 2 && thisObject.Center.Y + thisObject.Vector_y < groundHeight && thisObject.Center.Y + thisObject.Vector_y > groundHeight - 2) {
				thisObject.Vector_y = 0f;
				thisObject.Center = new CCPoint(thisObject.Center.X, groundHeight);
			}

			// Check if you're on the ground or not
			if ((thisObject.Center.Y + thisObject.Vector_y) >= groundHeight) {

				// Bounce 
				if (surface != null && surface.BoolValue("bouncy") && thisObject.Vector_y > 13f) {

					// Bounces only on a "bouncy" surface when falling faster than 13. A missing
					// "bounce_dampen" means 0.9, so Vector_y 20 becomes -18.
					float bounce_dampen = (float)surface.NumberValue("bounce_dampen");
					if (bounce_dampen == 0) {
						bounce_dampen = .9f;
					}

					thisObject.Vector_y = (-thisObject.Vector_y * bounce_dampen);
					// arc4random % 10 - 5 gives a random sideways kick from -5 to 4.
					thisObject.Vector_x = Utils.arc4random() % 10 - 5f;

					FISound sound = objectView.RoomView.PlaySoundMustFinish("boing");

					// Gain grows with speed (speed / 50), and pitch varies between 0.85 and 0.895.
					sound.Gain = (float)Math.Sqrt(thisObject.Vector_squared) / 50;
					sound.Pitch = .85f + (float)(Utils.arc4random() % 10) / 200;

					foreach (DHInteraction i in surface.Interactions) {
						if (i.Placing) {
							// A placing interaction names a public static method on Interactions,
							// found by its action with the first letter uppercased ("sit" gives
							// "Sit"). It is called with the object view and the surface's view.
							// Names with no such method are skipped.
							var mi = typeof(Interactions).GetMethod(i.Action.Substring(0, 1).ToUpper() + i.Action.Substring(1));

							if (mi != null) {
								mi.Invoke(null, new[]{ objectView, objectView.RoomView.FindObjectView(surface)});
							}
						}
					}

					objectView.Object.OnSurface = surface;
					// We didn't hit the ground, don't go through the other crap
				} else {


					// A landing without a bounce clamps the object to the ground, and Vector_y is
					// zeroed after it is read as the impact speed.
					thisObject.Center = new CCPoint(thisObject.Center.X, groundHeight);

					float impactSpeed = thisObject.Vector_y;
					thisObject.Vector_y = 0;

					// Only do falling stuff once when hitting the ground
					if (thisObject.BoolValue("onsurface") == false) {

						// Play the drop sound. 
						if (thisObject.StringValue("dropsound") != null && Math.Abs(impactSpeed) > 5) {
							// Plays the drop sound only for a set "dropsound" and an impact faster
							// than 5.
							objectView.PlayDropSound();
						}

						thisObject.BoolValue("onsurface", true);

						if (surface != null) {

							foreach (DHInteraction i in surface.Interactions) {
								if (i.Placing) {
									var mi = typeof(Interactions).GetMethod(i.Action.Substring(0, 1).ToUpper() + i.Action.Substring(1));

									if (mi != null) {

										// Here the placing method's return value is cast to bool.
										// If it returns true and the object is now held, Gravity
										// stops at once, telling the room first if the object is
										// itself a surface, and OnSurface is left unset.
										var result = (bool)mi.Invoke(null, new[]{ objectView, objectView.RoomView.FindObjectView(surface)});

										if (result) {
											/* if something calls this from enterroom */
											if (objectView.Object.held) {
												if (thisObject.Surface) {
													thisObject.Room.SurfaceMoved(thisObject);
												}
												return;
											}
										}
									}
								}
							}


							objectView.Object.OnSurface = surface;
						} else {
							objectView.Object.OnSurface = null;
						}
						
					}

				}

				// Ground friction is 0.8 per frame, or 0.98 for a wheelchair so it keeps rolling.
				// A non-zero "friction" value overrides both. This is applied on top of the air
				// friction above.
				float slowness;

				if (wheelchairview == null) {
					slowness = .8f;
				} else {
					slowness = .98f;
				}

				if (thisObject.NumberValue("friction") != 0) {
					slowness = (float)thisObject.NumberValue("friction");
				}

				thisObject.Vector_x = (float)(thisObject.Vector_x * Math.Pow(slowness, aFrameCoefficient));

			} else {

				// Airborne objects gain 1.3^coefficient of downward speed each frame: 1.3 at 60
				// fps and 1.69 at a coefficient of 2.
				thisObject.Vector_y = thisObject.Vector_y + (float)Math.Pow(1.3f, aFrameCoefficient);

				thisObject.BoolValue("onsurface", false);
				
				objectView.Object.OnSurface = null;
			}

			// Past the room's right edge: when a person pushed the object this frame, it moves
			// right, and a room exists along GetRoomAlongRightUp with a step of Room.Width / 1024
			// truncated (2 for a width of 2048), the view slides out and fades over one second and
			// is then removed.
			if (thisObject.Center.X + (thisObject.Width / 2) > thisObject.Room.Width) {
				if (pushedoff && thisObject.Vector_x > 0 && DHHouse.SharedDHHouse().GetRoomAlongRightUp(thisObject.Room, (int)(thisObject.Room.Width / 1024), 0) != null) {

					objectView.UserInteractionEnabled = false;

					Animator.SharedAnimator.StopAnimating(objectView);
					DHView.Animate(1, 0, UIViewAnimationOption.CurveEaseInOut, () => {
						objectView.Center = new CCPoint(thisObject.Room.Width + (thisObject.Width / 2), objectView.Center.Y);
						objectView.Alpha = 0;    
					}, (bool f) => {
						objectView.RemoveFromSuperview();
					});


					// The object moves to the neighbouring room at once, without waiting for the
					// slide, and its X is set to its own width.
					thisObject.Room.MoveObjectToRoom(thisObject, DHHouse.SharedDHHouse().GetRoomAlongRightUp(thisObject.Room, (int)(thisObject.Room.Width / 1024), 0));
					thisObject.Center = new CCPoint((thisObject.Width), thisObject.Center.Y);
					return;
				} else if (thisObject.Center.X > thisObject.Room.Width + 1) { // Half a pixel of insurance
					// Without a hand-off, an object more than 1 past the edge is pushed back by 3
					// per frame until it returns.
					thisObject.Vector_x -= 3;
				}
			}

			// Mirror of the right-edge case with a step of -1. After the move, X is set from
			// thisObject.Room.Width minus the object's width.
			if (thisObject.Center.X < (thisObject.Width / 2)) {
				if (pushedoff && thisObject.Vector_x < 0 && DHHouse.SharedDHHouse().GetRoomAlongRightUp(thisObject.Room, -1, 0) != null) {

					objectView.UserInteractionEnabled = false;


					Animator.SharedAnimator.StopAnimating(objectView);
					DHView.Animate(1, 0, UIViewAnimationOption.CurveEaseInOut, () => {
						objectView.Center = new CCPoint(-thisObject.Width / 2, objectView.Center.Y);
						objectView.Alpha = 0;    
					}, (bool f) => {
						objectView.RemoveFromSuperview();
					});


					thisObject.Room.MoveObjectToRoom(thisObject, DHHouse.SharedDHHouse().GetRoomAlongRightUp(thisObject.Room, -1, 0));
					thisObject.Center = new CCPoint((thisObject.Room.Width - thisObject.Width), thisObject.Center.Y);
					return;
				} else if (thisObject.Center.X < 1) { // Half a pixel of insurance
					thisObject.Vector_x += 3;
				}
			}


			// Overflow at the bottom: once Y plus an eighth of the height passes the room height,
			// the object is pushed up by a tenth of its bottom's overshoot plus 3. Height 100,
			// room 768 and Y 760 give 4.2 + 3.
			if (thisObject.Center.Y + (thisObject.Height / 8) > thisObject.Room.Height) {
				thisObject.Vector_y -= (float)((thisObject.Center.Y + thisObject.Height / 2 - thisObject.Room.Height) / 10);
				thisObject.Vector_y -= 3;
			}


			// "face_movement" mirrors the view by the sign of Vector_x. A zero speed keeps the
			// last facing.
			if (thisObject.BoolValue("face_movement")) {
				if ((thisObject.Vector_x) < 0) {
					objectView.ScaleX = -Math.Abs(objectView.ScaleX);
				} else if ((thisObject.Vector_x) != 0) {
					objectView.ScaleX = Math.Abs(objectView.ScaleX);
				}
			}


			var oldX = thisObject.Center.X;

			// let's move  
			thisObject.Center = new CCPoint((float)(thisObject.Center.X + thisObject.Vector_x * aFrameCoefficient), (float)(thisObject.Center.Y + thisObject.Vector_y * aFrameCoefficient));

			// A NaN X from bad velocity is replaced by the previous X, so the object stays put
			// horizontally.
			if (float.IsNaN(thisObject.Center.X)) {
				thisObject.Center = new CCPoint(oldX, thisObject.Center.Y);
			}

			// At rest, the position snaps to whole pixels, plus 0.5 on an axis whose size is odd
			// so that the edges fall on pixel lines. Width 31 at X 100.7 becomes 100.5.
			if (thisObject.Vector_squared == 0) {
				float xOffset = 0;
				float yOffset = 0;

				if (((int)thisObject.Width) % 2 == 1) {
					xOffset = .5f;
				}
				if (((int)thisObject.Height) % 2 == 1) {
					yOffset = .5f;
				}

				thisObject.Center = new CCPoint((float)Math.Floor(thisObject.Center.X) + xOffset, (float)Math.Floor(thisObject.Center.Y) + yOffset);
			}

			// Counts as moving if the object or any object it holds is moving. Layer depth is
			// refreshed from Z (×200) only when nothing is moving.
			var isMoving = thisObject.Moving;                

			if (!isMoving) {
				foreach (DHObject heldObject in thisObject.AllHeldObjects()) {
					if (heldObject.Moving) {
						isMoving = true;
					}
				}
			}

			if (!isMoving) {
				objectView.Layer.ZPosition = (int)(thisObject.Z * 200);
			}

			// "yoffset" shifts only the drawn position, not the model Center.
			objectView.Center = new CCPoint(thisObject.Center.X, thisObject.Center.Y + thisObject.Value("yoffset"));

			// After a real move, the room is told of moved surfaces: the object itself when
			// nothing is moving, and any surface objects in either hand.
			if (!Equals(originalCenter, thisObject.Center)) {
				
				if (isMoving == false && thisObject.Surface) {
					thisObject.Room.SurfaceMoved(thisObject);
				}

				if (thisObject.GetObjectOn("lefthand")?.Surface ?? false)
				{
			   		thisObject.Room.SurfaceMoved(thisObject.GetObjectOn("lefthand"));
				}

				if (thisObject.GetObjectOn("righthand")?.Surface ?? false)
				{
					thisObject.Room.SurfaceMoved(thisObject.GetObjectOn("righthand"));
				}
			}

		}

		// Init for "blanket purple"
		public static void Blanket_init_purple(ObjectView view)
		{
			// Takes the view named "blanket purple" as a subview, aligned right and centred
			// vertically. With no such view, nothing changes.
			var blanket_top = view.RoomView.FindObjectViewWithName("blanket purple");

			if (blanket_top == null) {
				return;
			}
			// Position the blanket properly 
			view.AddSubview(blanket_top);
			blanket_top.Center = new CCPoint(view.Bounds.size.Width - blanket_top.Frame.size.Width / 2, view.Bounds.size.Height / 2);


			// Anchor to the TOP of the bed 
			view.Layer.AnchorPoint = new CCPoint(.5f, 1);
			view.Center = new CCPoint(view.Center.X, view.Center.Y + view.Bounds.size.Height / 2);
		}

		/// <summary>
		/// Same as Blanket_init_purple, using the view named "blanket blue".
		/// </summary>
		public static void Blanket_init_blue(ObjectView view)
		{
			var blanket_top = view.RoomView.FindObjectViewWithName("blanket blue");

			if (blanket_top == null) {
				return;
			}
			// Position the blanket properly 
			view.AddSubview(blanket_top);
			blanket_top.Center = new CCPoint(view.Bounds.size.Width - blanket_top.Frame.size.Width / 2, view.Bounds.size.Height / 2);


			// Anchor to the TOP of the bed 
			view.Layer.AnchorPoint = new CCPoint(.5f, 1);
			view.Center = new CCPoint(view.Center.X, view.Center.Y + view.Bounds.size.Height / 2);
		}

		//Gets called on each frame only if !moving 
		public static void Blanket_top_bunk(ObjectView view)
		{

			// Expects the blanket as the first subview, as the init methods add it, and returns
			// when there is none.
			if (view.Subviews.Count == 0) {
				return;
			}

			var blanket = (ObjectView)view.Subviews[0];

			if (blanket == null) {
				return;
			}

			// Optimize the decision 
			// Is there a teen on this top blanket?    
			bool lower_teens = false;
			bool upper_teens = false;

			foreach (DHObject thisobject in blanket.Object.Room.Objects) {  
				// Only a sleeping person that is settled (not moving, Vector_y 0) counts. Z 585
				// and 586 are the only two depths checked, one per flag.
				if (thisobject.IsType("person") && !thisobject.Moving && thisobject.Position_state.Equals("sleep") && thisobject.Vector_y == 0) { // avoid blanket errors when person is still 'placing'
					if (thisobject.Z == 585) {
						lower_teens = true;
					} else if (thisobject.Z == 586) {
						upper_teens = true;
					}
				}
			}


			var old_frame = blanket.Object.State;

			if (!lower_teens && !upper_teens) {

				// No one is here
				blanket.Object.State = "";

			} else {
				
				blanket.Object.State = "full"; 

			}
            
			// The bunk is squashed to 0.8 height only when the 586 spot is occupied and the 585
			// spot is not.
			if (upper_teens && !lower_teens) {
				view.ScaleY = .8f;
			} else {
				view.ScaleY = 1;
			}


			// Save CPU 
			if (old_frame.Equals(blanket.Object.State)) {
				return;
			}

			blanket.UpdateImage();
			// The blanket's current image is stored as "mask" and becomes a layer mask the size of
			// that image.
			view.Object.StringValue("mask", blanket.Object.CurrentImageFile());

			var image = DHImage.ImageNamed(blanket.Object.CurrentImageFile()); 
          
			var imageLayer = new DHLayer(); 
			imageLayer.Frame = CGRect.Make(0, 0, image.Size.Width, image.Size.Height); 
			imageLayer.Contents = image.CGImage; 
          
			view.Layer.Mask = imageLayer; 
		}

		public static void Cook(ObjectView view)
		{
			// Getting the heat variable on the object
			// This gets or sets values to the objects 
			// <key> heat </key> 
            // <key> heating </key>
			var fromFireSource = (float)view.Object.NumberValue("heat");
			// originalCurrentHeat tracks whether "heat" needs writing back. Setting it to -1 when
			// heat is positive forces a write, since clamped heat is never negative.
			var originalCurrentHeat = fromFireSource;
			if (fromFireSource > 0) 
			{
				// It's currently on the stove top, just heated it
				if (view.Object.StringValue("cooksound") != null) 
				{
					view.PlayBackgroundSound(view.Object.StringValue("cooksound")).Volume = .1f;
				}
				originalCurrentHeat = -1;
			}
			
			// "heating" is added once and then reset to -1.5. Unless something raises it again
			// before the next frame, heat falls by 1.5 per call: 100 becomes 98.5. At heat 0, -1.5
			// clamps back to 0, so nothing is written.
			fromFireSource += (float)view.Object.NumberValue("heating");
			view.Object.NumberValue("heating", -1.5f); // default is -1.5
 
			if (fromFireSource > 300) { // Too damn hot
				fromFireSource = 300;
			}
			
			if (fromFireSource < 0) {
				fromFireSource = 0;
			}
			 
			if (fromFireSource != originalCurrentHeat) { // There was a change, save cpu
				view.Object.NumberValue("heat", fromFireSource);
			}
			
			if ((view.BackgroundSound != null)) { // Volume on nil sound crashes
				// Volume rises linearly with heat, from 0 at 0 to 1 at 300.
				view.BackgroundSound.Volume = fromFireSource / 300; // Linear increase in volume according to heat
				// The sound is muted when the object is held by something with the same
				// "cooksound", so the sound is not doubled.
				if (view.Object.held && (view.Object.held_by.StringValue("cooksound")?.IsEqualToString(view.Object.StringValue("cooksound")) ?? false)) { // and not producing a sound if inside a container with a sound as well
					view.BackgroundSound.Volume = 0f;
				}
			}
		}

		public static void Beaker(ObjectView view)
		{
			// All this is basically the DH "cooking" algorithm, except it also works on a smaller scale and for chemicals
			
			var fromFireSource = (float)view.Object.NumberValue("full");
			
			// "full" is read before Cook runs. Cook's heat-based volume is then scaled by the
			// fill, so full 45 halves it.
			Cook(view);
			
			if (view.BackgroundSound != null) { // Volume on nil sound crashes
				view.BackgroundSound.Volume = view.BackgroundSound.Volume*(fromFireSource / 90); // Linear increase in volume according to amount in beaker
			}
			
			
			// No chemical reactions if empty; saves cpu
			if (fromFireSource == 0) {
				return;
			}

			var dict = view.Object.ObjectValue("chemicals") as NSDictionary;

			// These are the chemical amounts at the start of the frame. All the conditions below
			// test these copies, even after a reaction has changed the dictionary.
			double ca = dict["a"].DoubleValue();
			double cb = dict["b"].DoubleValue();
			double cc = dict["c"].DoubleValue();
			double cd = dict["d"].DoubleValue();

			double cm = dict["m"].DoubleValue();
			double co = dict["o"].DoubleValue();
			double cp = dict["p"].DoubleValue();

			// chem-rule and chem-timer form a state machine. Rule 0 is idle. A condition that
			// holds while idle claims its rule number and starts a countdown. Each later frame
			// with the condition still true counts down, and at 0 the reaction applies. If the
			// condition lapses, it returns to 0. Only one rule runs at a time, since claiming
			// requires rule 0.
			int chemtimer = (int)view.Object.NumberValue("chem-timer");
			int chemrule = (int)view.Object.NumberValue("chem-rule");

			// Mini-transitions 
			int transx = (int)view.Object.NumberValue("transx");
			if (transx != 0) {
				double p = 0.97; // how quickly to converge to target value
				// While transx is above 0, each slurp value moves 3% of the way to its x target
				// per frame. slurpc 0 with target 1 becomes 0.03 after one frame.
				view.Object.NumberValue("slurpc", (1 - p) * view.Object.NumberValue("slurpcx") + p * view.Object.NumberValue("slurpc"));
				view.Object.NumberValue("slurpm", (1 - p) * view.Object.NumberValue("slurpmx") + p * view.Object.NumberValue("slurpm"));
				view.Object.NumberValue("slurpy", (1 - p) * view.Object.NumberValue("slurpyx") + p * view.Object.NumberValue("slurpy"));
				view.Object.NumberValue("slurpa", (1 - p) * view.Object.NumberValue("slurpax") + p * view.Object.NumberValue("slurpa"));

				transx--;
				if (transx < 0) {
					transx = 0;
				}
				view.Object.NumberValue("transx", transx);
			}

			// First condition - explosive reaction of cyan and yellow
			float heat = (float)view.Object.NumberValue("heat");
			// Needs a and b above 20 and heat above 250. After 100 frames, a and b become x, and
			// the colour targets and a 200-frame transition are set.
			if (ca > 20 && cb > 20 && heat > 250) {
				if (chemrule == 1) {
					chemtimer--; // countdown
					if (chemtimer == 0) {
						// done
						dict.SetValueForKey(NSObject.Wrap(0L), "a");
						dict.SetValueForKey(NSObject.Wrap(0L), "b");
						dict["x"] = NSObject.Wrap(ca + cb);

						view.Object.NumberValue("slurpyx", 0.95);
						view.Object.NumberValue("slurpcx", 0.05);
						view.Object.NumberValue("slurpmx", 1);
						view.Object.NumberValue("slurpax", 1);
						view.Object.NumberValue("transx", 200);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						view.RoomView.PlaySoundMustFinish("transition");
					}
				} else if (chemrule == 0) {
					chemrule = 1;
					chemtimer = 100;
				}
			} else if (chemrule == 1) { // cancel
				chemrule = 0;
				chemtimer = 0;
			}


			// Second condition - explosive reaction of magenta and yellow
			if (cd > 20 && cc > 20) {
				if (chemrule == 2) {
					chemtimer--;
					if (chemtimer == 0) {
						dict.SetValueForKey(NSObject.Wrap(0L), "d");
						dict.SetValueForKey(NSObject.Wrap(0L), "c");
						dict["m"] = NSObject.Wrap(cd + cc);

						view.Object.NumberValue("slurpyx", 0.1);
						view.Object.NumberValue("slurpcx", 0);
						view.Object.NumberValue("slurpmx", 0);
						view.Object.NumberValue("slurpax", 1);
						view.Object.NumberValue("transx", 200);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						view.RoomView.PlaySoundMustFinish("transition");
					}
				} else if (chemrule == 0) {
					chemrule = 2;
					chemtimer = 100;
				}
			} else if (chemrule == 2) { // cancel
				chemrule = 0;
				chemtimer = 0;
			}



			// 3rd yellow+magenta+high heat -> poison smoke
			if (cm > 40 && heat > 250) {
				if (chemrule == 3) {
					chemtimer--;
					if (chemtimer == 0) {
						dict.SetValueForKey(NSObject.Wrap(0L), "m");
						dict["n"] = NSObject.Wrap(cm);

						view.Object.NumberValue("slurpyx", 0.9);
						view.Object.NumberValue("slurpcx", 0.9);
						view.Object.NumberValue("slurpmx", 0.7);
						view.Object.NumberValue("slurpax", 0.75);
						view.Object.NumberValue("transx", 1000);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						view.RoomView.PlaySoundMustFinish("transition");
					}
				} else if (chemrule == 0) {
					chemrule = 3;
					chemtimer = 300; // make people wait
				}
			} else if (chemrule == 3) { // cancel
				chemrule = 0;
				chemtimer = 0;
			}

			// 4th cyan+magenta -> blue
			if (cb > 20 && cc > 20) {
				if (chemrule == 4) {
					chemtimer--;
					if (chemtimer == 0) {
						dict.SetValueForKey(NSObject.Wrap(0L), "b");
						dict.SetValueForKey(NSObject.Wrap(0L), "c");  
						dict["o"] = NSObject.Wrap(cb + cc); 

						view.Object.NumberValue("slurpyx", 0.8);
						view.Object.NumberValue("slurpcx", 0.8);
						view.Object.NumberValue("slurpmx", 0.2);
						view.Object.NumberValue("slurpax", 1);
						view.Object.NumberValue("transx", 200);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						view.RoomView.PlaySoundMustFinish("transition");
					}
				} else if (chemrule == 0) {
					chemrule = 4;
					chemtimer = 100;
				}
			} else if (chemrule == 4) { // cancel
				chemrule = 0;
				chemtimer = 0;
			}


			// Explode

			if (co > 0) {
				// o, and p below, drain 0.1 per frame, each taking 0.1 from the fill, from what the
				// reactions above left.
				view.Object.BoolValue("smoking", true);
				dict["o"] = NSObject.Wrap(dict["o"].DoubleValue() - .1);
				fromFireSource = fromFireSource - .1f;
				view.Object.NumberValue("full", fromFireSource);
			} else {
				view.Object.BoolValue("smoking", false);
			}

			// 5th cyan+yellow -> green
			if (ca > 20 && cc > 20) {
				if (chemrule == 5) {
					chemtimer--;
					if (chemtimer == 0) {
						dict.SetValueForKey(NSObject.Wrap(0L), "a");
						dict.SetValueForKey(NSObject.Wrap(0L), "c");
						dict["p"] = NSObject.Wrap(ca + cc);

						view.Object.NumberValue("slurpyx", 0.1);
						view.Object.NumberValue("slurpcx", 0.9);
						view.Object.NumberValue("slurpmx", 0.8);
						view.Object.NumberValue("slurpax", 1);
						view.Object.NumberValue("transx", 200);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						CreateSmokePuff(view);
						view.RoomView.PlaySoundMustFinish("transition");
					}
				} else if (chemrule == 0) {
					chemrule = 5;
					chemtimer = 100;
				}
			} else if (chemrule == 5) { // cancel
				chemrule = 0;
				chemtimer = 0;
			}

			// Fume
			if (cp > 0) {
				// Like o above, p drains 0.1 per frame while it is present, taking 0.1 from the
				// fill and setting "fuming".
				view.Object.BoolValue("fuming", true);
				dict["p"] = NSObject.Wrap(dict["p"].DoubleValue() - .1);
				fromFireSource = fromFireSource - .1f;
				view.Object.NumberValue("full", fromFireSource);
			} else {
				view.Object.BoolValue("fuming", false);
			}

			view.Object.NumberValue("chem-rule", chemrule);
			view.Object.NumberValue("chem-timer", chemtimer);


			// While a countdown runs, the beaker plays its sound and shakes at a random angle from
			// -3 to 2. When idle and not moving, it resets.
			if (chemtimer != 0) {
				view.PlaySound();
				view.Rotation = Utils.arc4random() % 6 - 3f; 
			} else if (!view.Object.Moving) {
				view.Rotation = 0;
				view.StopSound();
			}


			if (heat > 150) { // Steam
				var f = fromFireSource;
				// arc4random % 20 > 18 holds only for a remainder of 19, so about one frame in
				// twenty makes steam once the fill is above 10.
				if (f > 10&&(Utils.arc4random() % 20)>18) { // Random
					var smoke = CreateSmokePuff(view);
					smoke.BoolValue("steam", true);
				}
			}

			// Evaporation
			if (heat > 250) { // If enough heat, we have evaporation; liquid will gradually disappear at a rate determined by volume
				var f = fromFireSource;
				// Evaporation removes 0.01 from the fill per frame. Each chemical loses in
				// proportion to its share: with full 50, a 25 loses 0.005.
				double evaporatedamt = 1 * .01;
				if (f - evaporatedamt > 1) { // Picking 1 as a threshold for absolutely no liquid since this is floating point
					var chemicals = (NSDictionary)view.Object.ObjectValue("chemicals");
					foreach (string key in new List<string>(chemicals.Keys)) { // Must copy the list of keys due to modification
						double amt = chemicals[key].DoubleValue();
						amt -= evaporatedamt * (amt / f); // This makes it so all chemicals left over scale with the same rate
						chemicals[key] = NSObject.Wrap(amt);
					}
					view.Object.NumberValue("full", f - evaporatedamt);
				}
			}

			// Draw the liquid level
			DHPolygon liquid = null;
			// The last DHPolygon child is reused as the liquid shape, and one is created only on
			// the first draw.
			foreach (var child in view.Children) {
				if (child is DHPolygon) {
					liquid = (DHPolygon)child;
				}
			}

			if (liquid == null) {
				liquid = new DHPolygon(view.Frame);
				view.AddChild(liquid);
			}

			// A fill of 90 means full. The liquid spans x from -11.5 to 14.5 and rises 36 units at
			// full. Bubbling randomly adds 0 or 1/36, one unit of height.
			float level = fromFireSource / 90;
			if (heat > 150) { // Bubbling
				level += Utils.arc4random() % 2 / 36f;
			}

			var points = new CCPoint[] {
				new CCPoint(-11.5f, -21),
				new CCPoint(14.5f, -21),
				new CCPoint(14.5f, -21 + 36 * level),
				new CCPoint(-11.5f, -21 + 36 * level)
			};
			liquid.SetPoints(points);
			// Colour is 1 minus the slurp c, m and y values as RGB: 0.05, 1 and 0.95 give (0.95,
			// 0, 0.05) at 0.9 alpha. Liquid shows only above a fill of 4.
			liquid.SetColor(new CCColor4F(1 - (float)view.Object.NumberValue("slurpc"), 1 - (float)view.Object.NumberValue("slurpm"), 1 - (float)view.Object.NumberValue("slurpy"), .9f));
			liquid.Visible = fromFireSource > 4;
		}
		public static DHObject CreateSmokePuff(ObjectView subject)
		{
			// Empty liquid emits an error otherwise
			if (subject.RoomView == null) {
				// Without a room view there is nowhere to place the puff, so null is returned.
				return null;
			}

			var smoke = new NSDictionary();

			smoke.SetObjectForKey("smoke", "name");
			smoke.SetObjectForKey("smoke.png", "image");
			smoke.SetObjectForKey("smoke", "animator");

			// The puff starts at the subject's centre converted into room view coordinates, offset
			// by -50 and -60, one step behind in Z, at 0.3 scale.
			smoke.SetValueForKey(NSObject.Wrap((double)(subject.RoomView.ConvertPointFromView(subject.Center, subject.superview).X - 50)), "x");
			smoke.SetValueForKey(NSObject.Wrap((double)(subject.RoomView.ConvertPointFromView(subject.Center, subject.superview).Y - 60)), "y");
			smoke.SetValueForKey(NSObject.Wrap((double)(subject.Object.Z - 1)), "z");
			smoke.SetValueForKey(NSObject.Wrap(0.3), "scale");

			var view = new DHObject(smoke, subject.Object.Room);
			subject.Object.Room.AddObject(view);
			// Random drift: X from -0.5 to 0.4, and Y from -0.5 to -1.4, which is upward since Y
			// grows downward.
			view.Vector_x = ((Utils.arc4random() % 10) - 5f) / 10.0f;
			view.Vector_y = (Utils.arc4random() % 10) / -10.0f - 0.5f;

			// LayoutContents creates the new object's view, which is then found and set to 35%
			// opacity.
			subject.RoomView.LayoutContents();
			subject.RoomView.FindObjectView(view).Alpha = .35f;

			return view;
		}

        }
}
