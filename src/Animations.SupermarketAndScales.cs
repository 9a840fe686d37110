/*
 * Animation and setup callbacks for shop-scene objects: a conveyor belt and rollers that carry
 * items, a trolley and a chair with simple physics, flowers that wilt and a bucket that restocks,
 * a mouse that nibbles food and runs off, a swinging doorbell, weighing scales with LCD readouts,
 * beaker smoke emitters, and an ATM that pays out after repeated presses. Each method takes an
 * ObjectView and reads or writes its DHObject model, then copies the model's Center onto the view.
 * State that must last between calls is kept in object values (offset, flowersage, weightshowing,
 * costkilo, buttonspressed, ringing) and temp objects (texture, readout labels). So each init
 * method must run before the methods that read what it stores.
 */
using System;
using System.Collections.Generic;
using Claunia.PropertyList;
using ExtensionMethods;
using MyExtensions = ExtensionMethods.MyExtensions;
using CocosSharp;

namespace BriroVia
{
	partial class Animations
	{
		/// <summary>
		/// Moves the belt one unit per call. If any resting item straddles the point 5 units in
		/// from the right end, nothing moves at all. Example: Width 300 and an item centred at 290
		/// with width 20 spans 280–300, so it covers 295 and the belt stays still.
		/// </summary>
		public static void Sm_conveyer(ObjectView objectView)
		{
			DHObject theHouse = objectView.Object;
			// The texture view must already be stored as a temp object. Its "offset" value counts
			// scroll steps between calls.
			ObjectView texture = theHouse.TempObject("texture") as ObjectView;
			int offset = (int)texture.Object.Value("offset");
			//
			float x1 = 0;
			float x2 = theHouse.Width;
			//
			foreach (ObjectView surfaceView in objectView.Subviews)
			{
				// The check against objectView leaves out the belt itself. It also means only
				// items that are not being dragged can block the belt.
				if (surfaceView != objectView
					&& !surfaceView.Object.Moving
					&& surfaceView.Object.Center.X - surfaceView.Object.Width / 2 < x2 - 5
					&& surfaceView.Object.Center.X + surfaceView.Object.Width / 2 > x2 - 5)
				{
					return;
				}
			}
			// Pushes each resting item whose right edge lies strictly between 0 and Width. Items
			// that have gone past the end are left where they are.
			foreach (ObjectView surfaceView in objectView.Subviews)
			{
				if (surfaceView != objectView
					&& !surfaceView.Object.Moving
					&& surfaceView.Object.Center.X + surfaceView.Object.Width / 2 > x1
					&& surfaceView.Object.Center.X + surfaceView.Object.Width / 2 < x2)
				{
					surfaceView.Object.Center = new CCPoint(surfaceView.Object.Center.X + 1, surfaceView.Object.Center.Y);
					surfaceView.Center = surfaceView.Object.Center;
				}
			}
			// The texture shifts one unit per call and jumps back 25 after the 25th step. Its net
			// displacement therefore stays within 0 to 24 units of where it started.
			texture.Center = new CCPoint(texture.Center.X + 1, texture.Center.Y);
			offset++;
			if (offset >= 25)
			{
				texture.Center = new CCPoint(texture.Center.X - 25, texture.Center.Y);
				offset = 0;
			}
			// Stores the counter so the next call carries on the same 25-step cycle.
			texture.Object.ValueValue("offset", offset);
		}

        /// <summary>
        /// Speeds up each resting item on the rollers by 0.1 per call and tilts it. Items that have
        /// just rolled off with speed above 0.5 get a short wobble and a sound. Background volume
        /// follows the items' combined speed.
        /// </summary>
        public static void Sm_rollers(ObjectView objectView)
        {
            AVAudioPlayer ap = objectView.BackgroundSound;
            // The looping sound is started once, muted. After that only its volume changes, so it
            // is silent while nothing rolls.
            if(ap == null)
            {
                ap = objectView.PlayBackgroundSound("rollers.wav");
                ap.Volume = 0;
            }
            // 
            float totalVel = 0;
            float angle1 = 4;
            DHObject theHouse = objectView.Object;
            //
            float x1 = 0f;
            float x2 = theHouse.Width;
            //
            foreach (ObjectView item in objectView.Subviews)
            {
                if (item != objectView && !item.Object.Moving)
                {
                    // Only items whose right edge is still within the roller's width are pushed.
                    // Example: Vector_x 1.0 becomes 1.1, X goes from 100 to 101.1, and Y drops by
                    // 0.002 × 100 = 0.2.
                    if (item.Object.Center.X + item.Object.Width / 2 > x1
                        && item.Object.Center.X + item.Object.Width / 2 < x2)
                    {
                        item.Object.Vector_x += 0.1f;
                        item.Object.Center = new CCPoint(item.Object.Center.X + item.Object.Vector_x,
                            item.Object.Center.Y + 0.002f * (item.Object.Center.X));
                        // Adds up the speeds of all pushed items for the volume calculation below.
                        totalVel += item.Object.Vector_x;
                        item.Center = item.Object.Center;
                        item.Rotation = angle1;
                    }
                    else if (item.Object.Vector_x > 0.5)
                    {
                        // Halves the rolling noise so the drop sound stands out.
                        ap.Volume *= 0.5f;
                        objectView.PlaySound();
                        ObjectView ov1 = item;
                        DHView.Animate(0.1, 0, UIViewAnimationOption.AllowUserInteraction | UIViewAnimationOption.CurveEaseOut,
                            delegate ()
                            {
                                ov1.Rotation = angle1 + 0.5f;
                            },
                            delegate (bool f)
                            {
                                DHView.Animate(0.2, 0, UIViewAnimationOption.AllowUserInteraction | UIViewAnimationOption.CurveEaseIn,
                                    delegate ()
                                    {
                                        ov1.Rotation = angle1;
                                    },
                                    delegate (bool f2)
                                    {
                                    }
                                );
                            }
                        );
                        // Resetting the speed stops the drop effect from firing again on the next
                        // call, because this branch needs a speed above 0.5.
                        item.Object.Vector_x = 0;
                    }
                }
            }
            // Example: three items at speed 2.0 each give 6 / 10 = 0.6. A lower volume jumps
            // straight to 0.6; a higher one falls by 0.005 per call.
            totalVel /= 10;
            if (ap.Volume < totalVel)
            {
                ap.Volume = totalVel;
            }
            else
            {
                ap.Volume -= 0.005f;
            }
            // Keeps the decay from pushing the volume below zero.
            if (ap.Volume < 0)
            {
                ap.Volume = 0;
            }
        }

