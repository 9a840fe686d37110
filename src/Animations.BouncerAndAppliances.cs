/*
 * Per-object animation and action handlers for a house scene. Each takes an ObjectView and keeps
 * its state in the view's DHObject key/value store under keys such as "on", "flying", "playing",
 * "full" and "bouncing", so that state carries from one call to the next. Some handlers run every
 * tick and step positions, velocities, sound gain or particle sources: the car crossing rooms,
 * exhaust, the bee, the bouncing ball, filling cups and cooking meat. Others toggle a device,
 * flipping a stored flag and starting or stopping a sound, an action or a ParticleEmitter. Init
 * handlers create an emitter or subview once and match it to the saved flag, and the toggle
 * handlers that look up that emitter return early until it exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Timers;
using CocosSharp;
using ExtensionMethods;

namespace BriroVia {
internal partial class Animations {
	
	/// <summary>
	/// Moves the car object into this view's room when it crosses an edge shared with a
	/// neighbouring room, or jumps it between the room at (-1, 4) and the one at (100, 101) with a
	/// fixed position and scale. Each move sets Center first, then moves rooms, then asks both the
	/// room view and the shared fetcher view to lay out again.
	/// </summary>
	public static void FindVehicleView(DHObject car, ObjectView view) {

		MPCHandler handler = MPCHandler.Singleton();
		if (handler != null && handler.Connected) {
			// Clients just respond to their act commands
			return;
		}

		// The car null check has to come before any car.Room access below. A car already in this
		// room needs no move.
		if (car == null || car.Room == view.Object.Room) {
			return;
		}

		if (view.Object.Room.RoomNumFromGround == -1 && view.Object.Room.RoomNumFromLeft == 4 &&
			car.Room.RoomNumFromGround == 100 && car.Room.RoomNumFromLeft == 101) {
			// From garage to street

			car.Center = new CCPoint(700, 300);
			// Center is set before the move, so the car arrives at (700, 300), and "scale" is
			// stored afterwards as 0.3.
			car.Room.MoveObjectToRoom(car, view.Object.Room);

			view.RoomView.ContentsNeedLayout();
			FetcherView.SharedFetcherView.SetNeedsLayout();

			car.ValueValue("scale", .3);

			return;

		} else if (view.Object.Room.RoomNumFromGround == 100 && view.Object.Room.RoomNumFromLeft == 101
			&& car.Center.Y < 500 &&
			car.Room.RoomNumFromGround == -1 && car.Room.RoomNumFromLeft == 4) {
			// The way back applies only while the car's Center.Y is under 500. It lands at (600,
			// 700) with scale 1.
			car.Center = new CCPoint(600, 700);

			car.Room.MoveObjectToRoom(car, view.Object.Room);

			view.RoomView.ContentsNeedLayout();
			FetcherView.SharedFetcherView.SetNeedsLayout();

			car.ValueValue("scale", 1);

			return;
		}

		// high is true when the edge at Center.Y + Height/2 is under 680. For example, height 100
		// and Center.Y 600 give 650, so high is true.
		bool high = false;
		if (car.Center.Y + car.Height / 2 < 680) {
			high = true;
		}
			
		DHRoom left = DHHouse.SharedDHHouse().GetRoomAlongRightUp(view.Object.Room, -1, 0);
		if (left != null && car.Room == left) {
			// A low car crosses once its edge at Center.X + Width/2 passes the left room's width.
			// A high car waits until its other edge is 50 past that width. For example, width
			// 1024, car width 200 and X 950 give 1050 > 1024, so the new X is 950 - 1024 = -74.
			if ((high == false && car.Center.X + car.Width / 2 > car.Room.Width)
			    || (high == true && car.Center.X - car.Width / 2 > car.Room.Width + 50)) {
				
				// Move to first room
				car.Center = new CCPoint(car.Center.X - car.Room.Width, car.Center.Y);
				// This keeps the Center.Y + Height/2 edge at least at 820 after the car enters
				// this room.
				if (car.Center.Y + car.Height / 2 < 820) {
					car.Center = new CCPoint(car.Center.X, 820 - car.Height / 2);
				}

				car.Room.MoveObjectToRoom(car, view.Object.Room);

				view.RoomView.ContentsNeedLayout();
				FetcherView.SharedFetcherView.SetNeedsLayout();
			}

			// Returning here, moved or not, means a car in the left room is never tested against
			// the right room.
			return;
		}
		
		DHRoom right = DHHouse.SharedDHHouse().GetRoomAlongRightUp(view.Object.Room, 1, 0);
		if (right != null && car.Room == right) {
			// This mirrors the left case. A low car crosses when Center.X - Width/2 drops under 0,
			// a high car when Center.X + Width/2 drops under -50. X is then shifted by this room's
			// width, so X -120 in a 1024-wide room becomes 904.
			if ((high == false && car.Center.X - car.Width / 2 < 0) || 
				(high == true && car.Center.X + car.Width / 2 < -50)) {
				
				// Move to this room
				car.Center = new CCPoint(
					car.Center.X + view.Object.Room.Width,
					car.Center.Y);
				if (car.Center.Y + car.Height / 2 < 820) {
					car.Center = new CCPoint(car.Center.X, 820 - car.Height / 2);
				}
				car.Room.MoveObjectToRoom(car, view.Object.Room);
				
				view.RoomView.ContentsNeedLayout();
				FetcherView.SharedFetcherView.SetNeedsLayout();
			}
			
			return;
		}
	}

	// Exhaust smoke for the car
	public static void Exhaust(ObjectView view) {
		// The emitter is taken as the first subview. The car view is looked up by name each call.
		ParticleEmitter emitter = view.Subviews[0] as ParticleEmitter;
		
		ObjectView car = view.RoomView.FindObjectViewWithName("car");
		if (car == null) return;
		
		// StartAtParticle runs only while the emitter has no ParentObjectView, and the car view is
		// passed to it.
		if (emitter.ParentObjectView == null)
			emitter.StartAtParticle(new CCPoint(1024 ,768), typeof(ExhaustSmokeParticle), 5, 0.4f, null, car);
		
		// The source is recomputed every call from the fixed point (11, 186) in the car's
		// coordinates, so the smoke follows the car as it moves.
		CCPoint point = emitter.ConvertPointFromView(new CCPoint(11 , 186 ), car);
		emitter.Source(point);
		
		if (car.Object.Bool("on"))
			emitter.Start();
		else 
			emitter.Stop();
		
		// One ZPosition below the car keeps the smoke drawn behind it.
		view.Layer.ZPosition = car.Layer.ZPosition - 1;
	}

	// Sliding door
	public static void MPC_slidingDoor(ObjectView objectView) {
		DHObject obj = objectView.Object;
		if (objectView.SoundPlaying) {
			FISound sound = objectView.PlaySound();

			// The thud plays only if the door was moving, its sound is audible, "last_vector" is
			// positive and Vector_x has dropped to 0, with the left edge exactly at "maxx" or
			// "minx".
			if (obj.Moving && sound.Gain > 0 && obj.Value("last_vector") > 0 && obj.Vector_x == 0) {
				if (obj.Center.X - obj.Width/2 == obj.Value("maxx")
					|| obj.Center.X - obj.Width/2 == obj.Value("minx")) {

					// reached the end
					FISound ssound = objectView.RoomView.PlaySoundMustFinish("door_thud", false);
					// The thud copies the slide sound's gain before that gain is recomputed from
					// speed below.
					ssound.Gain = sound.Gain;
				}
			}

			// Gain follows horizontal speed: Vector_x 1.5 gives 0.5. The sound stops once gain is
			// under 0.05 (speed under 0.15) and the door is not moving.
			sound.Gain = Math.Abs(obj.Vector_x) / 3.0f;
			if (sound.Gain < 0.05 && obj.Moving == false) {
				sound.Stop();
			}
		}
	}

	// Washing machine, initializing
	public static void Washing_machine_init(ObjectView view) {
		ObjectView washing = view.RoomView.FindObjectViewWithName("washing");
		if (washing == null) {
			return;
		}

		if (washing.Object.Bool("on")) {
			// Make a virgin washing machine so it can be set on if that's what saved
			washing.Object.BoolValue("on", false);
			// Washing_machine toggles, so clearing "on" first makes it take the turn-on branch,
			// which restarts the sound and the spin that the saved flag alone does not.
			Washing_machine(view);
		}
	}

	// Turn a non-virgin washing machine on or off
	public static void MPC_washing_machine_mpc(ObjectView laundry) {

		// "wason" holds the last state applied. When it already equals "on", there is nothing to
		// apply.
		bool wason = laundry.Object.Bool("wason");
		bool ison = laundry.Object.Bool("on");
		if (ison == wason) {
			// prevent unnecessary recursion!
			return;
		}

		// Setting "on" to its opposite lets the toggle in Washing_machine bring it back. For
		// example, on=true and wason=false become on=false and wason=true, and Washing_machine
		// then turns the machine on, so on ends true and the next call returns early.
		laundry.Object.BoolValue("on", !ison);
		laundry.Object.BoolValue("wason", ison);
		Washing_machine(laundry);
	}

	// Bother the dog while the washing machine runs
	public static void Washing_machine_mpc(ObjectView laundry) {
		if (laundry.Object.Bool("on")) {
			// This runs on every call while the machine is on.
			Bother_dog(laundry);
		}
	}

	// Turn a washing machine on or off
	public static void Washing_machine(ObjectView view) {
		// The machine is always looked up by the name "washing" in the room, whichever view was
		// passed in.
		ObjectView washing = view.RoomView.FindObjectViewWithName("washing");
		if (washing == null) {
			return;
		}
		
		if (washing.Object.Bool("on")) {
			// turn off
			washing.Object.BoolValue("on", false);
			washing.StopAllActions();
			washing.RoomView.StopBackgroundSound();
		} else {
			// turn on
			string filename = "washing-machine.mp3";
			washing.RoomView.PlayBackgroundSound(filename);
			washing.Object.BoolValue("on", true);
			// A -90° turn every 0.1 s repeated forever spins the drum 900° per second.
			// StopAllActions in the off branch ends it.
			CCRotateBy rotateby = new CCRotateBy(0.1f, -90);
			CCRepeatForever forever = new CCRepeatForever(rotateby);
			washing.RunAction(forever);
		}
	}
	
	// Kill the bee
	public static void Killbee(ObjectView objectView) {

		// The bee gets a starting velocity of (-5, -5). From then on Insect adds 1 to Vector_y
		// each tick while "dead" is set.
		objectView.Object.BoolValue("dead", true);
		objectView.Object.Vector_y = -5;
		objectView.Object.Vector_x = -5;
		objectView.RoomView.PlaySoundMustFinish("toothpaste", false);
	}
	
	public static void Start_insect(ObjectView objectView) {
		
		ObjectView bee = objectView.RoomView.FindObjectViewWithName("bee");
		// A bee already flying is left alone, so repeated triggers don't relaunch it.
		if (bee == null || bee.Object.Bool("flying")) {
			return;
		}
		
		bee.Object.BoolValue("flying", true);
		bee.Object.BoolValue("dead", false);
		bee.Alpha = 1;
		
		// arc4random()%100 gives 0..99, so X lands between the left edge and 99% across the view.
		// For example, width 200 at center X 500 gives X from 400 to 598.
		bee.Center = new CCPoint(
			objectView.Center.X - objectView.Object.Width / 2 + (Utils.arc4random()%100)/100f * objectView.Object.Width,
			objectView.Center.Y);
		bee.Object.Vector_x = 0;
		bee.Object.Vector_y = 0;
	}
	
	// Fly around toothpaste 
	public static void Insect(ObjectView objectView) {
		
		// A bee that isn't flying is hidden and not moved.
		if (!objectView.Object.Bool("flying")) {
			objectView.Alpha = 0;
			return;
		}
		
		AVAudioPlayer sound = objectView.BackgroundSound;
		if (sound == null) {
			sound = objectView.PlayBackgroundSound("bee.wav");
		}
		
		DHObject obj = objectView.Object;
		
		// The bounds are the 1024×768 screen plus a 10-point margin. Outside them the volume fades
		// by 0.02 a tick, and only when it reaches 0 is "flying" cleared, so the bee is hidden on
		// the next call.
		if (objectView.Center.X > 1034 || objectView.Center.X < -10 ||
			objectView.Center.Y < -10 || objectView.Center.Y > 778
			) {
			if (sound.Volume > 0) {
				sound.Volume = sound.Volume - 0.02f;
			} else {
				sound.Volume = 0;
				objectView.Object.BoolValue("flying", false);
			}
		} else {
			sound.Volume = 1;
		}
		
		if (obj.Bool("dead")) {
			if (sound.Volume > 0) {
				// A dead bee's volume is set to 0.02, so once it falls off screen the fade above
				// ends in one step.
				sound.Volume = 0.02f;
			}
			obj.Vector_y += 1;
		} else {
			// (arc4random()%200)/100f - 1 spans -1..0.99. Divided by 5, each tick nudges velocity
			// by about ±0.2, a random walk.
			obj.Vector_y += ((Utils.arc4random()%200)/100f-1)/5;
			obj.Vector_x += ((Utils.arc4random()%200)/100f-1)/5;
		}
		
		// Face direction of flight
		
		if (obj.Vector_x < 0) {
			objectView.ScaleX = -1; 
		} else {
			objectView.ScaleX = 1;
		}
		
		objectView.Center = new CCPoint(objectView.Center.X + obj.Vector_x, objectView.Center.Y + obj.Vector_y);
	}

	// Bounce a ball
	public static void Bouncer(ObjectView objectView) {

		DHObject obj = objectView.Object;
		// Physics is skipped while the ball is being dragged, held or hidden.
		if (obj.Moving || obj.held || obj.Hidden) {
			return;
		}

		// modra scales per-tick constants to the real interval: 0.02 s gives 1 and 0.04 s gives 2.
		// Decay factors use Math.Pow(x, modra) so damping per second stays the same.
		double modra = Animator.Interval()/.02; // A base 1 multiplier
		
		// oldcenter is the position one step back. The collision checks use it to tell a fresh hit
		// from an overlap that already existed.
		CCPoint oldcenter = new CCPoint(obj.Center.X - obj.Vector_x, obj.Center.Y - obj.Vector_y);
		
		CCPoint point = obj.Center;
		
		DHObject ball_zobj = obj.MoveToSurface(obj.Value("minz"));
		
		float miny = obj.Center.Y;
		obj.Center = point;
		float elasticity = 0.8f;
		
		obj.Vector_x = obj.Vector_x * (float)Math.Pow(0.99 , modra);
		
		bool playsound = false;
		
		// Horizontal acceleration
		double dacceleration = DHHouse.SharedDHHouse().Accelerationy;
		dacceleration = dacceleration/2;
		if (dacceleration > 0 && dacceleration < 0.1) {
			dacceleration = 0;
		}
		if (dacceleration < 0 && dacceleration > -0.1) {
			dacceleration = 0;
		}
		obj.Vector_x += (float)(dacceleration * modra);
		
		// For each sibling the test is the same: on overlap, step back to oldcenter. If that
		// clears the overlap it is a real hit, so restore the position and bounce. If the overlap
		// remains even one step back, just restore the position without changing velocity.
		foreach (ObjectView view in objectView.Superview.Subviews) {
			if (view==objectView) {
				continue;
			}
			if (view.Object.IsType("person") && view.IntersectsWith(objectView)) {
				objectView.Center = oldcenter;
				if (view.IntersectsWith(objectView) == false) {
					objectView.Center = point;

					// The horizontal speed is reflected with elasticity and the person's own
					// Vector_x is added: 10 against a person at 2 becomes -8 + 2 = -6.
					obj.Vector_x = -obj.Vector_x * elasticity + view.Object.Vector_x;
					playsound = true;
					
					// Bounce off the ceiling, too?
					if (obj.Vector_y > 0) {
						obj.Vector_y = -obj.Vector_y + view.Object.Vector_y;
					}
				} else {
					objectView.Center = point;
				}
			}

			if (view.Object.IsType("block") && view.IntersectsWith(objectView)) {

				objectView.Center = oldcenter;
				if (view.IntersectsWith(objectView) == false) {
					objectView.Center = point;

					playsound = true;
					// Bounce off the ceiling, too?
					if (obj.Vector_y > 0) {
						obj.Vector_y = -obj.Vector_y + view.Object.Vector_y;
					}
				} else {
					objectView.Center = point;
				}
			}

			if (view.Object.IsType("leftblock") && view.IntersectsWith(objectView)) {
				
				objectView.Center = oldcenter;
				if (view.IntersectsWith(objectView) == false) {
					objectView.Center = point;

					playsound = true;
					
					// A leftblock only forces Vector_x to be non-positive and a rightblock
					// non-negative, so a ball already moving away keeps its direction.
					if (obj.Vector_x > 0) {
						obj.Vector_x = -obj.Vector_x;
					}
				} else {
					objectView.Center = point;
				}
			}

			if (view.Object.IsType("rightblock") && view.IntersectsWith(objectView)) {
				
				objectView.Center = oldcenter;
				if (view.IntersectsWith(objectView) == false) {
					objectView.Center = point;

					playsound = true;

					if (obj.Vector_x < 0) {
						obj.Vector_x = -obj.Vector_x;
					}

				} else {
					objectView.Center = point;
				}
			}

			// Basket overlay
			if (view.Object.IsType("basket")) {
				// While falling through the basket, the ball is steered toward the basket's center
				// by a tenth of the gap. Vector_y eases halfway toward 1 each tick (9 becomes 5),
				// and Z 600 places it at the overlay's depth.
				if (obj.Vector_y > 0 && view.IntersectsWith(objectView)) {
					// Falling into basket, tease for a bit
					
					obj.Vector_x = (view.Center.X - objectView.Center.X)/10;
					obj.Vector_y += (1 - obj.Vector_y)/2;
					obj.Z = 600;
					
					ObjectView view1 = objectView.RoomView.FindObjectViewWithName("basket overlay");
					
					view1.Layer.AnchorPoint = new CCPoint(0.5f, 0);
					view1.Center = new CCPoint(view1.Center.X, 
					                           view1.Object.Center.Y - view1.Object.Height/2);

					// Shorten per distance from center
					if (obj.Center.Y > view.Center.Y) {
						// For example, basket Y 300 and ball Y 360 give 1 - (-60)/600 = 1.1.
						view1.ScaleY = 1 - (view.Center.Y - obj.Center.Y)/600;
					}

					// "score" remembers that the ball was inside. The first tick it isn't, the
					// overlay animates back to ScaleY 1 over 0.1 s and the flag clears.
					view.Object.BoolValue("score", true);
				} else if (view.Object.Bool("score")) {
					// Out of basket
					ObjectView basket = objectView.RoomView.FindObjectViewWithName("basket overlay");
					
					view.Object.BoolValue("score", false);
					DHView.Animate
						(0.1, ()=> 
						 {
							basket.ScaleY = 1;
						}
						);
				}
			}

			// Point ball
			if (obj.Vector_y > 0 && view.Object.IsType("pointblock") && view.IntersectsWith(objectView)) {
				double xe = objectView.Center.X - view.Center.X;
				double ye = objectView.Center.Y - view.Center.Y;
				
				float wb = objectView.Object.Width / 2f;
				// A hit needs the centers within half the ball's width. xe/ye becomes a slope,
				// with ye 0 mapped to ±1, and rota = -atan(slope).
				if ( xe * xe + ye * ye < wb * wb) {
					if (objectView.Object.Bool("bouncing") == false) {

						if (ye == 0) {
							if (xe > 0) {
								xe = 1;
							} else if (xe < 0) {
								xe = -1;
							}
						}else {
							xe = xe / ye; 
						}
						
						double rota = -Math.Atan(xe);
						if (obj.Bool("bouncing") == false)
						{
							// For example, xe = ye = 10 gives rota -45°: Vector_y becomes
							// -0.707·Vector_y and Vector_x becomes -0.707·Vector_x - 3.54.
							// "bouncing" then blocks another bounce until the ball leaves the
							// circle.
							obj.Vector_y = - (float)Math.Cos(rota) * obj.Vector_y;
							obj.Vector_x = (float)Math.Sin(rota) * obj.Vector_x;
							obj.Vector_x += (float)Math.Sin(rota) * 5;
							playsound = true;
							objectView.Object.BoolValue("bouncing", true);
						}
					}
				} else {
					objectView.Object.BoolValue("bouncing", false);
				}
			} else if (view.Object.IsType("pointblock")) {
				objectView.Object.BoolValue("bouncing", false);
			}
		}
		
		// Roll angle advances with horizontal speed, 1.45° per unit per 0.02 s.
		obj.Rotation = obj.Rotation + obj.Vector_x * 1.45f * (float)modra;
		objectView.Rotation = obj.Rotation;
		
		// There are three vertical cases: about to reach the resting height while falling, at or
		// below it while rising or still, and free air with gravity 1.3 per 0.02 s.
		if (obj.Center.Y + obj.Vector_y >= miny && obj.Vector_y > 0) {
			// Ball is dropping from standing height
			
			if (ball_zobj != null || 
			    obj.Center.Y + obj.Vector_y < miny + obj.Vector_y * 2) {
				// Bounce equilibrium
				
				obj.Vector_y=-obj.Vector_y*elasticity + 2;
				if (obj.Vector_y < 3 * modra && obj.Vector_y > -3 * modra) {
					obj.Vector_y = 0;
				}
				
				obj.Center = new CCPoint(obj.Center.X, miny + obj.Vector_y);
				
				playsound = true;
				
			} else {
				obj.Vector_y = obj.Vector_y * (float)Math.Pow(0.9, modra);
			}
			
			if (ball_zobj != null) {
				foreach (DHInteraction interaction in ball_zobj.Interactions ) {
					if (!interaction.Placing) {
						continue;
					}
					
					// Each placing interaction of the surface under the ball is run as the static
					// method on Interactions named by Action with its first letter capitalised. It
					// gets (ball view, surface view), and names that match no method are skipped.
					MethodInfo method = typeof(Interactions).GetMethod(interaction.Action.Substring(0,1).ToUpper() + interaction.Action.Substring(1));
					if (method != null) {
						method.Invoke(null, new object[] {
							objectView,
							objectView.RoomView.FindObjectView(ball_zobj)
						});
					}
				}

				// The surface's Z becomes the ball's "minz", which the next tick passes to
				// MoveToSurface.
				obj.ValueValue("minz", ball_zobj.Z); 
			}
		} else if (obj.Center.Y >= miny && obj.Vector_y <= 0) {
			// Setling
			
			obj.Vector_y = obj.Vector_y * (float)Math.Pow(elasticity, modra);
			
			if (ball_zobj != null) {
				// View on floor
				obj.Center = new CCPoint(obj.Center.X, miny);
				obj.ValueValue("minz", ball_zobj.Z);
			}
		} else {
			// Air space
			
			obj.Vector_y += 1.3f * (float)modra;
		}
		
		// Touch sides of room
		if (obj.Center.X + obj.Width / 2 >= obj.Room.Width) {
			// This reflects off the room's right wall and puts the right edge back inside by one
			// step of the new speed. The left wall is a fixed 20 on Center.X.
			obj.Vector_x = -obj.Vector_x * (float)Math.Pow(elasticity,modra);
			
			obj.Center = new CCPoint(obj.Room.Width - obj.Width / 2 + obj.Vector_x * (float)modra, obj.Center.Y);
			
			playsound = true;
		}
		
		if (obj.Center.X < 20) {
			obj.Vector_x = -obj.Vector_x * (float)Math.Pow(elasticity, modra);
			
			obj.Center = new CCPoint(20 + obj.Vector_x * (float)modra, obj.Center.Y);
			
			playsound = true;
		}
		
		// When moving up past Y 0, the speed is reflected with elasticity and Center.Y is set to
		// the new Vector_y itself.
		if (obj.Center.Y < 0 && obj.Vector_y < 0) {
			obj.Vector_y = -obj.Vector_y * (float)Math.Pow(elasticity,modra);
			obj.Center = new CCPoint(obj.Center.X, (obj.Vector_y));
			playsound = true;
		}
		
		if (obj.Center.Y > 750) {
			obj.Vector_y = -1;			
		}
		
		// Horizontal speed under 0.1·modra is zeroed so the ball stops rolling instead of
		// creeping.
		if (obj.Vector_x < 0.1 * modra && obj.Vector_x > -0.1 * modra) {
			obj.Vector_x = 0;
		}
		
		obj.Center = new CCPoint(obj.Center.X + obj.Vector_x * (float)modra, obj.Center.Y + obj.Vector_y * (float)modra);
		
		objectView.Center = obj.Center;
		// ZPosition is Z truncated to an integer and multiplied by 200.
		objectView.Layer.ZPosition = (int)obj.Z*200;
		
		if (playsound) {
			FISound sound = objectView.PlaySound();
			// Gain is √Vector_squared / 50, so Vector_squared 2500 plays at gain 1.
			sound.Gain = (float)Math.Sqrt(obj.Vector_squared) / 50;
		}
		
		return;
	}


	public static void Stereoinit(ObjectView objectView) {

		// Create wave animation
		if (objectView.Subviews.Count == 0) {

			DHImage image1 = DHImage.ImageNamed("eq1.png");
			DHImage image2 = DHImage.ImageNamed("eq2.png");
			DHImage image3 = DHImage.ImageNamed("eq3.png");
			DHImage image4 = DHImage.ImageNamed("eq4.png");
			DHImage image5 = DHImage.ImageNamed("eq5.png");
			DHImage image6 = DHImage.ImageNamed("eq6.png");
			DHImage image7 = DHImage.ImageNamed("eq7.png");

			// A 28-frame sequence shuffling the seven eq images, repeated forever (-1) every 3 s,
			// or every 60 s on device type 0.
			DHImageView wave = new DHImageView(image1) {
				Center=new CCPoint(79,12),
				AnimationImages=new List<DHImage>{
					image1,image2,image3,image4,image5,image6,image7,
					image1,image3,image7,image2,
					image1,image5,image4,
					image1,image5,image7,image3,image2,image6,
					image1,image4,image3,image7,image6,image2,image4,image5
				},
				AnimationRepeatCount=-1,
				AnimationDuration=3,
				UserInteractionEnabled=false
			};

			if (DHHouse.DeviceType() == 0) {
				wave.AnimationDuration = 60;
			}
			
			objectView.AddSubview(wave);
			
			// The wave runs only if the saved state is playing; otherwise it is hidden but
			// present, so Stereo can find it.
			if (objectView.Object.Bool("playing")) {
				wave.StartAnimating();
			} else {
				wave.Alpha = 0;
			}
		}

		objectView.ClipsToBounds = true;

		ObjectView cd = objectView.RoomView.FindObjectViewWithName(objectView.Object.String("cd"));
		
		// Converting the cd's center into the stereo's coordinates before reparenting keeps it
		// from jumping when it moves in.
		cd.Center = cd.Superview.ConvertPointToView(cd.Center, objectView);
		objectView.AddSubview(cd);
		
		cd.UserInteractionEnabled = false;
		
		// OUt of view
		cd.Center = new CCPoint(objectView.Object.Width / 2, -20);
	}
	
	// CD player
	public static void Stereo(ObjectView objectView) {
		
		DHImageView waveView = null;
		// The last DHImageView among the subviews is taken as the wave. Without one, as before
		// Stereoinit has run, the call does nothing.
		foreach (var subview in objectView.subviews) {
			if (subview is DHImageView) {
				waveView = (DHImageView)subview;
			}
		}

		if (waveView == null) {
			return;
		}
		
		if (objectView.Object.BoolValue("playing") == false) {
			objectView.Object.BoolValue("playing", true);
			waveView.Alpha = 1;
			waveView.StartAnimating();
		} else {
			objectView.Object.BoolValue("playing", false);
			waveView.Alpha = 0;
			waveView.StopAnimating();
		}
		
		// The stage passed to Stereo_playmusic is the superview of the controller's current room
		// view, cast to StageView.
		Stereo_playmusic(objectView.Object, (StageView)DHHouse.Controller.CurrentRoomView.superview);
	}
	
	public static void Stereo_playmusic(DHObject obj, StageView stage) {

		// The "cd" string picks the track, and "mp3" records what is playing, or "silence.mp3"
		// once stopped.
		if (obj.Bool("playing")) {
			string cdname = null;
			if (obj.StringValue("cd").IsEqualToString("cd-purple")) {
				cdname = "Bach_Prelude.mp3";
			}
			if (obj.StringValue("cd").IsEqualToString("cd-yellow")) {
				cdname = "Up_Jazz_Quartet.mp3";
			}
			if (obj.StringValue ("cd").IsEqualToString ("cd-red")) {
				cdname = "Luck_Struck.mp3";
			}
			if (obj.StringValue ("cd").IsEqualToString ("cd-rainbow")) {
				cdname = "please-come-back.mp3";
			}

			obj.StringValue("mp3", cdname);
			stage.PlayBackgroundSound(cdname);

		} else {
			obj.StringValue("mp3", "silence.mp3");
			stage.StopBackgroundSound();
		}
	}
	
	
	public static void Lamp(ObjectView objectView) {
		
		ObjectView darkness = objectView.RoomView.FindObjectViewWithName("darkness");
		// This flips the darkness object's "on" flag. When on, State becomes "lights"; otherwise
		// State is cleared. UpdateImage then redraws the darkness object for that state.
		darkness.Object.BoolValue("on", !darkness.Object.Bool("on"));
		
		if (darkness.Object.Bool("on")) {
			darkness.Object.State = "lights";
		} else {
			darkness.Object.State = "";
		}

		darkness.UpdateImage();
	}
	
	
	public static void Fishfood(ObjectView view ) {
		ObjectView objectView = view;
		
		ParticleEmitter emitter = null;
		// The last ParticleEmitter subview is reused. One covering the view's bounds is created
		// and started only when none exists, with rates 2,2 on device type 0 and 5,5 otherwise.
		foreach (var subview in objectView.Subviews) {
			if ( subview is ParticleEmitter) {
				emitter = (ParticleEmitter)subview;
			}
		}
		
		if (emitter == null) {
			emitter = new ParticleEmitter(objectView.Bounds);
			objectView.AddSubview(emitter);
			
			if (DHHouse.DeviceType() == 0) {
				emitter.StartAtParticle(new CCPoint(10, 10) , typeof(ParticleView), 2, 2);
			} else {
				emitter.StartAtParticle(new CCPoint(10, 10) , typeof(ParticleView), 5, 5);
			}
		}
		
		// "on" is cleared on every call, after the emitter has been found or made.
		objectView.Object.BoolValue("on", false);
	}

	public static void Ic_slurpee_cup(ObjectView view) {

		float full = view.Object.Value("full");

		if (full == 0) {
			// Isn't yet cool enough to see
			return;
		} 

		DHPolygon poly = null;
		foreach (CCNode child in view.Children) {
			if (child is DHPolygon) {
				poly = child as DHPolygon;
			}
		}
		if (poly == null) {
			poly = new DHPolygon(view.Frame);
			view.AddChild(poly);
		}

		// Dividing by 110 makes the liquid top rise with "full". At 100, filled is 0.909, so the
		// top edge sits at y 14.7 and the corners widen to x 11.6 and -11.5.
		float filled = full/110;

		CCPoint[] points = {
			new CCPoint(-6, -18),
			new CCPoint(8, -18),
			new CCPoint(8 + 4*filled, -18+36*filled),
			new CCPoint(-6-6*filled, -18+36*filled)
		};
		poly.SetPoints(points);

		// The cup stores its colour as inverses under "slurpc", "slurpm" and "slurpy", so each
		// channel here is 1 minus the stored value, drawn at alpha 0.9.
		poly.SetColor(new CCColor4F(
			1-view.Object.Value("slurpc"),
			1-view.Object.Value("slurpm"),
			1-view.Object.Value("slurpy"),
			.9f
		));
	}
	
	public static void Ic_slurpee(ObjectView view) {
		
		ParticleEmitter emitter = null;
		ObjectView objectView = view;
		foreach (var subview in objectView.Subviews) {
			if ( subview is ParticleEmitter) {
				emitter = (ParticleEmitter)subview;
			}
		}

		if (emitter == null) {
			return;
		}
		// "on" is kept in step with the emitter, so the value saved matches what is emitting.
		if (!emitter.Stopped()) {
			emitter.Stop();
			objectView.Object.BoolValue("on", false);
		} else {
			objectView.Object.BoolValue("on", true);
			emitter.Start();
		}
	}

	public static void Ic_slurpee_init(ObjectView view) {
		
		ObjectView objectView = view;

		// Device type 0 gets no slurpee emitter, and Ic_slurpee then has nothing to stop.
		if (DHHouse.DeviceType() == 0) {
			// View is more poor, cannot afford Slurpees
			return;
		} 
		ParticleEmitter emitter = null;
		foreach (var subview in objectView.Subviews) {
			if ( subview is ParticleEmitter) {
				emitter = (ParticleEmitter)subview;
			}
		}
		
		if (emitter == null) {
			// The emitter covers the half of the view from Height/2 up to Height, with its source
			// at (Width/2, 0) and "slurpee.wav" as its sound.
			emitter = new ParticleEmitter(CGRect.Make(
				0 , 
				view.Object.Height/2 , 
				view.Object.Width , 
				view.Object.Height/2
				));
			objectView.AddSubview(emitter);
			emitter.StartAtParticle(new CCPoint(view.Object.Width/2 , 0), typeof(SlurpeeParticle), 10, 1, "slurpee.wav");
		}
		
		// The saved "on" decides whether the emitter starts, whether it was just made or already
		// existed.
		if (objectView.Object.Bool("on")) {
			emitter.Start();
		} else {
			emitter.Stop();
		}
	}

	// Fill the cups that are under the machine
	public static void Ic_slurpee_fill(ObjectView machine) {
		
		// This runs every tick, and nothing fills while the machine is off.
		if (machine.Object.Bool("on") == false) {
			return;
		}
		
		foreach (var view in machine.RoomView.Subviews) {
			if (machine==view) {
				continue;
			}
			
			ObjectView actionSubject = (ObjectView)view;
			ObjectView actionObject = machine;
			
			if (actionSubject.Object.Movable == false) {
				continue;
			}
			if (actionSubject.Object.IsType("slurpee_cup") == false) {
				continue;
			}
			// The cup's frame is converted into the machine's superview coordinates before the
			// overlap test, so cups in other subviews compare correctly.
			if (CGRect.IntersectsRect(actionObject.Superview.ConvertRectFromView(actionSubject.Frame, actionSubject.Superview), actionObject.Frame) == false) {
				continue;
			}
			
			// Each movable slurpee cup under the machine gets one pour per tick.
			Ic_slurpee_fillFrom(actionSubject, actionObject);
		}
	}

	public static void Ic_slurpee_fillFrom(ObjectView actionSubjectView, ObjectView actionObjectView) {
		
		float filled = actionSubjectView.Object.Value("full");
		// The level is capped at 99 before mixing, so a cup at 99.35 is read as 99 and stored back
		// as 99.35.
		if (filled>99) filled = 99;
		
		// red, purple, green, blue, orange, yellow, pink
		float r = 0;
		float g = 0;
		float b = 0;
		
		System.String slurpee = actionObjectView.Object.String("slurpee");
		if (slurpee != null) {
			if (slurpee.IsEqualToString("red")) {
				r=1;g=0;b=1;
			} else if (slurpee.IsEqualToString("green")) {
				r=0.76f;g=1;b=0.29f;
			} else if (slurpee.IsEqualToString("blue")) {
				r=0.29f;g=0.87f;b=1;
			} else if (slurpee.IsEqualToString("yellow")) {
				r=0.99f;g=0.92f;b=0;
			} else if (slurpee.IsEqualToString("purple")) {
				r=0.73f;g=0.29f;b=1;
			} else if (slurpee.IsEqualToString("orange")) {
				r=0.92f;g=0.58f;b=0.25f;
			} else if (slurpee.IsEqualToString("pink")){
				r=1;g=0.83f;b=0.95f;
			}		
		}
		
		// A "juice" colour, when it matches, overrides any "slurpee" colour found above.
		System.String juice = actionObjectView.Object.String("juice");
		if (juice != null) {
			
			if (juice.IsEqualToString("orange")) {
				r=1;g=0.8f;b=0;
			} else if (juice.IsEqualToString("apple")) {
				r=0.88f;g=0.76f;b=0.41f;
			} else if (juice.IsEqualToString("banana")) {
				r=0.88f;g=0.85f;b=0.38f;
			} else if (juice.IsEqualToString("plum")) {
				r=0.73f;g=0.29f;b=1;
			} else if (juice.IsEqualToString("tomato")) {
				r=1;g=0;b=0;
			}
		}
		
		// The drink's name is consulted only when neither key produced a colour.
		if (r == 0 && g == 0 && b == 0) {
			
			if (actionObjectView.Object.Name.IsEqualToString("cola")
				|| actionObjectView.Object.Name.IsEqualToString("coffee pot")) {
				r=0.6f; g=0.4f; b=0.3f;
			}
			
			if (actionObjectView.Object.Name.IsEqualToString("milk")) {
				r=1; g=1; b=1;
			}
			
			if (actionObjectView.Object.Name.IsEqualToString("OJ")) {
				r=1; g=0.75f; b=0;
				
			}
			
			if (actionObjectView.Object.Name.IsEqualToString("red drink")) {
				r=1; g=0.5f; b=0;
			}
			
			if (actionObjectView.Object.Name.IsEqualToString("green drink")) {
				r=0.5f; g=1; b=0;
			}
		}
		
		// Colours are mixed and stored as their inverses.
		float inversecolorr = 1 - r;
		float inversecolorg = 1 - g;
		float inversecolorb = 1 - b;
		
		float pr = actionSubjectView.Object.Value("slurpc");
		float pg = actionSubjectView.Object.Value("slurpm");
		float pb = actionSubjectView.Object.Value("slurpy");
		
		float pourness = 35f/100;
		
		// This is a weighted mix: the old colour weighs by the current level and the pour by 0.35.
		// For example, level 35 with an old value of 0.5 and a pour inverse of 0 gives 17.5/35.35
		// = 0.495.
		pr = (pr * filled + inversecolorr * (pourness*2)) / (filled + pourness);
		pg = (pg * filled + inversecolorg * (pourness*2)) / (filled + pourness);
		pb = (pb * filled + inversecolorb * (pourness*2)) / (filled + pourness);
		
		actionSubjectView.Object.ValueValue("slurpc", pr);
		actionSubjectView.Object.ValueValue("slurpm", pg);
		actionSubjectView.Object.ValueValue("slurpy", pb);
		
		// Each pour raises the level by 0.35, clamped at 100.
		filled += pourness;
		if (filled>100) {
			filled = 100;
		}
		
		actionSubjectView.Object.ValueValue("full", filled);
	}

    
    // The gas burns
    public static void Stoveinit(ObjectView view) {
	
		ParticleEmitter emitter = null;
		ObjectView objectView = view;

		// On device type 0 no emitter is made, which leaves Stove with nothing to toggle.
		if (DHHouse.DeviceType() == 0) {
			// View is more poor, cannot afford flame
			return;
		}  

		foreach (var subview in objectView.Subviews) {
			if ( subview is ParticleEmitter) {
				emitter = (ParticleEmitter)subview;
			}
		}
		
		if (emitter == null) {
            // The flame emitter covers the view from y 10 up, with its source at (Width/2, 35) and
            // "gas.wav" as its sound.
            emitter = new ParticleEmitter(CGRect.Make(
                0 ,
                10 ,
                view.Object.Width ,
                view.Object.Height-10
                ));
            objectView.AddSubview(emitter);
            
            if (DHHouse.DeviceType() == 0) {
                emitter.StartAtParticle(new CCPoint(view.Object.Width/2, 35) , typeof(Stove), 4, 4, "gas.wav");
            } else {
                emitter.StartAtParticle(new CCPoint(view.Object.Width/2, 35) , typeof(Stove), 12, 12, "gas.wav");
            }
        }

		// The saved "on" decides whether the flame starts, whether the emitter is new or reused.
		if (objectView.Object.Bool("on")) {
			emitter.Start();
		} else {
			emitter.Stop();
		}
	}
	
	// Turn the stove on or off
	public static void Stove(ObjectView view) {
		
		ParticleEmitter emitter = null;
		ObjectView objectView = view;
		
		if (objectView == null) {
			return;
		}
		
		foreach (var subview in objectView.Subviews) {
			if ( subview is ParticleEmitter) {
				emitter = (ParticleEmitter)subview;
			}
		}

		// Stoveinit makes no emitter on device type 0, and then there is no flame to turn.
		if (emitter == null) {
			return;
		}
		// The ignite sound plays only when turning on, after "on" is set and the emitter started.
		if (!emitter.Stopped()) {
			emitter.Stop();
			objectView.Object.BoolValue("on", false);
		} else {
			objectView.Object.BoolValue("on", true);
			emitter.Start();

			view.RoomView.PlaySoundMustFinish("gas-ignite", false);
		}
	}
	
	/* COOKING BELOW - Nothing to do with bunny cooking
	 * More like:
	 * 
	 * "Would you like it well done?"
	 **/

	// Meat gets cooked beyond a threshold
	public static void Meat_cook(ObjectView meat) {
		Cook(meat);

		// "cooked" is read after Cook(meat) has run.
		float cooked = meat.Object.Value("cooked");
		CCSprite burned = meat.Overlaysprite;
		if (cooked >= 70) {
			// again is true only on the tick the overlay becomes visible. That tick resets
			// "dont_eat" and opacity, then fading in by 2 per tick runs 0, 2, … and stops at 254
			// after 127 ticks.
			bool again = !burned.Visible;
			burned.Visible = true;
			// Once recooked, may be eaten again
			if (again) {
				meat.Object.BoolValue("dont_eat", false);
				burned.Opacity = 0;
			}

			if (burned.Opacity < 254) {
				burned.Opacity += 2;
			}
		} else {
			burned.Visible = false;

			float heat = meat.Object.Value("heat");
			// Below 70, a "heat" of exactly 300 adds one more to "cooked" and stores it.
			if (heat == 300) {
				// just in case
				cooked++;
				meat.Object.ValueValue("cooked", cooked);
			}
		}
	}
}
} // namespace BriroVia
