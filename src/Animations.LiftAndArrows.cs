/*
 * Static handlers for room objects, looked up by the object's animation or action name and called
 * with its ObjectView. Timer callbacks get the lift controller DHObject instead. Movement handlers
 * scale each step by Animator.Interval() against a 20 ms tick, so one call moves the object one
 * increment. A two-floor lift shares its state through a controller object found by UID, using the
 * keys "floor", "dooropen", "awaiting move", "moving" and "direction". The button handlers
 * schedule Lift_move through TimerCall, and Lift_move schedules Lift_open_door. The door and arrow
 * handlers only read those keys to redraw.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CocosSharp;
using System.Timers;
using Claunia.PropertyList;
using ExtensionMethods;

namespace BriroVia
{
	internal partial class Animations
	{
		/// <summary>
		/// Seats the person named by the seat's "sit_person" string in two passes. The first call
		/// only sets "sit_person_delay" and calls itself again 0.1 s later; the second call seats
		/// the person. Both flags live on the person and are never cleared here, so each person is
		/// seated at most once.
		/// </summary>
		public static void Sit_person(ObjectView seat)
		{
			// Returns quietly when the seat has no RoomView or no object view has that name,
			// because the type pattern fails on null.
			if(!(seat.RoomView?.FindObjectViewWithName(seat.Object.String("sit_person")) is ObjectView person))
				return;
			if(!person.Object.Bool("sit_person_delay"))
			{
				person.Object.BoolValue("sit_person_delay", true);
				new TimerCall<ObjectView>(Sit_person, seat, 0.1f);
				return;
			}
			if(person.Object.Bool("sit_person_sat"))
				return;
			person.Sit(seat);
			person.Object.BoolValue("sit_person_sat", true);
		}


		/// <summary>
		/// Sets up the microphone on first use and does nothing while a recording is running.
		/// Otherwise it stores the current background level as "level", stamps "ontime", and
		/// switches the mic to its "on" image.
		/// </summary>
		public static void Record_announcement(ObjectView mic)
		{
			if(DHHouse.SharedDHHouse().MicData == null)
				DHHouse.SharedDHHouse().SetupMicDevice();
			if((DHHouse.SharedDHHouse()).Recording)
			{
				return;
			}
			
			mic.Object.ValueValue("level", (double)DHHouse.SharedDHHouse().MicBackgroundLevel);
			mic.Object.ObjectValue("ontime", DateTime.Now);
			mic.Object.ObjectValue("ontime", DateTime.Now.AddSeconds(0.5));
			mic.Object.State = "on";
			mic.UpdateImage();
		}


		/// <summary>
		/// Looks for an emitter already attached, so calling this again does not start a second
		/// water stream.
		/// </summary>
		public static void Drinking_fountain_init(ObjectView view)
		{
			ParticleEmitter particles = null;
			foreach(DHView subview in view.Subviews)
			{
				if(subview is ParticleEmitter emitter)
				{
					particles = emitter;
				}
			}
			if(particles == null)
			{
				// The new emitter covers the view's bounds and starts 1 unit from the left edge
				// and 5 units above the bottom.
				particles = new(view.Bounds);
				view.AddSubview(particles);
				particles.StartAtParticle(new(1, view.Bounds.Size.Height - 5.0f), typeof(DrinkingFountainParticle),
				                          20, 0.5f, "water.wav");
			}
		}

		/// <summary>
		/// Handler for objects that need an animation entry but no behaviour.
		/// </summary>
		public static void Nothing(ObjectView view)
		{
		}


		/// <summary>
		/// Mirrors the view horizontally by giving it a negative X scale.
		/// </summary>
		public static void Reverse(ObjectView view)
		{
			view.ScaleX = -1.0f;
		}


		/// <summary>
		/// One physics step for a loose marker: tilt-driven drift, gravity, floor and wall bounces,
		/// and friction. Y grows downward, so the floor has a larger Y than the roof at 0. The step
		/// is skipped while the object is moving, held or hidden.
		/// </summary>
		public static void Hopscotch_marker(ObjectView objectView)
		{
			DHObject o = objectView.Object;
			if(o.Moving || o.Held || o.Hidden)
				return;
			// The step factor relative to 20 ms: a 40 ms frame gives time = 2.0, which doubles
			// each displacement below.
			float time = ((float)Animator.Interval() /
			              0.02f); // multiplier of 20ms interval

			CCPoint previousPoint = new(o.Center.X - o.Vector_x, o.Center.Y - o.Vector_y);
			CCPoint savedCenter = o.Center;
			DHObject floorObject = o.MoveToSurface(o.Value("minz"));
			float floorPoint = o.Center.Y;
			// With no surface object, a nonzero "ground_point" overrides the floor height found
			// above.
			if(floorObject == null && o.Value("ground_point") != 0.0)
			{
				floorPoint = o.Value("ground_point");
			}
			o.Center = savedCenter;
			const float bounciness = 0.5f;
			bool didBounce = false;
			// Half the device's Y acceleration pushes the marker sideways. Values within ±0.1 are
			// zeroed, so a raw reading of 0.15 becomes 0.075 and then 0, and a phone held nearly
			// level causes no drift.
			double waterforce = DHHouse.SharedDHHouse().Accelerationy;
			waterforce /= 2.0;
			
			if(waterforce > 0d && waterforce < 0.1)
				waterforce = 0.0;
			if(waterforce < 0d && waterforce > -0.1)
				waterforce = 0.0;
			//move x,y
			o.Vector_x += (float)(waterforce * time);
			// Horizontal friction applies whenever the next step reaches the floor: 0.8^time, so
			// time 2 keeps 64% of Vector_x.
			if(o.Center.Y + o.Vector_y >= floorPoint)
			{
				o.Vector_x *= (float)Math.Pow(0.8, (double)(time)); //floor friction
			}
			// Falling (Vector_y > 0) and about to cross the floor.
			if(o.Center.Y + o.Vector_y >= floorPoint && o.Vector_y > 0.0) //hit bottom floor
			{
				// The marker bounces when it lands on an object, or when it is no more than one
				// step's Vector_y past the floor line. The test reduces to Center.Y < floorPoint +
				// Vector_y. If it is deeper than that it is only slowed.
				if(floorObject != null || o.Center.Y + o.Vector_y < floorPoint + o.Vector_y * 2.0)
				{
					//bouncing
					o.Vector_y = -o.Vector_y * bounciness + 2.0f;
					if(o.Vector_y < 3.0 * time && o.Vector_y > -3.0 * time)
						o.Vector_y = 0.0f;
					o.Center = new(o.Center.X, floorPoint + o.Vector_y);
					didBounce = true;
				} 
				else
				{
					o.Vector_y *= (float)Math.Pow(0.9, (double)time); //floor friction
				}

				// Landing on an object calls that object's placing interactions by reflection. The
				// action name gets its first letter capitalised to match a static method on
				// Interactions, and names with no matching method are skipped through the
				// null-conditional Invoke.
				if(floorObject != null) //hit another object
				{
					//loop through object's PlacableInteraction and call them
					foreach(DHInteraction interaction in floorObject.Interactions)
					{
						if(interaction.Placing)
						{
							MethodInfo info = typeof(Interactions).GetMethod(
								interaction.Action.Substring(0, 1).ToUpper() + interaction.Action.Substring(1));
							info?.Invoke(null, new object[] { objectView, objectView.RoomView.FindObjectView(floorObject) });
						}
					}
					// Later calls search for the surface starting from the object landed on.
					o.ValueValue("minz", floorObject.Z);
				}
			}
			else if(o.Center.Y >= floorPoint && o.Vector_y <= 0.0)
			{
				// On or below the floor and not falling: upward speed decays by 0.5^time. The
				// marker is snapped to the floor only when it rests on an object.
				o.Vector_y = o.Vector_y * (float)Math.Pow(bounciness, (double)(time)); //floor friction
				if(floorObject != null)
				{
					o.Center = new(o.Center.X, floorPoint);
					o.ValueValue("minz", floorObject.Z);
				}
			} else
			{
				// Gravity in the air: adds 1.3^time, which is 1.3 at time 1 and 1.69 at time 2,
				// not proportional to the frame length.
				o.Vector_y += (float)Math.Pow(1.3, (double)(time));
			}


			//wall bounce
			if(o.Center.X + o.Width / 2.0 >= o.Room.Width) //hit right wall
			{
				// Reflects off the right wall with 0.5^time damping and puts the right edge back
				// inside the room.
				o.Vector_x = -o.Vector_x * (float)Math.Pow(bounciness, (double)(time));
				o.Center = new(o.Room.Width - o.Width / 2.0f + o.Vector_x * time, o.Center.Y);
				didBounce = true;
			}
			// The left boundary tests the center, not the edge, against x = 20.
			if(o.Center.X < 20.0f) //hit left wall
			{
				o.Vector_x = -o.Vector_x * (float)Math.Pow(bounciness, (double)(time));
				o.Center = new(20.0f + o.Vector_x * time, o.Center.Y);
				didBounce = true;
			}
			// Moving up past Y 0: reflect with damping and restart from the new speed as a small
			// positive offset.
			if(o.Center.Y < 0.0 && o.Vector_y < 0.0) //hit the roof
			{
				o.Vector_y = -o.Vector_y * (float)Math.Pow(bounciness, (double)time);
				o.Center = new(o.Center.X, o.Vector_y);
				didBounce = true;
			}
			// Below Y 750 the marker is given a small upward speed, so it cannot keep sinking.
			if(o.Center.Y > 750.0)
			{
				o.Vector_y = -1.0f;
			}


			// Horizontal dead zone: speeds under 0.1·time are zeroed, so friction brings the
			// marker to a full stop.
			if(o.Vector_x < 0.1 * time && o.Vector_x > -0.1 * time)
				o.Vector_x = 0.0f;

			// Integrates the position, then copies it to the view. Depth is Z·200, the same layer
			// scale used elsewhere in this class.
			o.Center = new(o.Center.X + o.Vector_x * time, o.Center.Y + o.Vector_y * time);
			objectView.Center = o.Center;
			objectView.Layer.ZPosition = (int)o.Z * 200;
			if(didBounce) //bounces: play a sound
			{
				FISound sound = objectView.PlaySound();
				// Bounce volume follows speed: the square root of Vector_squared divided by 50, so
				// a speed of 25 plays at gain 0.5.
				sound.Gain = (float)Math.Sqrt(o.Vector_squared) / 50.0f;
			}
		}


		/// <summary>
		/// Attaches a new emitter centred on the object and starts it 10 units left of center and
		/// 20 above the bottom. There is no check for an existing emitter, so each call adds
		/// another one.
		/// </summary>
		public static void Fountain_init(ObjectView view)
		{
			ParticleEmitter particles = new(view.Bounds);
			view.AddSubview(particles);
			particles.Center = new(view.Object.Width / 2.0f, view.Object.Height / 2.0f);
			particles.StartAtParticle(new(view.Object.Width / 2.0f - 10.0f, view.Object.Height - 20), 
			                          typeof(FountainParticle), 350, 5.0f, "silence.wav");
			particles.Start();
		}

		/// <summary>
		/// Wets each person view standing in the fountain. A person is skipped when its layer depth
		/// divided by 200 is greater than the fountain's Z, or when its bottom-center point,
		/// converted into the fountain's coordinates, falls outside the fountain's bounds.
		/// </summary>
		public static void Fountain_soak(ObjectView fountain)
		{
			foreach(DHView view in fountain.RoomView.Subviews)
			{
				if(fountain == view)
					continue;
				// Every other subview of the room view is cast to ObjectView.
				ObjectView childView = (ObjectView)view;
				if(!childView.Object.IsType("person") ||
				   childView.Layer.ZPosition / 200 > fountain.Object.Z || 
				   !CGRect.ContainsPoint(fountain.Bounds, fountain.ConvertPointFromView(new( 
					                          childView.Object.Width / 2.0f, childView.Object.Height), childView)))
				{
					continue;
				}
				// Fountain spray sets "wet" to 40; Soak sets 100.
				childView.Object.ValueValue("wet", 40);
				// Candles anywhere in the person's view tree are put out, along with the flame
				// object attached to them.
				foreach(DHView subview in childView.AllSubViews)
				{
					if(!(subview is ObjectView wetView))
						continue;
					if(!wetView.Object.Name.IsEqualToString("candle"))
					{
						continue;
					}
					wetView.Object.BoolValue("on", false);
					wetView.Object.GetObjectOn("flame").BoolValue("on", false);
				}
			}
		}

		/// <summary>
		/// While the shower is on, every person in every view tree of the room gets "wet" 100 and
		/// every candle is put out. There is no position test.
		/// </summary>
		public static void Soak(ObjectView shower)
		{
			if(!shower.Object.Bool("on"))
			{
				return;
			}
			foreach(DHView view in shower.RoomView.Subviews)
			{
				if(shower == view)
					continue;
				foreach(DHView childView in view.AllSubViews)
				{
					if(!(childView is ObjectView soakedView))
						continue;
					if(soakedView.Object.IsType("person"))
					{
						soakedView.Object.ValueValue("wet", 100);
					}

					if(!soakedView.Object.Name.IsEqualToString("candle"))
						continue;
					soakedView.Object.BoolValue("on", false);
					soakedView.Object.GetObjectOn("flame").BoolValue("on", false);
				}
			}
		}

		/// <summary>
		/// Random volume 0.25 to 0.70 and pitch 1.000 to 1.045, in ten steps each, so repeated key
		/// presses sound different.
		/// </summary>
		public static void Keyboard(ObjectView keyboard)
		{
			FISound sound = keyboard.PlaySound();
			sound.Gain = (Utils.arc4random() % 10) / 20.0f + 0.25f;
			sound.Pitch = (Utils.arc4random() % 10) / 200.0f + 1.0f;
		}

		/// <summary>
		/// The control and the monitor may be separate objects. If the one touched is not the
		/// monitor, the monitor is found by name in the same room.
		/// </summary>
		public static void Change_monitor(ObjectView view)
		{
			ObjectView monitor = view;
			if(!view.Object.Name.IsEqualToString("monitor"))
			{
				monitor = view.RoomView.FindObjectViewWithName("monitor");
			}
			//cycle through states
			if(monitor.Object.State.IsEqualToString(""))
			{
				monitor.Object.State = "2";
			} else if(monitor.Object.State.IsEqualToString("2"))
			{
				monitor.Object.State = "3";
			} else if(monitor.Object.State.IsEqualToString("3"))
			{
				monitor.Object.State = "4";
			} else if(monitor.Object.State.IsEqualToString("4"))
			{
				monitor.Object.State = "";
			}
			monitor.UpdateImage();
		}

		//moves the lift doors into the door holder and places them
		public static void Init_lift(ObjectView view)
		{
			// The lift controller is a separate object, found by the UID stored in "controller".
			DHObject o = DHHouse.GetObjectWithUID(view.Object.String("controller"));

			int floor = (int)view.Object.Value("floor");
			ObjectView doorHolder = view.RoomView.FindObjectViewWithName("door holder");
			ObjectView leftDoor = view.RoomView.FindObjectViewWithName("lift door left");
			ObjectView rightDoor = view.RoomView.FindObjectViewWithName("lift door right");

			doorHolder.AddSubview(leftDoor);
			doorHolder.AddSubview(rightDoor);
			// Places both doors side by side inside the holder, in its own coordinates: left
			// center at half its width, right center one left-door width further. This is the
			// closed layout that Lift_doors uses as its closed targets.
			leftDoor.Object.Center = new(leftDoor.Object.Width / 2.0f, leftDoor.Object.Height / 2.0f);
			rightDoor.Object.Center = new(rightDoor.Object.Width / 2.0f + leftDoor.Object.Width, rightDoor.Object.Height / 2.0f);

			bool doorIsOpen = o.Bool("dooropen");
			
			// An open door is shown only on the floor where the lift is. A room equal to the room
			// at ("floor0x", "floor0y") is floor 0; any other room counts as floor 1.
			if(doorIsOpen)
			{
				floor = (int)o.Value("floor");
				int viewFloor;
				DHHouse house = DHHouse.SharedDHHouse();
				DHRoom floor0Room = house.GetRoomAtPositionLeftHeight((int)o.Value("floor0x"), (int)o.Value("floor0y"));
				viewFloor = view.RoomView.Room == floor0Room ? 0 : 1;
				if(floor != viewFloor)
				{
					doorIsOpen = false;
				}
			}
			
			if(doorIsOpen)
			{
				leftDoor.Object.Center = new(leftDoor.Object.Center.X - leftDoor.Object.Width, leftDoor.Object.Center.Y);
				rightDoor.Object.Center = new(rightDoor.Object.Center.X + rightDoor.Object.Width, rightDoor.Object.Center.Y);
			}
			leftDoor.Center = leftDoor.Object.Center;
			rightDoor.Center = rightDoor.Object.Center;
			doorHolder.ClipsToBounds = true;
		}

		//when the user presses the button
		public static void Call_lift(ObjectView cv)
		{
			// Button outside the lift. Presses are ignored while the lift is moving.
			DHObject o = DHHouse.GetObjectWithUID(cv.Object.String("controller"));
			if(o.Bool("moving"))
				return;
			int floor = (int)o.Value("floor");
			//if the user is already on that floor, open the door
			if(floor == cv.Object.Value("thisfloor"))
			{
				o.BoolValue("awaiting move", false);
				o.StringValue("direction", "");
				o.BoolValue("moving", false);
				if(!o.Bool("dooropen"))
				{
					//play ding noise
					cv.RoomView.PlaySoundMustFinish("elevator_ding", false);
					ObjectView door = cv.RoomView.FindObjectViewWithName("door holder");
					door.StopSound();
					door.PlaySound();
				}
				o.BoolValue("dooropen", true);
			} //otherwise, close doors, schedule a move
			else if(!o.Bool("awaiting move"))
			{
				o.BoolValue("awaiting move", true);
				o.BoolValue("dooropen", false);
				if(cv.Object.Value("thisfloor") == 0.0) //if on floor 1, move down
				{
					o.StringValue("direction", "down");
				} 
				else //if on floor 0, move up
				{
					o.StringValue("direction", "up");
				}
				// Lift_move checks "awaiting move" again when it fires. A press on the lift's own
				// floor during these 2 s clears that flag and cancels the trip.
				new TimerCall<DHObject>(Lift_move, o, 2.0f);
			}
		}

		/// <summary>
		/// One easing step toward the open or closed door positions. Called repeatedly, it slides
		/// the doors. The target depends on "dooropen" and on whether the lift is on this room's
		/// floor.
		/// </summary>
		public static void Lift_doors(ObjectView v)
		{
			DHObject o = DHHouse.GetObjectWithUID(v.Object.String("controller"));
			bool dooropen = o.Bool("dooropen");
			//only open the door on the right floor
			if(dooropen)
			{
				int floor = (int)o.Value("floor");
				int viewFloor;
				DHHouse house = DHHouse.SharedDHHouse();
				DHRoom floor0Room = house.GetRoomAtPositionLeftHeight((int)o.Value("floor0x"), (int)o.Value("floor0y"));
				viewFloor = v.RoomView.Room == floor0Room ? 0 : 1;
				if(floor != viewFloor)
				{
					dooropen = false;
				}
			}


			//move the doors
			ObjectView leftDoor = v.RoomView.FindObjectViewWithName("lift door left");
			float leftDoorTargetPosition;
			float nextOffset;
			if(dooropen)
			{
				// Open target for the left door: centered half a width outside the holder's left
				// edge, so fully hidden.
				leftDoorTargetPosition = -leftDoor.Object.Width / 2.0f;
				nextOffset = leftDoor.Object.Width / 2.0f;
			}
			else
			{
				leftDoorTargetPosition = leftDoor.Object.Width / 2.0f;
				nextOffset = -leftDoor.Object.Width / 2.0f;
			}

			float leftCurrentPosition = leftDoor.Object.Center.X;

			// Speed is 1/80 of the remaining distance per 20 ms, multiplied by 4 once that falls
			// below 1 unit. A door 100 units away moves 1.25; at 40 units it moves 0.5·4 = 2.
			float xdif = (leftDoorTargetPosition - leftCurrentPosition) / 80.0f;
			if(Math.Abs(xdif) < 1.0)
			{
				xdif *= 4.0f;
			}

			float time = (float)Animator.Interval() /
						 0.02f; // multiplier of 20ms interval

			leftCurrentPosition += xdif * time;
			leftDoor.Object.Center = new(leftCurrentPosition, leftDoor.Object.Center.Y);
			leftDoor.Center = leftDoor.Object.Center;

			ObjectView rightDoor = leftDoor.RoomView.FindObjectViewWithName("lift door right");
			float rightDoorTargetPosition;
			if(dooropen)
			{
				// Open target for the right door: half its width beyond its closed center plus one
				// width, which is past the holder's right edge.
				rightDoorTargetPosition = leftDoor.Object.Width + 1.5f * rightDoor.Object.Width;
				nextOffset = leftDoor.Object.Width + rightDoor.Object.Width / 2.0f;
			}
			else
			{
				nextOffset = leftDoor.Object.Width + 1.5f * rightDoor.Object.Width;
				rightDoorTargetPosition = leftDoor.Object.Width + rightDoor.Object.Width / 2.0f;
			}

			float rightCurrentPosition = rightDoor.Object.Center.X;

			xdif = (rightDoorTargetPosition - rightCurrentPosition) / 80.0f;
			if(Math.Abs(xdif) < 1.0)
			{
				xdif *= 4.0f;
			}

			rightCurrentPosition += xdif * time;
			rightDoor.Object.Center = new(rightCurrentPosition, rightDoor.Object.Center.Y);
			rightDoor.Center = rightDoor.Object.Center;
		}

		/// <summary>
		/// Button inside the lift. The floor-1 button sends it down and any other value sends it
		/// up. The move starts after 4 s, and presses while a move is pending are ignored.
		/// </summary>
		public static void Lift_change_floor(ObjectView button)
		{
			DHObject d = DHHouse.GetObjectWithUID(button.Object.String("controller"));
			if(d.Bool("awaiting move"))
				return;
			d.BoolValue("awaiting move", true);
			d.BoolValue("dooropen", false);
			if(button.Object.Value("floor") == 1.0)
			{
				d.StringValue("direction", "down");
			}
			else
			{
				d.StringValue("direction", "up");
			}
			// Records whether the press came from this device's own touch.
			d.BoolValue("localtouch", button.MPCisLocalTouch);
			new TimerCall<DHObject>(Lift_move, d, 4.0f);
			ObjectView dh = button.RoomView.FindObjectViewWithName("door holder");

			//play switch, and hum
			dh.StopSound();
			dh.PlaySound();
		}

		/// <summary>
		/// Runs the trip. It flips "floor" between 0 and 1, carries every movable object standing
		/// on the lift floor into the destination room, and keeps the viewer with the lift. At the
		/// end it schedules the doors to open.
		/// </summary>
		public static void Lift_move(DHObject liftController)
		{
			if(!liftController.Bool("awaiting move"))
				return;
			
			liftController.BoolValue("moving", true);
			DHHouse house = DHHouse.SharedDHHouse();
			DHRoom floor0Room = house.GetRoomAtPositionLeftHeight((int)liftController.Value("floor0x"), 
			                                                      (int)liftController.Value("floor0y"));
			DHRoom floor1Room = house.GetRoomAtPositionLeftHeight((int)liftController.Value("floor1x"), 
			                                                      (int)liftController.Value("floor1y"));
			
			// The room is chosen from the old floor value before it is flipped: 1 − floor turns 0
			// into 1 and 1 into 0.
			int sourceFloor = (int)liftController.Value("floor");
			
			DHRoom sourceRoom = sourceFloor == 0 ? floor0Room : floor1Room;
			
			sourceFloor = 1 - sourceFloor;
			liftController.ValueValue("floor", sourceFloor);
			
			DHRoom destRoom = sourceFloor == 0 ? floor0Room : floor1Room;
			
			// "lift floor" is looked up in the controller's room. Its horizontal span and the Y of
			// its bottom edge define what counts as inside the lift.
			DHObject floorArea = liftController.Room.FindObjectWithName("lift floor");
			float leftSide = floorArea.Center.X - floorArea.Width / 2.0f;
			float rightSide = floorArea.Center.X + floorArea.Width / 2.0f;
			float floorHeight = floorArea.Center.Y + floorArea.Height / 2.0f;
			
			// Iterates a copy, because MoveObjectToRoom takes objects out of sourceRoom.Objects
			// during the loop.
			foreach(DHObject o in new List<DHObject>(sourceRoom.Objects))
			{
				// An object is carried when it is movable, its Z is at most the floor's bottom Y,
				// and its center X lies within the floor's left and right sides.
				if(!o.Movable || !(o.Z <= floorHeight))
					continue;
				if(!(o.Center.X >= leftSide) || !(o.Center.X <= rightSide))
					continue;
				sourceRoom.MoveObjectToRoom(o, destRoom);
			}
			
			// If the player is watching the destination, the newly arrived objects need a
			// relayout.
			if(DHHouse.Controller.CurrentRoomView.Room == destRoom)
			{
				DHHouse.Controller.CurrentRoomView.ContentsNeedLayout();
				FetcherView.SharedFetcherView.SetNeedsLayout();
			}
			// If the player was riding in the source room, the view switches to the destination.
			if(DHHouse.Controller.CurrentRoomView.Room == sourceRoom)
			{
				MPCHandler mpc = MPCHandler.Singleton();
				
				DHHouse.Controller.GotoRoomOffset(destRoom, 0);
			}
			
			liftController.BoolValue("awaiting move", false);
			// Clearing the flag before scheduling lets later presses queue a new move. "moving"
			// stays true until the doors open, which blocks Call_lift meanwhile.
			new TimerCall<DHObject>(Lift_open_door, liftController, 2.0f);
		}
		
		/// <summary>
		/// Ends the trip: opens the doors, clears the direction and the moving flag, and dings in
		/// whichever room is on screen. That room may have no door holder, so it is null-checked.
		/// </summary>
		public static void Lift_open_door(DHObject liftController)
		{
			liftController.BoolValue("dooropen", true);
			liftController.StringValue("direction", "");
			liftController.BoolValue("moving", false);
			
			DHHouse.Controller.CurrentRoomView.PlaySoundMustFinish("elevator_ding", false);
			ObjectView door = DHHouse.Controller.CurrentRoomView.FindObjectViewWithName("door holder");
			if(door != null)
			{
				door.StopSound();
				door.PlaySound();
			}
		}
#region arrow
		
		// Arrows are like the lift signals; they are context sensitive to
		// whether the lift is on the same floor.
		
		public static void Lift_signal_down(ObjectView arrow)
		{
			// Hidden while the doors are open or the lift is not heading down. Otherwise it
			// blinks, visible only while the clock's millisecond is 400 or less, about 40% of each
			// second.
			DHObject d = DHHouse.GetObjectWithUID(arrow.Object.String("controller"));
			if(d.Bool("dooropen") || !d.String("direction").IsEqualToString("down")) 
			{
				arrow.Hidden = true;
			} 
			else if(DateTime.Now.Millisecond > 400) 
			{
				arrow.Hidden = true;
			} 
			else 
			{
				arrow.Hidden = false;
			}
		}
		
		public static void Lift_signal(ObjectView arrow)
		{
			DHObject d = DHHouse.GetObjectWithUID(arrow.Object.String("controller"));
			// Hidden when the doors are open, the direction is null, or the lift is heading away
			// from this arrow's floor. An "up" trip hides the floor-0 arrow and a "down" trip
			// hides the floor-1 arrow. Otherwise it blinks in the opposite phase to the up and
			// down arrows.
			if(d.Bool("dooropen") || 
                (d.String("direction") == null || ((d.String("direction").IsEqualToString("up") && arrow.Object.Value("floor") == 0.0) ||
				                                     (d.String("direction").IsEqualToString("down") && arrow.Object.Value("floor") == 1.0)))) 
			{
				arrow.Hidden = true;
			}
			else if(DateTime.Now.Millisecond > 400)
			{
				arrow.Hidden = false;
			}
			else
			{
				arrow.Hidden = true;
			}
		}
		
		public static void Lift_signal_up(ObjectView arrow)
		{
			DHObject d = DHHouse.GetObjectWithUID(arrow.Object.String("controller"));
			// Same as Lift_signal_down, but for an "up" trip.
			if(d.Bool("dooropen") || !(d.String("direction").IsEqualToString("up"))) 
			{
				arrow.Hidden = true;
			}
			else if(DateTime.Now.Millisecond > 400)
			{
				arrow.Hidden = true;
			} 
			else 
			{
				arrow.Hidden = false;
			}
		}
#endregion

		public static void Init_closet(ObjectView closet)
		{
			// Clipping keeps items inside the closet from drawing outside its bounds.
			closet.ClipsToBounds = true;
		}

		public static void Init_footprint(ObjectView footprint)
		{
			// Applies the stored alpha and mirrors right-foot prints. Prints more than 300 s older
			// than their "timestamp" are destroyed the next time this runs.
			footprint.Alpha = footprint.Object.Value("alpha");
			if(footprint.Object.Bool("right"))
			{
				footprint.ScaleX = -1.0f;
			}
			
			DateTime? ts = footprint.Object.ObjectValue("timestamp").ToObject() as DateTime?;
			double t = DateTime.Now.Subtract(ts.Value).TotalSeconds;
			if(t <= 300.0)
			{
				return;
			}

			footprint.Destroy();
		}

		public static void Create_footprints(ObjectView view)
		{
			// Proceeds only when the random roll is 0 through 10.
			if(Utils.arc4random() % 100 > 10) //10% chance
			{
				return;
			}

			int numberOfFootprints = view.Object.Room.FindObjectsWithType("footprint").Count;

			// Does nothing once the room holds more than 5 footprints.
			if(numberOfFootprints > 5)
			{
				return;
			}

			// Describes a new footprint as a property-list dictionary: at the left edge with a
			// random Y, very faint, and stamped with the current time. Init_footprint, named as
			// its animation, uses that time to expire it.
			NSDictionary footprintsDict = new();
			footprintsDict.SetObjectForKey("footprint", "name");
			footprintsDict.SetObjectForKey("footprint", "type");
			footprintsDict.SetObjectForKey("footprint1.png", "image");
			if(Utils.arc4random() % 100 > 50)
				footprintsDict.SetObjectForKey("footprint2.png", "image");
			footprintsDict.SetObjectForKey("init_footprint", "animation");
			footprintsDict.SetValueForKey(NSObject.Wrap(0L), "x");
			footprintsDict.SetValueForKey(NSObject.Wrap(580 + Utils.arc4random() % 160), "y"); // 580..739
			footprintsDict.SetValueForKey(NSObject.Wrap(1L), "z");
			footprintsDict.SetValueForKey(NSObject.Wrap(0.07), "alpha");
			// The print is a right foot when a roll of 0–9 is above 4, half of the possible
			// values.
			footprintsDict.SetValueForKey(NSObject.Wrap(Utils.arc4random() % 10 > 4), "right");
			footprintsDict.SetObjectForKey(DateTime.Now, "timestamp");
			
			DHObject tr = new DHObject(footprintsDict, view.Object.Room);
			view.Object.Room.AddObject(tr);
			
			
			//generate more footprints in one line
			float poxX = (int)tr.Center.X;
			int poxY = (int)tr.Center.Y;
			float alpha = tr.Value("alpha");
			while(poxX < view.Object.Room.Width - 150.0)
			{
				poxX += tr.Width * 1.20f;
				DHObject copy = tr.Copy();
				view.Object.Room.AddObject(copy);
				poxY += Utils.arc4random() % 20 - 10;
				copy.Center = new(poxX, poxY);
				// Alpha rises by 0.08 per print in the left half and falls by 0.08 in the right
				// half. Starting at 0.07, the trail is strongest near the middle and fades toward
				// both ends.
				if(poxX > view.Object.Room.Width / 2.0f)
				{
					alpha -= 0.08f;
				} 
				else
				{
					alpha += 0.08f;
				}
				copy.ValueValue("alpha", alpha);
			}
			view.RoomView.LayoutContents();
		}


		/// <summary>
		/// One step of a smoke puff: opacity is capped at 0.6, then it grows by 0.04 scale and
		/// loses 0.03 alpha per call. From 0.6 it fades out in about 20 calls. It drifts by its
		/// vector each call, with no frame-time scaling.
		/// </summary>
		public static void Spraypuff(ObjectView smoke)
		{
			DHObject o = smoke.Object;
			if(smoke.Alpha < 0.001)
			{
				smoke.Destroy();
			}
			if(smoke.Alpha > 0.6)
			{
				smoke.Alpha = 0.6f;
			}
			smoke.Scale += 0.04f;
			smoke.Alpha -= 0.03f;
			o.Center = new(o.Center.X + o.Vector_x, o.Center.Y + o.Vector_y);
			smoke.Layer.ZPosition = (int)o.Z * 200;
			smoke.Center = o.Center;
		}


		/// <summary>
		/// Subviews at scale 1.0 fade by 0.002 per call, and any subview below 0.05 alpha is
		/// destroyed. A mark that starts fully opaque lasts about 475 calls.
		/// </summary>
		public static void Glass_surface(ObjectView glass)
		{
			foreach(DHView sub in new CCRawList<DHView>(glass.Subviews, false))
			{
				if(sub.Scale == 1.0)
				{
					sub.Alpha -= 0.002f;
				}
				if(sub.Alpha < 0.05)
				{
					((ObjectView)sub).Destroy();
				}
			}
		}


		/// <summary>
		/// Toggles the stored "on" flag and plays the switch sound.
		/// </summary>
		public static void Ceiling_fan_switch(ObjectView fan)
		{
			bool f = fan.Object.Bool("on");
			fan.Object.BoolValue("on", !f);
			fan.RoomView.PlaySoundMustFinish("switch", false);
		}


		/// <summary>
		/// The fan's view is always kept hidden.
		/// </summary>
		public static void Ceiling_fan(ObjectView fan)
		{
			fan.Hidden = true;
		}

		/// <summary>
		/// Instance entry point that forwards to the static Book_write.
		/// </summary>
		public void MPC_book_write(ObjectView book)
		{
			Book_write(book);
		}

		//books show your writings when they are open
		public static void Book_write(ObjectView book)
		{
			DHView v;
			// Any state other than the three open ones hides the writing views already created,
			// and creates none.
			if(!book.Object.Position_state.IsEqualToString("open") &&
			   !book.Object.Position_state.IsEqualToString("openleft") &&
			   !book.Object.Position_state.IsEqualToString("opendown"))
			{
				if(book.Subviews.Count == 0)
				{
					return;
				}
				foreach(DHView view in book.Subviews)
				{
					view.Hidden = true;
				}
				return;
			}
			// The first time the book is opened, the writing image is placed in a container masked
			// by the open-book image, so it shows only inside the pages. Later calls rely on that
			// container being subview 0 and the image being its subview 0.
			if(book.Subviews.Count == 0)
			{
				v = new DHImageView(DHImage.ImageNamed("school-book-writing.png"));
				DHView superwrite = new(v.Frame);
				superwrite.Center = new(book.Object.Width / 2.0f, book.Object.Height / 2.0f);
				book.AddSubview(superwrite);
				superwrite.AddSubview(v);
				DHImage mask = DHImage.ImageNamed("school-book-open.png");
				DHLayer maskLayer = new();
				maskLayer.Frame = CGRect.Make(0.0f, 0.0f, mask.Size.Width, mask.Size.Height);
				maskLayer.Contents = mask.CGImage;
				superwrite.Layer.Mask = maskLayer;
			} else
			{
				v = book.Subviews[0];
				v = v.Subviews[0];
			}

			// A "writing" of 0 hides the container. For other values, cP = writing/160 + 0.4, so
			// writing 48 gives 0.7 and xoff = −0.3·width.
			float cP = book.Object.Value("writing");
			if(cP == 0.0f)
				v.Superview.Hidden = true;
			else
				v.Superview.Hidden = false;

			//cP from 0.4 to 1.0
			cP = cP / 160.0f + 0.4f;
			float xoff = -((1.0f - cP) * book.Object.Width);
			if(book.Object.Position_state.IsEqualToString("openleft"))
				xoff = -xoff;
			CCPoint dest = new(book.Object.Width / 2.0f + xoff,
				                 book.Object.Height / 2.0f);
			// The masked container moves by xoff while the image moves by −xoff inside it. The
			// mask window slides over text that stays roughly in place, showing more as "writing"
			// grows. "openleft" slides the other way.
			if(!dest.Equals(v.Superview.Center))
			{
				v.Superview.Center = dest;
				v.Center = new(book.Object.Width / 2.0f - xoff,
					             book.Object.Height / 2.0f);
			}

			if(v.Hidden)
				v.Hidden = false;

			// Left-opening and downward-opening books mirror the writing. A downward-opening book
			// is also rotated 52 degrees.
			if(book.Object.Position_state.IsEqualToString("openleft") || book.Object.Position_state.IsEqualToString("opendown"))
			{
				v.Superview.ScaleX = -1;
				v.ScaleX = -1;
				if(book.Object.Position_state.IsEqualToString("opendown"))
				{
					book.Rotation = 52.0f;
				}
			} 
			else
			{
				v.Superview.ScaleX = 1;
				v.ScaleX = 1;
			}
		}


		public static void Hide_advert(ObjectView ad)
		{

			ObjectView door = ad.RoomView.FindObjectViewWithName("entrance arrow");
			// Over 0.3 s, fades the entrance arrow in and the advert out, then hides the advert
			// once the animation completes.
			DHView.Animate(0.3,
			               () => {
				               door.Alpha = 1.0f;
				               ad.Alpha = 0.0f;
			               }, (bool finished) =>  { ad.Hidden = true; });
		}

		public static void Arrow_to_house(ObjectView arrow)
		{
			ObjectView advert = arrow.RoomView.FindObjectViewWithName("advert");
			advert.Hidden = true;
			//blocked
			if(!DHHouse.AppPresentSynced("mybriroviahouse", true))
			{
				// Every not-ready path blocks the way up. Only the open path in room 3 from the
				// left clears it again.
				arrow.RoomView.Room.BlockUp = true; //fill in the gap on this room
				if(!DHHouse.AppPresentSynced("mybriroviahouse", false)) //not installed, lock and mark as not there
				{
					if(arrow.Object.State.IsEqualToString("icon"))
					{
						return;
					}
					arrow.Object.State = "icon";
				} 
				else //not synced but present, so mark as necessary for blocking, but not for activation
				{
					// When the update-warning preference is off, the arrow is removed rather than
					// shown as blocked.
					if(!Utils.GetBoolPref("show_update_warning"))
					{
						arrow.RemoveFromSuperview();
						return;
					}
					if(arrow.Object.State.IsEqualToString("blocked"))
					{
						return;
					}
					arrow.Object.State = "blocked";
				}
			}
			else //present and synced
			{
				if(arrow.Object.State.IsEqualToString("open"))
				{
					return;
				}
				arrow.Object.State = "open";
				if(arrow.Object.Room.RoomNumFromLeft == 3) //the room for entering into school
				{
					arrow.RoomView.Room.BlockUp = false;
				}
			}
			arrow.UpdateImage();
			arrow.Center = arrow.Object.Center;
			
			//this is done to cause next frame to be redisplayed, fixing control bug
			new TimerCall<ObjectView>(arrow.SetNeedsDisplay, 0.2f);
		}
		
		public static void Arrow_to_street(ObjectView arrow)
		{
			// Arrows below the room's screen edge (larger Y) are pulled up to it. Z follows the
			// new Y, so depth sorting matches the position.
			if(arrow.RoomView.Room.GetScreenEdge() >= arrow.Center.Y)
				return;
			arrow.Center = new(arrow.Center.X, arrow.RoomView.Room.GetScreenEdge());
			arrow.Object.Z = arrow.Center.Y;
			arrow.Layer.ZPosition = (int)arrow.Object.Z * 200;
		}

		//same as arrow_to_house, but without blocking the room
		public static void Arrow_to_stores(ObjectView arrow)
		{
			// The advert is optional here and null-checked.
			ObjectView advert = arrow.RoomView.FindObjectViewWithName("advert");
			if(advert != null)
			{
				advert.Hidden = true;
			}
			
			// Same icon, blocked and open states as Arrow_to_house, checked against the key for
			// this destination. The room's BlockUp is never changed.
			if(!DHHouse.AppPresentSynced("mybriroviastores", true))
			{
				if(!DHHouse.AppPresentSynced("mybriroviastores", false)) //not installed, lock and mark as not there
				{
					if(arrow.Object.State.IsEqualToString("icon"))
					{
						return;
					}
					arrow.Object.State = "icon";
				} 
				else //not synced but present, so mark as necessary for blocking, but not for activation
				{
					if(!Utils.GetBoolPref("show_update_warning"))
					{
						arrow.RemoveFromSuperview();
						return;
					}
					if(arrow.Object.State.IsEqualToString("blocked"))
					{
						return;
					}
					arrow.Object.State = "blocked";
				}
			} 
			else //present and synced
			{
				if(arrow.Object.State.IsEqualToString("open"))
				{
					return;
				}
				arrow.Object.State = "open";
			}

			arrow.UpdateImage();
			arrow.Center = arrow.Object.Center;
			new TimerCall<ObjectView>(arrow.SetNeedsDisplay, 0.2f);
		}

		public static void Arrow_to_school(ObjectView arrow)
		{
			// The advert is optional here and null-checked.
			ObjectView advert = arrow.RoomView.FindObjectViewWithName("advert");
			if(advert != null)
			{
				advert.Hidden = true;
			}
			
			// Same three-state logic as Arrow_to_stores for this destination's key. It never
			// changes room blocking.
			if(!DHHouse.AppPresentSynced("mybriroviaschool", true))
			{
				if(!DHHouse.AppPresentSynced("mybriroviaschool", false)) //not installed, lock and mark as not there
				{
					if(arrow.Object.State.IsEqualToString("icon"))
					{
						return;
					}
					arrow.Object.State = "icon";
				} 
				else //not synced but present, so mark as necessary for blocking, but not for activation
				{
					if(!Utils.GetBoolPref("show_update_warning"))
					{
						arrow.RemoveFromSuperview();
						return;
					}
					if(arrow.Object.State.IsEqualToString("blocked"))
					{
						return;
					}
					arrow.Object.State = "blocked";
				}
			}
			else //present and synced
			{
				if(arrow.Object.State.IsEqualToString("open"))
				{
					return;
				}
				arrow.Object.State = "open";
			}
			arrow.UpdateImage();
			arrow.Center = arrow.Object.Center;
			
			//this is done to cause next frame to be redisplayed, fixing control bug
			new TimerCall<ObjectView>(arrow.SetNeedsDisplay, 0.2f);
		}

		public static void Arrow_to_hospital(ObjectView arrow)
		{
			// The advert is optional here and null-checked.
			ObjectView advert = arrow.RoomView.FindObjectViewWithName("advert");
			if(advert != null)
			{
				advert.Hidden = true;
			}
			
			// Same three-state logic for this destination's key. State, image and center change
			// only when the state differs, followed by a delayed redisplay.
			if(!DHHouse.AppPresentSynced("mybriroviahospital", true))
			{
				if(!DHHouse.AppPresentSynced("mybriroviahospital", false)) //not installed, lock and mark as not there
				{
					if(arrow.Object.State.IsEqualToString("icon"))
					{
						return;
					}
					arrow.Object.State = "icon";
				}
				else //not synced but present, so mark as necessary for blocking, but not for activation
				{
					if(!Utils.GetBoolPref("show_update_warning"))
					{
						arrow.RemoveFromSuperview();
						return;
					}
					if(arrow.Object.State.IsEqualToString("blocked"))
					{
						return;
					}
					arrow.Object.State = "blocked";
				}
			}
			else //present and synced
			{
				if(arrow.Object.State.IsEqualToString("open"))
				{
					return;
				}
				arrow.Object.State = "open";
			}
			arrow.UpdateImage();
			arrow.Center = arrow.Object.Center;
			
			//this is done to cause next frame to be redisplayed, fixing control bug
			new TimerCall<ObjectView>(arrow.SetNeedsDisplay, 0.2f);
		}
	}
}