		/// <summary>
		/// Makes the laser flicker by animating alpha from 0.1 to 0.5 over 0.03 s with the Repeat
		/// option. There is no completion handler.
		/// </summary>
		public static void Sm_scan_init(ObjectView laser)
		{
			laser.Alpha = 0.1f;
			DHView.Animate(0.03, 0, UIViewAnimationOption.AllowUserInteraction | UIViewAnimationOption.Repeat,
				delegate ()
				{
					laser.Alpha = 0.5f;
				},
			null);
		}

		/// <summary>
		/// One physics step for a trolley: friction, gravity toward the floor found by
		/// MoveToSurface, bounces off the room edges, and pushes from tall overlapping objects.
		/// Speeds are scaled by the frame interval, so motion does not depend on the call rate.
		/// </summary>
		public static void Sm_trolley(ObjectView objectView)
		{
			DHObject trolley = objectView.Object;
			float prev_vector_x = trolley.Vector_x;
			//
			if (trolley.Moving || trolley.Held || trolley.Hidden)
			{
				return;
			}
			//
			float scale = (float)Animator.Interval() / 0.02f;
			CCPoint fromPosition = trolley.Center;
			//
			trolley.MoveToSurface();
			float floorPosition = trolley.Center.Y;
			trolley.Center = fromPosition;
			//
			float elasticity = 0.5f;
			trolley.Vector_x = trolley.Vector_x * (float)Math.Pow(0.96, scale);
			//
			bool hasMoved = false;
			// Y grows downward here: gravity adds positive Vector_y, and reaching floorPosition
			// counts as landing. On the floor, vertical speed is damped by 0.86^scale and snapped
			// to 0 once it is below 0.5.
			if (trolley.Center.Y + trolley.Vector_y >= floorPosition)
			{
				trolley.Vector_y = trolley.Vector_y * (float)Math.Pow(0.86, scale);
				if (Math.Abs(trolley.Vector_y) < 0.5)
				{
					trolley.Vector_y = 0;
				}
			}
			else
			{
				// More than 5 units above the floor, upward speed is cancelled before gravity is
				// added, so the trolley can only fall back.
				if (trolley.Center.Y + 5 < floorPosition && trolley.Vector_y < 0)
				{
					trolley.Vector_y = 0;
				}
				trolley.Vector_y += (float)Math.Pow(1.3, scale);
			}
			//
			if (trolley.Center.X + trolley.Width / 2 >= trolley.Room.Width)
			{
				trolley.Vector_x = -trolley.Vector_x * (float)Math.Pow(elasticity, scale);
				trolley.Center = new CCPoint(trolley.Room.Width - (trolley.Width / 2) + trolley.Vector_x * scale, trolley.Center.Y);
				hasMoved = true;
			}
			// Left-wall bounce, mirroring the right wall. It clamps the centre to half the width
			// plus the reversed speed.
			if (trolley.Center.X < trolley.Width / 2)
			{
				trolley.Vector_x = -trolley.Vector_x * (float)Math.Pow(elasticity, scale);
				trolley.Center = new CCPoint((trolley.Width / 2) + trolley.Vector_x * scale, trolley.Center.Y);
				hasMoved = true;
			}
			// Bounce off the top edge, only when still moving upward. It reverses and halves
			// vertical speed at scale 1.
			if (trolley.Center.Y < 0 && trolley.Vector_y < 0)
			{
				trolley.Vector_y = -trolley.Vector_y * (float)Math.Pow(elasticity, scale);
				trolley.Center = new CCPoint(trolley.Center.X, 0 + trolley.Vector_y);
				hasMoved = true;
			}
			// Above 750 the trolley is forced to move upward at speed 1 on every call.
			if (trolley.Center.Y > 750)
			{
				trolley.Vector_y = -1;
			}
			// Only siblings taller than 100 that overlap the trolley can push it. Whether they
			// interact also depends on how close their bottom edges are.
			foreach (ObjectView otherView in objectView.Superview.Subviews)
			{
				if (otherView != objectView && otherView.Object.Height > 100 && otherView.IntersectsWith(objectView))
				{
					// The bottoms must be close: the trolley's bottom may sit up to theRange below
					// the other's (80 for a person, 20 otherwise) and up to depth above it (27
					// when depth is 0). Example: yourBottom 500 and myBottom 510 give 10 < 20 and
					// -10 < 27, so they interact.
					float myBottom = objectView.Frame.origin.Y + objectView.Frame.Size.Height;
					float yourBottom = otherView.Frame.origin.Y + otherView.Frame.Size.Height;
					int yourDepth = (int)otherView.Object.Value("depth");
					int theRange = 20;
					if (otherView.Object.IsType("person"))
					{
						theRange = 80;
					}
					if (yourDepth == 0)
					{
						yourDepth = 27;
					}
					if (((myBottom - yourBottom < theRange) && (yourBottom - myBottom < yourDepth)))
					{
						// The trolley is right of the other's midline. It rebounds at half speed
						// off an immovable object, is carried along at 90% of a rightward mover's
						// speed, and blends 4:1 toward that speed when heading left.
						if (objectView.Frame.origin.X > (otherView.Frame.origin.X + otherView.Frame.Size.Width / 2))
						{
							if (!otherView.Object.Movable && trolley.Vector_x < 0)
							{
								trolley.Vector_x = -0.5f * trolley.Vector_x;
							}
							if (otherView.Object.Vector_x >= 0 && trolley.Vector_x >= 0 && trolley.Vector_x < otherView.Object.Vector_x * 0.9)
							{
								trolley.Vector_x = otherView.Object.Vector_x * 0.9f;
							}
							if (otherView.Object.Vector_x >= 0 && trolley.Vector_x < 0)
							{
								// Example: trolley at -5 meeting an object moving at 2 gives (-20
								// + 2) / 5 = -3.6, so it slows rather than reversing at once.
								trolley.Vector_x = (trolley.Vector_x * 4 + otherView.Object.Vector_x) / 5;
							}
						}
						// Mirror case: the trolley's midpoint is left of the other's left edge, so
						// leftward movers push it and immovable objects bounce it back.
						if ((objectView.Frame.origin.X + (objectView.Frame.Size.Width / 2)) < otherView.Frame.origin.X)
						{
							if (otherView.Object.Vector_x <= 0 && trolley.Vector_x <= 0 && trolley.Vector_x > otherView.Object.Vector_x * 0.9)
							{
								trolley.Vector_x = otherView.Object.Vector_x * 0.9f;
							}
							if (otherView.Object.Vector_x <= 0 && trolley.Vector_x > 0)
							{
								trolley.Vector_x = (trolley.Vector_x * 4 + otherView.Object.Vector_x) / 5;
							}
							if (!otherView.Object.Movable && trolley.Vector_x > 0)
							{
								trolley.Vector_x = -0.5f * trolley.Vector_x;
							}
						}
						// A speed change above 5 against something immovable or another trolley
						// counts as a collision and triggers the sound below.
						float changeInXSpeed = Math.Abs(trolley.Vector_x - prev_vector_x);
						if (!otherView.Object.Movable || otherView.Object.IsType("trolley"))
						{
							if (changeInXSpeed > 5)
							{
								hasMoved = true;
							}
						}
					}
				}
			}
			//
			if (trolley.Vector_x < 0.1 * scale && trolley.Vector_x > -0.1 * scale)
			{
				trolley.Vector_x = 0;
			}
			trolley.Center = new CCPoint(trolley.Center.X + trolley.Vector_x * scale, trolley.Center.Y + trolley.Vector_y * scale);
			objectView.Center = trolley.Center;
			// Depth follows the bottom edge, and ZPosition is the integer Z times 200. A trolley
			// lower on screen therefore draws in front.
			trolley.Z = trolley.Center.Y + trolley.Height / 2;
			objectView.Layer.ZPosition = (int)trolley.Z * 200;
			//
			if (hasMoved)
			{
				// Gain grows with the change in speed. Example: going from 8 to -4 gives 12 / 40 =
				// 0.3.
				FISound fis = objectView.PlaySound();
				fis.Gain = Math.Abs(trolley.Vector_x - prev_vector_x) / 40;
			}
			// The room is told about the move only when the position actually changed, so a
			// trolley at rest causes no updates.
			if (!fromPosition.Equals(trolley.Center))
			{
				trolley.Room.SurfaceMoved(trolley);
			}
		}

        /// <summary>
        /// Switches the flowers to "wilted" once an hour has passed since the first call. The first
        /// call only records the time. After wilting, the method returns at once, so the state
        /// never reverts here.
        /// </summary>
        public static void Wilter(ObjectView flowersview)
        {
            DHObject flowers = flowersview.Object;
            if (flowers.State.IsEqualToString("wilted"))
            {
                return;
            }
            DateTime? age = flowers.ObjectValue("flowersage").ToObject() as DateTime?;
            if (!age.HasValue)
            {
                age = DateTime.Now;
                flowers.ObjectValue("flowersage", age);
                return;
            }
            if (DateTime.Now.Subtract(age.Value).TotalSeconds > 3600)
            {
                flowers.State = "wilted";
                flowersview.UpdateImage();
            }
        }

        /// <summary>
        /// Restocks the bucket with three copies of one random stash flower, then again whenever an
        /// hour has passed since the last restock. On the first call the timestamp is stored and
        /// the code falls through, so the bucket is filled at once.
        /// </summary>
        public static void Flower_bucket(ObjectView bucket)
        {
            DateTime? age = bucket.Object.ObjectValue("flowersage").ToObject() as DateTime?;
            if (!age.HasValue)
            {
                age = DateTime.Now;
                bucket.Object.ObjectValue("flowersage", age);
            }
            else if (DateTime.Now.Subtract(age.Value).TotalSeconds < 3600)
            {
                return;
            }

            // Resets the timer before restocking, so the next restock comes an hour from now.
            bucket.Object.ObjectValue("flowersage", DateTime.Now);
            NSArray held_flowers = (bucket.Object.Holding?["bucket"]) as NSArray;

            if (held_flowers != null)
            {
                // Loops over a copy, so the loop is unaffected if destroying a view removes it
                // from the held array.
                foreach (DHObject flowers in held_flowers.Copy())
                {
                    bucket.FindObjectView(flowers).Destroy();
                }
            }
            NSArray stash = (bucket.Object.Holding?.ObjectForKey("stash")) as NSArray;
            // The stash must not be empty, because its Count is the modulo divisor. All three
            // copies are made from the same chosen flower.
            DHObject flower = (DHObject)stash[Utils.arc4random() % stash.Count];
            for (int i = 0; i < 3; i++)
            {
                DHObject flowerCopy = flower.Copy();
                ObjectView flowerView = new ObjectView(flowerCopy);
                bucket.Hold(flowerView, "bucket");
            }
        }

        /// <summary>
        /// Places the mouse next to a random piece of food that is not sitting on a surface and
        /// moves that food on one eaten state. With no such food, the mouse is hidden.
        /// </summary>
        public static void Mouse_init(ObjectView mouseView)
        {
            List<DHObject> food = mouseView.RoomView.Room.FindObjectsWithType("mousefood");
            // Loops over a copy because items are removed from food inside the loop.
            foreach (DHObject food_view in new List<DHObject>(food))
            {
                if (food_view.OnSurface != null)
                {
                    food.Remove(food_view);
                }
            }
            if (food.Count == 0)
            {
                mouseView.Hidden = true;
                return;
            }
            mouseView.Object.State = "";
            DHObject new_food = food[Utils.arc4random() % food.Count];
            // The checks run from the last state back to the first, so each call moves a state on
            // by one step only: "" becomes eaten1, and eaten1 becomes eaten2.
            if (new_food.State.IsEqualToString("eaten2"))
            {
                new_food.Value("eaten-states");
            }
            if (new_food.State.IsEqualToString("eaten1"))
            {
                new_food.State = "eaten2";
            }
            if (new_food.State.IsEqualToString(""))
            {
                new_food.State = "eaten1";
            }
            mouseView.RoomView.FindObjectView(new_food).UpdateImage();
            // The mouse sits half its width to the right of the food's centre, rounded down plus
            // 0.5, and 8 units lower. Z one above the food's draws it in front.
            mouseView.Object.Center = new CCPoint((int)(new_food.Center.X + mouseView.Object.Width / 2) + 0.5f,
                new_food.Center.Y + 8);
            mouseView.Object.Z = new_food.Z + 1;
            mouseView.Center = mouseView.Object.Center;
            mouseView.Layer.ZPosition = (int)mouseView.Object.Z * 200;
            mouseView.Hidden = false;
        }

        /// <summary>
        /// Each call shows the "anim" frame one time in ten, since only 9 gives a remainder above
        /// 8. A non-hiding mouse runs off when any dragged object comes within 200 units
        /// horizontally.
        /// </summary>
        public static void Mouse(ObjectView mouseView)
        {
            // UserInteractionEnabled doubles as a "has fled" flag. Mouse_touch clears it, and the
            // mouse does nothing here until something sets it again.
            if (mouseView.Hidden || !mouseView.UserInteractionEnabled)
            {
                return;
            }
            if (Utils.arc4random() % 10 > 8)
            {
                mouseView.Object.State = "anim";
            }
            else
            {
                mouseView.Object.State = "";
            }
            mouseView.UpdateImage();

            // The hiding mouse only animates. It flees only when touched.
            if (mouseView.Object.Name.IsEqualToString("hidingmouse"))
            {
                return;
            }
            foreach (ObjectView otherView in mouseView.RoomView.Subviews)
            {
                if (otherView != null && otherView.Object.Moving && Math.Abs(otherView.Center.X - mouseView.Center.X) < 200)
                {
                    Mouse_touch(mouseView);
                    mouseView.PlaySound();
                    return;
                }
            }
        }

        /// <summary>
        /// Makes the mouse run off-screen to (-40, 700) in 0.9 s, drawn above other objects through
        /// the large ZPosition. The hiding mouse also plays the drainpipe sound first.
        /// </summary>
        public static void Mouse_touch(ObjectView mouseView)
        {
            if (mouseView.Object.Name.IsEqualToString("hidingmouse"))
            {
                mouseView.RoomView.PlaySoundMustFinish("drainpipe");
            }
            // Turned off first, so further touches and the checks in Mouse stop at once. It is not
            // turned back on after the run.
            mouseView.UserInteractionEnabled = false;
            mouseView.Layer.ZPosition = 140000;
            mouseView.Object.State = "run";
            mouseView.UpdateImage();
            DHView.Animate(0.9, 0, UIViewAnimationOption.AllowUserInteraction,
                delegate ()
                {
                    mouseView.Center = new CCPoint(-40, 700);
                },
                delegate (bool f)
                {
                    // Only the image state is reset at the end. The mouse stays off-screen.
                    mouseView.Object.State = "";
                    mouseView.UpdateImage();
                }
            );
        }

        /// <summary>
        /// Rings the bell when a closed door is opened. It does nothing if the door is already open
        /// or the room has no "doorbell" view.
        /// </summary>
        public static void Fs_opendoor(ObjectView door)
        {
            if (door.Object.Open)
            {
                return;
            }
            ObjectView bellview = door.RoomView.FindObjectViewWithName("doorbell");
            if (bellview == null)
            {
                return;
            }
            Fs_doorbell(bellview);
        }

        /// <summary>
        /// Swings the bell through eight chained animations of shrinking size: 0.3 s to 17.19, then
        /// seven of 0.5 s through -11.46, ±5.73 and back to identity, for 3.8 s in total. The
        /// "ringing" flag blocks repeat rings until the last step clears it.
        /// </summary>
        public static void Fs_doorbell(ObjectView bell)
        {
            if (bell.Object.Bool("ringing"))
            {
                return;
            }
            // The pivot changes only while the anchor is still the default (0.5, 0.5), so this
            // setup happens on the first ring only. The centre moves by half the height along with
            // the anchor change.
            if (new CCPoint(0.5f, 0.5f).Equals(bell.Layer.AnchorPoint))
            {
                bell.AwaitingPlacing = false;
                bell.Center = new CCPoint(bell.Center.X, bell.Center.Y - bell.Object.Height / 2);
                bell.Layer.AnchorPoint = new CCPoint(0.99f, 0);
            }
            bell.Object.BoolValue("ringing", true);
            bell.PlaySound();
            // Clears any rotation left over before the swing begins.
            bell.SetIdentityTransform();
            DHView.Animate(0.3, 0, UIViewAnimationOption.AllowUserInteraction | UIViewAnimationOption.CurveLinear,
                delegate ()
                {
                    bell.Rotation = 17.188734f;
                },
                delegate (bool f)
                {
                    DHView.Animate(0.5, 0, UIViewAnimationOption.AllowUserInteraction | UIViewAnimationOption.CurveLinear,
                        delegate ()
                        {
                            bell.Rotation = -11.459156f;
                        },
                        delegate (bool f2)
                        {
                            DHView.Animate(0.5, 0, UIViewAnimationOption.AllowUserInteraction | UIViewAnimationOption.CurveLinear,
                                delegate ()
                                {
                                    bell.Rotation = 5.729578f;
                                },
                                delegate (bool f3)
                                {
                                    DHView.Animate(0.5, 0, UIViewAnimationOption.AllowUserInteraction | UIViewAnimationOption.CurveLinear,
                                        delegate ()
                                        {
                                            bell.Rotation = -5.729578f;
                                        },
                                        delegate (bool f4)
                                        {
                                            DHView.Animate(0.5, 0, UIViewAnimationOption.AllowUserInteraction | UIViewAnimationOption.CurveLinear,
                                                delegate ()
                                                {
                                                    // Has the same target as the step before, so for
                                                    // this 0.5 s the bell holds its angle.
                                                    bell.Rotation = -5.729578f;
                                                },
                                                delegate (bool f5)
                                                {
                                                    DHView.Animate(0.5, 0, UIViewAnimationOption.AllowUserInteraction | UIViewAnimationOption.CurveLinear,
                                                        delegate ()
                                                        {
                                                            bell.Rotation = 5.729578f;
                                                        },
                                                        delegate (bool f6)
                                                        {
                                                            DHView.Animate(0.5, 0, UIViewAnimationOption.AllowUserInteraction | UIViewAnimationOption.CurveLinear,
                                                                delegate ()
                                                                {
                                                                    bell.Rotation = -5.729578f;
                                                                },
                                                                delegate (bool f7)
                                                                {
                                                                    DHView.Animate(0.5, 0, UIViewAnimationOption.AllowUserInteraction | UIViewAnimationOption.CurveLinear,
                                                                        delegate ()
                                                                        {
                                                                            bell.SetIdentityTransform();
                                                                        },
                                                                        delegate (bool f8)
                                                                        {
                                                                            // Cleared only after the last step, so a new ring
                                                                            // cannot start halfway through a swing.
                                                                            bell.Object.BoolValue("ringing", false);
                                                                        }
                                                                    );
                                                                }
                                                            );
                                                        }
                                                    );
                                                }
                                            );
                                        }
                                    );
                                }
                            );
                        }
                    );
                }
            );
        }

        /// <summary>
        /// Passes straight on to Fs_scales_set.
        /// </summary>
        public static void MPC_fs_scales_set(ObjectView scales)
        {
            Fs_scales_set(scales);
        }

        /// <summary>
        /// Steps the price per kilo through 1 to 9, wrapping 9 → 10 → 1. It works on the object
        /// registered as fs_scales_tray, not on the view passed in.
        /// </summary>
        public static void Fs_scales_set(ObjectView scales)
        {
            DHObject theScales = (DHObject)DHHouse.Uids["fs_scales_tray"];
            // The label updated below is the one Fs_scales_init stored under "costkiloreadout", so
            // that init must have run first.
            float c = theScales.Value("costkilo") + 1;
            if (c > 9)
            {
                c = 1;
            }
            theScales.ValueValue("costkilo", c);
            ((DHLabel)theScales.TempObject("costkiloreadout")).SetText(c.ToString("0.00"));
        }

        /// <summary>
        /// Splits time into half-second slots and hides the sign in one slot out of three: hidden
        /// 0.5 s, shown 1 s. Example: 12.3 s gives slot 24, remainder 0, hidden; 12.6 s gives slot
        /// 25, shown. A minute has 120 slots, a multiple of 3, so the cycle carries on unbroken
        /// across minute boundaries.
        /// </summary>
        public static void Flash_sign(ObjectView sign)
        {
            int secs = (int)((DateTime.Now.Second + (DateTime.Now.Millisecond / 1000f)) * 2);
            secs = secs % 3;
            if (secs % 3 == 0)
            {
                sign.Hidden = true;
            }
            else
            {
                sign.Hidden = false;
            }
        }

        /// <summary>
        /// Adds four LCD labels to the scales and stores three of them on the fs_scales_tray
        /// object. Fs_scales and MPC_fs_scales look up "readout" and "costreadout" on their own
        /// object's temp objects. They find them only when that object is the registered tray.
        /// </summary>
        public static void Fs_scales_init(ObjectView scales)
        {
            DHLabel readout = new DHLabel(CGRect.Make(40, 137, 37, 12));
            readout.AdjustsFontSizeToFitWidth = false;
            readout.Font = UIFont.FontWithNameSize("LCDMono", 12);
            readout.TextColor = UIColor.RedColor();
            readout.BackgroundColor = CCColor4B.Transparent;
            readout.TextAlignment = CCTextAlignment.Right;
            readout.SetText("-");
            scales.AddSubview(readout);
            DHObject theScales = (DHObject)DHHouse.Uids["fs_scales_tray"];
            theScales.TempObject("readout", readout);
            DHLabel costreadout = new DHLabel(CGRect.Make(24, 37, 22, 6));
            costreadout.AdjustsFontSizeToFitWidth = false;
            costreadout.Font = UIFont.FontWithNameSize("LCDMono", 6);
            costreadout.TextColor = UIColor.RedColor();
            costreadout.BackgroundColor = CCColor4B.Transparent;
            costreadout.TextAlignment = CCTextAlignment.Left;
            costreadout.SetText("1.88");
            scales.AddSubview(costreadout);
            theScales.TempObject("costreadout", costreadout);
            //
            DHLabel weightreadout1 = new DHLabel(CGRect.Make(23, 15, 17, 6));
            weightreadout1.AdjustsFontSizeToFitWidth = false;
            weightreadout1.Font = UIFont.FontWithNameSize("LCDMono", 6);
            weightreadout1.TextColor = UIColor.RedColor();
            weightreadout1.BackgroundColor = CCColor4B.Transparent;
            weightreadout1.TextAlignment = CCTextAlignment.Left;
            weightreadout1.SetText("3.14");
            scales.AddSubview(weightreadout1);
            DHLabel weightreadout2 = new DHLabel(CGRect.Make(23, 26, 17, 6));
            weightreadout2.AdjustsFontSizeToFitWidth = false;
            weightreadout2.Font = UIFont.FontWithNameSize("LCDMono", 6);
            weightreadout2.TextColor = UIColor.RedColor();
            weightreadout2.BackgroundColor = CCColor4B.Transparent;
            weightreadout2.TextAlignment = CCTextAlignment.Left;
            weightreadout2.SetText("1.00");
            scales.AddSubview(weightreadout2);
            // Stored under the key that Fs_scales_set updates, so this label shows the price per
            // kilo.
            theScales.TempObject("costkiloreadout", weightreadout2);

            // Starts costkilo at 1, matching this label's "1.00" text.
            theScales.ValueValue("costkilo", 1);
        }

        /// <summary>
        /// Redraws both readouts from the stored weight, with no smoothing. It has no null checks,
        /// so the labels must already exist.
        /// </summary>
        public static void MPC_fs_scales(ObjectView scales)
        {
            double weight = scales.Object.Value("weightshowing");
            DHLabel readout = scales.Object.TempObject("readout") as DHLabel;
            readout.SetText(weight.ToString("0.00"));
            readout = scales.Object.TempObject("costreadout") as DHLabel;
            readout.SetText((weight * scales.Object.Value("costkilo")).ToString("0.00"));
        }

        /// <summary>
        /// Adds up the weight of every resting item on the scales, eases the displayed weight
        /// toward it, updates the readouts, and lowers the tray by up to 7 units.
        /// </summary>
        public static void Fs_scales(ObjectView scales)
        {
            float weight = 0;
            foreach (DHView obj in scales.AllSubViews)
            {
                if (obj != scales && obj is ObjectView)
                {
                    ObjectView obj_view = obj as ObjectView;
                    // Items being dragged, or held by something being dragged, do not count, so
                    // the readout does not jump while placing.
                    if (obj_view.Object.Moving || obj_view.Object.Held_by.Moving)
                    {
                        continue;
                    }
                    float obj_weight = obj_view.Object.Value("weight");
                    // A zero weight falls back to area / 5000. Example: a 100 × 50 item weighs
                    // 1.0.
                    if (obj_weight == 0)
                    {
                        obj_weight = obj_view.Object.Width * obj_view.Object.Height / 5000;
                    }
                    // Cup weight scales with its "full" percentage. Example: 50 halves it.
                    if (obj_view.Object.IsType("slurpee_cup"))
                    {
                        obj_weight = obj_weight * obj_view.Object.Value("full") / 100;
                    }
                    // The length check makes Substring(5, 1) valid, and the sixth character must
                    // be a digit for ToInt16. Example: "eaten2" leaves (4 - 2) / 4 = half the
                    // weight; "eaten4" is treated as 3.5, leaving one eighth.
                    if (obj_view.Object.State.Length > 5)
                    {
                        if (obj_view.Object.State.Substring(0, 5).IsEqualToString("eaten"))
                        {
                            float num_eaten = System.Convert.ToInt16(obj_view.Object.State.Substring(5, 1));
                            if (num_eaten == 4) //sushi
                            {
                                num_eaten = 3.5f;
                            }
                            obj_weight *= (4 - num_eaten) / 4;
                        }
                    }
                    weight += obj_weight;
                }
            }
            float scale_weight = scales.Object.Value("weightshowing");
            // Moves one twentieth of the way per call. Example: showing 0 with a real weight of 2
            // gives 0.1, then 0.195.
            scale_weight += (weight - scale_weight) / 20;
            scales.Object.ValueValue("weightshowing", scale_weight);
            DHLabel readout = scales.Object.TempObject("readout") as DHLabel;
            // Returns without moving the tray if the labels are missing, for example before init
            // has run.
            if (readout == null)
            {
                return;
            }
            readout.SetText(scale_weight.ToString("0.00"));
            readout = scales.Object.TempObject("costreadout") as DHLabel;
            if (readout == null)
            {
                return;
            }
            readout.SetText(((float)(scale_weight * scales.Object.Value("costkilo"))).ToString("0.00"));
            // The 7 cap applies only to how far the tray sinks. The readouts above show the full
            // weight.
            if (scale_weight > 7)
            {
                scale_weight = 7;
            }
            // The offset is applied to the view and not the model, so it does not build up from
            // call to call.
            scales.Center = new CCPoint(scales.Object.Center.X, scales.Object.Center.Y + scale_weight);
        }

        /// <summary>
        /// Adds the single "beakersmoke" object to this room. It is built from a dictionary the
        /// first time and reused from DHHouse afterwards. Its data names beaker_smoke and
        /// beaker_create_emitter, and it is 1 × 1 with z 999.
        /// </summary>
        public static void Beaker_smoke_init(ObjectView view)
        {
            DHObject object_view = DHHouse.GetObjectWithUID("beakersmoke");
            if (object_view == null)
            {
                NSDictionary data = new NSDictionary();
                MyExtensions.SetObjectForKey(data, "beakersmoke", "uid");
                MyExtensions.SetObjectForKey(data, "beakersmoke", "name");
                MyExtensions.SetObjectForKey(data, "beaker_smoke", "animator");
                MyExtensions.SetObjectForKey(data, "beaker_create_emitter", "animation");
                MyExtensions.SetValueForKey(data, NSNumber.Wrap(0), "x");
                MyExtensions.SetValueForKey(data, NSNumber.Wrap(0), "y");
                MyExtensions.SetValueForKey(data, NSNumber.Wrap(1), "w");
                MyExtensions.SetValueForKey(data, NSNumber.Wrap(1), "h");
                MyExtensions.SetValueForKey(data, NSNumber.Wrap(999), "z");
                MyExtensions.SetValueForKey(data, NSNumber.Wrap(1), "movable");
                DHObject object3 = new DHObject(data, view.Object.Room);
                view.Object.Room.AddObject(object3);
            }
            else
            {
                view.Object.Room.AddObject(object_view);
            }
            // Lays out the room view again so the added object gets a view.
            view.RoomView.LayoutContents();
        }

        /// <summary>
        /// Adds two particle emitters, stopped at once. Beaker_smoke reads them as subviews 0 and 1
        /// and starts or stops them. Device types above 1 get the larger particle settings.
        /// </summary>
        public static void Beaker_create_emitter(ObjectView view)
        {
            ParticleEmitter emitter = new ParticleEmitter(CGRect.Make(-500, -500, 2048, 1536));
            view.AddSubview(emitter);
            if (DHHouse.DeviceType() > 1)
            {
                emitter.StartAtParticle(new CCPoint(1024, 768), typeof(BeakerSmokeParticle), 55, 0.1f);
            }
            else
            {
                emitter.StartAtParticle(new CCPoint(1024, 768), typeof(BeakerSmokeParticle), 25, 0.08f);
            }
            emitter.Stop();
            emitter = new ParticleEmitter(CGRect.Make(-500, -500, 2048, 1536));
            view.AddSubview(emitter);
            if (DHHouse.DeviceType() > 1)
            {
                emitter.StartAtParticle(new CCPoint(1024, 768), typeof(BeakerSmokeParticle2), 55, 0.1f);
            }
            else
            {
                emitter.StartAtParticle(new CCPoint(1024, 768), typeof(BeakerSmokeParticle2), 25, 0f);
            }
            emitter.Stop();
        }

        /// <summary>
        /// Keeps the two emitters on the beaker and switches them with its "smoking" and "fuming"
        /// flags. When the beaker is in another room, both emitters stop, and the view is destroyed
        /// once neither has sublayers left.
        /// </summary>
        public static void Beaker_smoke(ObjectView view)
        {
            DHObject beaker = DHHouse.GetObjectWithUID("beaker");
            if (beaker == null)
            {
                return;
            }
            // Depends on the subview order set in Beaker_create_emitter.
            ParticleEmitter emitter = view.Subviews[0] as ParticleEmitter;
            ParticleEmitter emitter2 = view.Subviews[1] as ParticleEmitter;
            if (view.Object.Room != beaker.Room)
            {
                emitter.Stop();
                emitter2.Stop();
                if (emitter.Layer.Sublayers.Count == 0 && emitter2.Layer.Sublayers.Count == 0)
                {
                    view.Destroy();
                }
                return;
            }
            if (beaker.Bool("smoking"))
            {
                emitter.Start();
            }
            else
            {
                emitter.Stop();
            }
            ObjectView objectView = view.RoomView.FindObjectViewWithName("beaker");
            // The beaker's centre is converted into each emitter's coordinates, so particles start
            // at the beaker wherever the emitter sits.
            CCPoint source = emitter.ConvertPointFromView(objectView.Center, objectView.Superview);
            emitter.Source(source);
            if (beaker.Bool("fuming"))
            {
                emitter2.Start();
            }
            else
            {
                emitter2.Stop();
            }
            source = emitter2.ConvertPointFromView(objectView.Center, objectView.Superview);
            emitter2.Source(source);
        }

        /// <summary>
        /// Adds one smoke emitter and starts it. On device types above 1 it also calls
        /// JumpFrames(500) straight after starting.
        /// </summary>
        public static void Smoke_init(ObjectView view)
        {
            ParticleEmitter emitter = new ParticleEmitter(CGRect.Make(-1024, -768, 2048, 1768));
            view.AddSubview(emitter);
            emitter.StartAtParticle(new CCPoint(1024, 768), typeof(SmokeParticle), 55, 0.04f);
            emitter.Start();
            if (DHHouse.DeviceType() > 1)
            {
                emitter.JumpFrames(500);
            }
        }

        /// <summary>
        /// Adds the ATM's green "$" display and resets the press counter that Atm reads.
        /// </summary>
        public static void Ps_atm_init(ObjectView atm)
        {
            DHLabel readout = new DHLabel(CGRect.Make(28, 65, 30, 12));
            readout.AdjustsFontSizeToFitWidth = false;
            readout.Font = UIFont.FontWithNameSize("LCDMono", 11);
            readout.TextColor = UIColor.GreenColor();
            readout.BackgroundColor = UIColor.ClearColor();
            readout.TextAlignment = CCTextAlignment.Center;
            readout.SetText("$");
            atm.AddSubview(readout);
            atm.Object.ValueValue("buttonspressed", 0);
            atm.Object.TempObject("readout", readout);
        }

        /// <summary>
        /// The first five presses beep and fill the display: X, XX, XXX, XXXX, then "1". The sixth
        /// press dispenses a copy of the first stash item and resets the count. Presses are ignored
        /// while the ATM's own sound plays.
        /// </summary>
        public static void Atm(ObjectView atm)
        {
            if (atm.SoundPlaying)
            {
                return;
            }
            int buttonsPressed = (int)atm.Object.Value("buttonspressed");
            DHLabel display = null;
            display = atm.Object.TempObject("readout") as DHLabel;
            // Without a display label, the count is never advanced, so every press dispenses.
            if ((display != null) && buttonsPressed < 5)
            {
                buttonsPressed++;
                atm.Object.ValueValue("buttonspressed", buttonsPressed);
                atm.RoomView.PlaySoundMustFinish("beep");
                if (buttonsPressed == 1)
                {
                    display.SetText("X");
                }
                if (buttonsPressed == 2)
                {
                    display.SetText("XX");
                }
                if (buttonsPressed == 3)
                {
                    display.SetText("XXX");
                }
                if (buttonsPressed == 4)
                {
                    display.SetText("XXXX");
                }
                if (buttonsPressed == 5)
                {
                    display.SetText("1");
                }
                return;
            }
            if (display != null)
            {
                display.SetText("...");
            }
            atm.Object.ValueValue("buttonspressed", 0);
            atm.PlaySound();
            atm.RoomView.PlaySoundMustFinish("beep");
            // The ATM must hold a "stash" array with at least one item. The money is always a copy
            // of item 0.
            NSArray stash = (atm.Object.Holding.ObjectForKey("stash")) as NSArray;
            DHObject money = ((DHObject)stash[0]).Copy();
            ObjectView moneyView = new ObjectView(money);
            atm.RoomView.AddSubview(moneyView);
            moneyView.Center = new CCPoint(140, 400);
            // After Hold the model's centre is set inside the dispenser. Cancelling the move
            // animation makes the view jump straight to it.
            atm.Hold(moneyView, "dispenser");
            money.Position_state = "atm";
            moneyView.UpdateImage();
            money.Center = new CCPoint(90, 64);
            moneyView.CancelMoveAnim();
            moneyView.Center = money.Center;
            // The note cannot be taken until it has slid out: a 2.1 s delay plus a 1 s slide to
            // (99, 88).
            moneyView.UserInteractionEnabled = false;
            DHView.Animate(1, 2.1, UIViewAnimationOption.AllowUserInteraction | UIViewAnimationOption.CurveLinear,
                delegate ()
                {
                    moneyView.Center = new CCPoint(99, 88);
                    money.Center = moneyView.Center;
                },
                delegate (bool f)
                {
                    moneyView.UserInteractionEnabled = true;
                    // Sets the display back to "$" once the note has come out.
                    display.SetText("$");
                }
            );
        }

        /// <summary>
        /// The same physics step as Sm_trolley, without the pushes from nearby tall objects. It
        /// also skips the collision sound when PlaySound returns null.
        /// </summary>
        public static void Moving_chair(ObjectView objectView)
        {
            DHObject trolley = objectView.Object;
            float prev_vector_x = trolley.Vector_x;
            //
            if (trolley.Moving || trolley.Held || trolley.Hidden)
            {
                return;
            }
            //
            float scale = (float)Animator.Interval() / 0.02f;
            CCPoint fromPosition = trolley.Center;
            //
            trolley.MoveToSurface();
            float floorPosition = trolley.Center.Y;
            trolley.Center = fromPosition;
            //
            float elasticity = 0.5f;
            trolley.Vector_x = trolley.Vector_x * (float)Math.Pow(0.96, scale);
            //
            bool hasMoved = false;
            if (trolley.Center.Y + trolley.Vector_y >= floorPosition)
            {
                trolley.Vector_y = trolley.Vector_y * (float)Math.Pow(0.86, scale);
                if (Math.Abs(trolley.Vector_y) < 0.5)
                {
                    trolley.Vector_y = 0;
                }
            }
            else
            {
                if (trolley.Center.Y + 5 < floorPosition && trolley.Vector_y < 0)
                {
                    trolley.Vector_y = 0;
                }
                trolley.Vector_y += (float)Math.Pow(1.3, scale);
            }
            //
            if (trolley.Center.X + trolley.Width / 2 >= trolley.Room.Width)
            {
                trolley.Vector_x = -trolley.Vector_x * (float)Math.Pow(elasticity, scale);
                trolley.Center = new CCPoint(trolley.Room.Width - (trolley.Width / 2) + trolley.Vector_x * scale, trolley.Center.Y);
                hasMoved = true;
            }
            if (trolley.Center.X < trolley.Width / 2)
            {
                trolley.Vector_x = -trolley.Vector_x * (float)Math.Pow(elasticity, scale);
                trolley.Center = new CCPoint((trolley.Width / 2) + trolley.Vector_x * scale, trolley.Center.Y);
                hasMoved = true;
            }
            if (trolley.Center.Y < 0 && trolley.Vector_y < 0)
            {
                trolley.Vector_y = -trolley.Vector_y * (float)Math.Pow(elasticity, scale);
                trolley.Center = new CCPoint(trolley.Center.X, 0 + trolley.Vector_y);
                hasMoved = true;
            }
            if (trolley.Center.Y > 750)
            {
                trolley.Vector_y = -1;
            }

            // Stops slow drift. Speeds within 0.1 × scale of zero become 0.
            if (trolley.Vector_x < 0.1 * scale && trolley.Vector_x > -0.1 * scale)
            {
                trolley.Vector_x = 0;
            }
            trolley.Center = new CCPoint(trolley.Center.X + trolley.Vector_x * scale, trolley.Center.Y + trolley.Vector_y * scale);
            objectView.Center = trolley.Center;
            trolley.Z = trolley.Center.Y + trolley.Height / 2;
            objectView.Layer.ZPosition = (int)trolley.Z * 200;
            //
            if (hasMoved)
            {
                FISound fis = objectView.PlaySound();
                if (fis != null)
                {
                    fis.Gain = Math.Abs(trolley.Vector_x - prev_vector_x) / 40;
                }
            }
            // Tells the room about the move only when the chair actually moved.
            if (!fromPosition.Equals(trolley.Center))
            {
                trolley.Room.SurfaceMoved(trolley);
            }
        }
    }
}
