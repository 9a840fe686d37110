/*
 * Builds a swinging rope out of a chain of segment objects joined by Box2D revolute joints, and
 * runs the behaviour of kitchen and bathroom fixtures: hairdryer, shower, flush, oven and
 * microwave doors, mixer, toaster and toast, waterfall, barbecue, and dispensers that refill or
 * trim copies of an item. The methods share state through keyed values stored on the objects. For
 * example, Dotoaster records a "toasting" start time, Toaster checks it on each call, and
 * Poptoaster clears it so toasting can start again. Particle emitters are looked up among a view's
 * subviews and created only when none is found, so calling the same method again reuses them. Bbq
 * only toggles emitters, so Bbqinit and Bbq_smoke_init must have created them first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using CocosSharp;
using Android.Content;
using Android.App;
using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter.Analytics;
using ExtensionMethods;
using Claunia.PropertyList;
using Box2D.Dynamics;
using Box2D.Dynamics.Joints;
using Box2D.Common;


namespace BriroVia
{
	partial class Animations
	{
		// Animate the ropes in the Clean room.
		// Configure the ropes with the correct image and number of segments, then
		// call this init function to create the ropes.

		public static bool Rope_init(ObjectView rope_start, ObjectView rope_end)
		{
			// The room view is used both to look up views and to create the Box2D bodies for every
			// part of the rope.
			RoomView roomView = rope_start.RoomView;

			// Look for existing rope segments
			string segName = rope_end.Object.Name+"-seg";
			// Segment names come from the end object plus "-seg", so an end named "hook" gives
			// "hook-seg". Every segment shares this name, which lets a later call find and reuse
			// the existing segments instead of adding more.
			List<DHObject> ropeSegs = rope_start.Object.Room.FindObjectsWithName(segName);

			// part is the name of the spot where something holds rope_start. When rope_start is
			// not held, the null-conditional gives null, and the room-wide search above is kept.
			string part = rope_start.Object.Held_by?.WhereHolding(rope_start.Object);
			if (part != null)
			{
				// If they are being held, we can't add new segments to the room.
				// Just use the ones that are held.
				NSObject allStrings = rope_start.Object.Held_by.GetObjectsOn(part);
				NSArray allStringsArray;
				// GetObjectsOn can return a single object instead of an array. Wrapping it in a
				// one-element array lets the loop below treat both shapes the same way.
				if (allStrings is DHObject)
				{
					Utils.Log("ROPE ERROR: rope_start="+ rope_start.Object.Held_by.Name+ " part="+part+" strings="+((DHObject)allStrings).Name);
					allStringsArray = new NSArray(1);
					allStringsArray.Add(allStrings);
				} else
				{
					allStringsArray = (NSArray)allStrings;
				}

				ropeSegs = new List<DHObject>();
				foreach (DHObject segObj in allStringsArray){
					ropeSegs.Add(segObj);
				}

				// The start and end are held at the same spot as the segments, so they are removed
				// here to keep them out of the segment list.
				ropeSegs.Remove(rope_start.Object);
				ropeSegs.Remove(rope_end.Object);
			}

			// The segment count and image come from rope_start's own values, and the "rope" image
			// falls back to the general "image".
			int segments = (int)rope_start.Object.Value("segments");
			string image = rope_start.Object.String("rope");
			if (image == null)
			{
				image = rope_start.Object.String("image");
			}

			// The phone has shorter rope segs.
			// Shorten the rope.
			if (DHHouse.DeviceType() < 2)
			{
				// Only the short tube is swapped. It becomes the full tube with half as many
				// segments by integer division, so 12 gives 6 and 7 gives 3.
				if (image.IsEqualToString("tube_short.png"))
				{
					image = "tube.png";
					segments = segments / 2;
				}
			}

			// Create new ones if we need them.
			if (ropeSegs.Count == 0)
			{
				// One definition dictionary is shared by every new segment. Each segment gets the
				// same name and starts at x and y 0.
				NSDictionary objDefn = new NSDictionary();
				objDefn.SetObjectForKey(segName, "name");
				objDefn.SetValueForKey(NSObject.Wrap(0L), "x");
				objDefn.SetValueForKey(NSObject.Wrap(0L), "y");
				objDefn.SetValueForKey(NSObject.Wrap(true), "is_rope");
				objDefn.SetValueForKey(NSObject.Wrap(true), "dont_drop_in_front");
				objDefn.SetValueForKey(NSObject.Wrap(true), "mpc_dont_send");
				objDefn.SetObjectForKey(image, "image");
				// The animator and owner keys are set only when the end object has a Uid.
				if (rope_end.Object.Uid != null)
				{
					objDefn.SetObjectForKey("clearrope", "animator");
					objDefn.SetObjectForKey(rope_end.Object.Uid, "ropeowner");
				}

				for (int i=0; i< segments; i++)
				{
					// New segments start hidden. In the held case each one is held at the same
					// spot and gets its view here, while the unheld case calls LayoutContents once
					// after the loop.
					DHObject segmentObj = new DHObject(objDefn, rope_start.Object.Room);
					segmentObj.Hidden = true;
					rope_start.Object.Room.AddObject(segmentObj);
					if (part != null)
					{
						rope_start.Object.Held_by.HoldOn(segmentObj, part);
						ObjectView segmentView = new ObjectView(segmentObj);
						rope_start.Superview.AddSubview(segmentView);
						segmentView.InteractionsDisabled = true;
					}
					ropeSegs.Add(segmentObj);
				}
				if (part == null)
				{
					roomView.LayoutContents();
				}
				else
				{
					// Held case: the holder is flagged as updated, and the person holding that
					// holder is refreshed so the new segments appear with them.
					rope_start.Object.Updated();
					// Update the clean pants, so they'll have the new segments in them.
					DHObject person = rope_start.Object.Held_by.Held_by;
					if (person != null)
					{
						FetcherView.SharedFetcherView.UpdatePerson(person);
					}
				}
			}

			// When the first segment has no view, the method stops with false before any physics
			// bodies or joints are made.
			if (roomView.FindObjectView(ropeSegs [0]) == null)
			{
				Utils.Log("couldn't find strings");
				return false;
			}

			// Putting rope_start at index 0 lets the loop from 1 join each segment to the one
			// before it, and the first segment to rope_start.
			ropeSegs.Insert(0, rope_start.Object);

			// The first rope that's attached to the object needs to be static to avoid
			// jerky motion associated with interacting with something with greater mass.
			roomView.AddPhysicalBodyForView(rope_start);

			// With category 1 and mask 2, Box2D fixtures collide only when each one's category
			// bits match the other's mask. Rope pieces therefore skip each other and hit only
			// category-2 fixtures such as the ground set up at the end.
			rope_start.B2Body.SetType(b2BodyType.b2_staticBody); 
			b2Filter filter;
			for (b2Fixture f = rope_start.B2Body.FixtureList; f != null; f = f.Next)
			{
				filter = new b2Filter();
				filter.maskBits = 2;
				filter.categoryBits = 1;
				f.SetFilterData(filter);
			}

			// torque is used as the maximum torque of every joint motor. With the motor's target
			// speed left at its Box2D default of zero, this torque resists the joints turning.
			float ropeForce = rope_start.Object.Value("torque");
			ObjectView lastRopeView = rope_start;
			for (int i=1; i< ropeSegs.Count; i++)
			{
				ObjectView segmentView;
				if (part != null)
				{
					// Held segments are looked up in rope_start's superview and placed at (80,
					// 800) in both the model and the view. Unheld ones are looked up in the room
					// view.
					segmentView = ((ObjectView)rope_start.Superview).FindObjectView(ropeSegs [i]);
					segmentView.Object.Center = new CCPoint(80, 800);
					segmentView.Center = segmentView.Object.Center;
				}
				else {
					segmentView = roomView.FindObjectView (ropeSegs [i]);
				}

				// ls is (height × count)², where count includes rope_start. A height of 20 with 11
				// entries gives 220² = 48400. It is stored again on each pass, so the last
				// segment's height decides the final value.
				int ls = (int)(segmentView.Object.Height*ropeSegs.Count*(segmentView.Object.Height * ropeSegs.Count));
				rope_start.Object.ValueValue("ls", ls);
				segmentView.Object.Z = 600;
				segmentView.InteractionsDisabled = true;
				roomView.AddPhysicalBodyForView(segmentView);

				// Unrotated segments are moved onto rope_start's body position, so the chain
				// starts out from the hanger.
				if (segmentView.Object.Rotation == 0)
				{
					b2Vec2 pos = rope_start.B2Body.Position;
					segmentView.B2Body.SetTransform(new b2Vec2(pos.x, pos.y), 0);
				}

				// This is the joint to the rope hanger
				b2RevoluteJointDef revoluteJointDef = new b2RevoluteJointDef ();
				revoluteJointDef.BodyA = segmentView.B2Body;
				revoluteJointDef.BodyB = lastRopeView.B2Body;
				revoluteJointDef.CollideConnected = false;
				// Each anchor sits 1.5 points inside the edge of its piece, converted from points
				// to metres. For height 43, B is 20 points below the previous piece's centre and A
				// is 20 points above this segment's centre.
				revoluteJointDef.localAnchorB.Set (0, -(lastRopeView.Object.Height - 3) / 2 / RoomView.PointsPerMetre);
				revoluteJointDef.localAnchorA.Set (0, (segmentView.Object.Height - 3) / 2 / RoomView.PointsPerMetre);
				revoluteJointDef.enableMotor = true;
				revoluteJointDef.maxMotorTorque = ropeForce;

				rope_start.B2Body.World.CreateJoint (revoluteJointDef);
				lastRopeView = segmentView;

				for (b2Fixture f = segmentView.B2Body.FixtureList; f != null; f = f.Next)
				{
					filter = new b2Filter();
					filter.maskBits = 2;
					filter.categoryBits = 1;
					f.SetFilterData(filter);
					f.Friction = 0.9f;
					f.Restitution = 0.1f;
				}

				// Damping makes each segment lose speed over time, so the chain settles.
				segmentView.B2Body.LinearDamping = 1f;
			}

			// Add the final hook. Whatever is hanging on the rope.
			roomView.AddPhysicalBodyForView(rope_end);

			b2RevoluteJointDef hookRevoluteJointDef = new b2RevoluteJointDef ();
			hookRevoluteJointDef.BodyA = rope_end.B2Body;
			hookRevoluteJointDef.BodyB = lastRopeView.B2Body;
			hookRevoluteJointDef.CollideConnected = false;
			// The hook's B anchor is the bottom of the last segment, which is rope_start itself
			// when there are no segments in the list.
			hookRevoluteJointDef.localAnchorB.Set (0, -(lastRopeView.Object.Height - 3) / 2 / RoomView.PointsPerMetre);
			float ropejoinx = rope_end.Object.Value("ropejoinx");
			float ropejoiny = rope_end.Object.Value("ropejoiny");
			// The fallback applies only when ropejoiny is zero, and it then overwrites any
			// ropejoinx too. A 63×52 end gives (30, 20), so the anchor lies at (-30, -20) points
			// from its centre.
			if (ropejoiny == 0) {
				ropejoinx = (rope_end.Object.Width - 3) / 2;
				ropejoiny = (rope_end.Object.Height - 12) / 2;
			}
			hookRevoluteJointDef.localAnchorA.Set (-ropejoinx/RoomView.PointsPerMetre, -ropejoiny/RoomView.PointsPerMetre);
			hookRevoluteJointDef.enableMotor = true;
			hookRevoluteJointDef.maxMotorTorque = ropeForce;
			rope_start.B2Body.World.CreateJoint (hookRevoluteJointDef);

			// Add a mousejoint, that's dragged by the pots, which will lift the hooks
			b2BodyDef groundBodyDef = new b2BodyDef();
			b2World world = rope_end.B2Body.World;
			b2Body groundBody = world.CreateBody(groundBodyDef);
			b2MouseJointDef md = new b2MouseJointDef();
			md.BodyA = groundBody;
			md.BodyB = rope_end.B2Body;
			md.target.Set(rope_end.B2Body.Position.x, rope_end.B2Body.Position.y);
			md.maxForce = 0f;
			md.frequencyHz = 60.0f;
			b2MouseJoint mouseJoint = (b2MouseJoint) world.CreateJoint(md);
			rope_end.Object.TempObject("mousejoint", mouseJoint);
			// The optional ground named by "rope ground" becomes a static, high-friction body in
			// category 2 with an all-bits mask, so rope fixtures collide with it.
			ObjectView groundView = roomView.FindObjectViewWithName(rope_start.Object.String("rope ground"));
			if (groundView != null)
			{
				roomView.AddPhysicalBodyForView(groundView);
				groundView.B2Body.SetType(b2BodyType.b2_staticBody); 
				for (b2Fixture f = groundView.B2Body.FixtureList; f != null; f = f.Next)
				{
					f.Friction = 100;
					b2Filter filter2;
					filter2 = new b2Filter();
					filter2.categoryBits = 2;
					filter2.maskBits = 65535;
					f.SetFilterData(filter2);
				}
			}
			return true;
		}

		public static void Hairdryer(ObjectView dryer)
		{
			// A held dryer is left alone. A moving one only raises its looping sound by 0.04 per
			// call, reaching 1 from silence in 25 calls.
			if (dryer.Object.Held)
			{
				return;
			}
			if (dryer.Object.Moving)
			{
				if (dryer.BackgroundSound != null && dryer.BackgroundSound.Volume < 1)
				{
					dryer.BackgroundSound.Volume += 0.04f;
				}
				return;
			}
			// Once at rest, the dryer's horizontal position picks its image state. Left of x 380
			// it is the default state, otherwise "moving".
			if (dryer.Center.X < 380)
			{
				dryer.Object.Position_state = "";
			}
			else
			{
				dryer.Object.Position_state = "moving";
			}

			dryer.UpdateImage();
		}
		public static void Showerinit2(ObjectView view)
		{
			// ScaleX -1 mirrors the sprayer horizontally on every call.
			view.ScaleX = -1;
			ObjectView sprayer = view;
			ParticleEmitter emitter = null;
			// If several emitters are present, the last one found is used.
			foreach (DHView d in sprayer.Subviews)
			{
				if (d is ParticleEmitter)
				{
					emitter = (ParticleEmitter)d;
				}
			}

			if (emitter == null)
			{
				emitter = new ParticleEmitter(CGRect.Make(-90, -166, 350, 380));
				sprayer.AddSubview(emitter);
				// Device type 0 gets the emitter started with smaller counts than other devices.
				if (DHHouse.DeviceType() == 0)
				{
					emitter.StartAtParticle(new CCPoint(10, 10), typeof(ParticleView), 10, 0.5f, "water.wav");
				}
				else
				{
					emitter.StartAtParticle(new CCPoint(10, 10), typeof(ParticleView), 60, 3f, "water.wav");
				}
			}
			// The "on" flag decides on each call whether the spray runs.
			if (sprayer.Object.Bool("on"))
			{
				emitter.Start();
			}
			else
			{
				emitter.Stop();
			}
		}

		// Animate the flush
		public static void Flush(ObjectView view)
		{
			ObjectView flush = view;
			// Maybe we were called through the cistern
			if (!flush.Object.Name.IsEqualToString("flush"))
			{
				// When called through another object, the view named "flush" is found and the
				// method calls itself once with it. The name then matches, so the recursion ends
				// there.
				flush = flush.RoomView.FindObjectViewWithName("flush");
				Flush(flush);
				return;
			}
			// Play the sound
			if (flush.SoundPlaying)
			{
				return;
			}
			flush.PlaySound();
			// Find the emitter to add the water effect
			// Create the emitter if it does not exist
			ParticleEmitter emitter = null;
			foreach (DHView d in flush.Subviews)
			{
				if (d is ParticleEmitter)
				{
					emitter = (ParticleEmitter)d;
				}
			}
			if (emitter == null)
			{
				emitter = new ParticleEmitter(CGRect.Make(0f, 0f, view.Object.Width, view.Object.Height));
				flush.AddSubview(emitter);
				// The emitter is created once with flush particles and is given the view itself.
				emitter.StartAtParticle(new CCPoint(1f, 5f), typeof(FlushParticle), 15, 1f, null, view);
			}
			// "flush" is set to 200 on every flush that gets past the sound check.
			view.Object.ValueValue("flush", 200d);
			emitter.Start();
		}

		public static void Oven_door(ObjectView door)
		{
			ObjectView oven_light = door.RoomView.FindObjectViewWithName("oven light");
			bool found_food = false;
			// The light turns on when any movable object other than the door sits below the
			// light's Z and overlaps the light's frame. Every other subview is cast to ObjectView.
			foreach (DHView view in door.RoomView.Subviews)
			{
				if (door != view)
				{
					ObjectView other_object = (ObjectView)view;
					if (other_object.Object.Movable)
					{
						if (other_object.Object.Z < oven_light.Object.Z)
						{
							if (CGRect.IntersectsRect(other_object.Frame, oven_light.Frame))
							{
								found_food = true;
							}
						}
					}
				}
			}

			if (found_food)
			{
				oven_light.Object.State = "on";
			}
			else
			{
				oven_light.Object.State = "";
			}
			oven_light.UpdateImage();

			// Closing the door while the light is on gives two smoke puffs, and the first one
			// rises more slowly.
			if (!(door.Object.Open))
			{
				if (oven_light.Object.State.IsEqualToString("on"))
				{
					CreateSmokePuff(oven_light).Vector_y /= 1.5f;
					CreateSmokePuff(oven_light).Vector_y /= 1f;
				}
			}

		}

		public static void Microwave_door(ObjectView view)
		{
			// Everything else happens only on closing. The microwave sound stops, and if Microwave
			// had set the door to "on", cooking finishes.
			if (!(view.Object.Open))
			{
				ObjectView microwave = view.RoomView.FindObjectViewWithName("microwave");
				microwave.StopSound();
				if (view.Object.State.IsEqualToString("on"))
				{
					view.Object.State = "";
					ObjectView inside = view.RoomView.FindObjectViewWithName("microwave inside");
					CreateSmokePuff(inside).Vector_y /= 2f;
					CreateSmokePuff(inside).Vector_y /= 2f;
					CreateSmokePuff(inside).Vector_y /= 2f;

					// Cookable items switch to their "cooked" image. Any other item just gets a
					// cooked value of 1000.
					foreach (ObjectView stuff in inside.Subviews)
					{
						if (stuff.Object.Bool("cookable"))
						{
							stuff.Object.State = "cooked";
							stuff.UpdateImage();
						}
						else
						{
							stuff.Object.ValueValue("cooked", 1000);
						}
					}
				}
			}
			view.UpdateImage();
		}

		public static void Mixer_toggle(ObjectView mixer)
		{
			// Toggling flips "on". Turning off also mutes the loop at once and plays the off
			// sound.
			bool new_on = !mixer.Object.Bool("on");
			mixer.Object.BoolValue("on", new_on);
			if (!new_on)
			{
				mixer.BackgroundSound.Volume = 0;
				mixer.RoomView.PlaySoundMustFinish("mixer-off");
			}
		}
		public static void Mixer(ObjectView mixer)
		{
			bool new_on = mixer.Object.Bool("on");
			bool all_same = true;
			if (mixer.BackgroundSound == null)
			{
				// The loop sound is started silent the first time, so the ramp below can fade it
				// in.
				mixer.PlayBackgroundSound("mixer-loop.wav").Volume = 0;
			}

			// When off, every subview is hidden. When on, each subview's visibility flips on every
			// call, which gives the flicker.
			foreach (DHView view in mixer.Subviews)
			{
				if (!(new_on))
				{
					view.Hidden = true;
				}
				else
				{
					if (!(view.Hidden))
					{
						all_same = false;
					}
					view.Hidden = !(view.Hidden);
				}
			}

			// Make sure not every thing is off.
			if (new_on && all_same)
			{
				mixer.Subviews[0].Hidden = true;
			}
			if (new_on)
			{
				// The volume rises by 0.01 per call and takes 100 calls from silence. After that,
				// every call bothers the dog.
				if (mixer.BackgroundSound.Volume < 1)
				{
					mixer.BackgroundSound.Volume += 0.01f;
				}
				else
				{
					Bother_dog(mixer);
				}
			}

		}

		public static void Dotoaster(ObjectView toaster)
		{
			// Don't toast twice
			if (((DateTime?)toaster.Object.ObjectValue("toasting").ToObject()) != null)
			{
				Poptoaster(toaster);
				return;
			}
			DHObject breadObj = toaster.Object.GetObjectOn("toaster");
			DHObject breadObj2 = toaster.Object.GetObjectOn("toaster2");
			if (breadObj == null && breadObj2 == null)
			{
				return;
			}
			ObjectView bread = toaster.FindObjectView(breadObj);
			ObjectView bread2 = toaster.FindObjectView(breadObj2);
			DHObject handleObj = toaster.Object.GetObjectOn("toasterhandle");
			ObjectView handle = toaster.FindObjectView(handleObj);
			toaster.RoomView.PlaySoundMustFinish("toaster-down");

			// Model centres are shifted by 13 on y first. The animation then moves the views to
			// those positions over 0.25 seconds.
			handleObj.Center = new CCPoint(handleObj.Center.X, handleObj.Center.Y + 13);
			if (breadObj != null)
			{
				breadObj.Center = new CCPoint(breadObj.Center.X, breadObj.Center.Y + 13);
			}
			if (breadObj2 != null)
			{
				breadObj2.Center = new CCPoint(breadObj2.Center.X, breadObj2.Center.Y + 13);
			}

			DHView.Animate(0.25, 0, UIViewAnimationOption.CurveEaseInOut, () => 
			{
				if (bread != null)
				{
					bread.Center = breadObj.Center;
				}
				if (bread2 != null)
				{
					bread2.Center = breadObj2.Center;
				}
				handle.Center = handleObj.Center;

				return;
			}, null);

			if (bread != null)
			{
				bread.UserInteractionEnabled = false;
			}
			if (bread2 != null)
			{
				bread2.UserInteractionEnabled = false;
			}
			// The start time stored here is what Toaster and Poptoaster measure against.
			toaster.Object.ObjectValue("toasting", DateTime.Now);
		}

		public static void Toaster(ObjectView toaster)
		{

			DateTime? start = toaster.Object.ObjectValue("toasting").ToObject() as DateTime?;
			if (start == null) {
				return;
			}

			toaster.Object.State = "on";
			toaster.UpdateImage();
			// Toaster keeps the "on" image while toasting and pops on its own once more than 5
			// seconds have passed.
			if (DateTime.Now.Subtract((DateTime)start).TotalSeconds > 5)
			{
				Poptoaster(toaster);
				return;
			}

		}

		public static void Poptoaster(ObjectView toaster)
		{
			DHObject breadObj = toaster.Object.GetObjectOn("toaster");
			DHObject breadObj2 = toaster.Object.GetObjectOn("toaster2");
			if (breadObj == null && breadObj2 == null)
			{
				return;
			}
			// Popping does nothing unless bread is in a slot and toasting was started.
			if (toaster.Object.ObjectValue("toasting").ToObject() == null){
				return;
			}
			ObjectView bread = toaster.FindObjectView(breadObj);
			ObjectView bread2 = toaster.FindObjectView(breadObj2);
			DHObject handleObj = toaster.Object.GetObjectOn("toasterhandle");
			ObjectView handle = toaster.FindObjectView(handleObj);
			DateTime? start = toaster.Object.ObjectValue("toasting").ToObject() as DateTime?;

			// Popping within 2.5 seconds returns the bread untoasted. After that, each slice is
			// replaced by a copy of the "prototoast" object. The copy takes the bread's state,
			// slot, place and depth, and the bread is destroyed.
			if (DateTime.Now.Subtract((DateTime)start).TotalSeconds > 2.5)
			{
				if (bread != null)
				{
					DHObject toast = toaster.Object.GetObjectOn("prototoast");
					toast = toast.Copy();
					toast.Position_state = bread.Object.Position_state;
					toast.State = bread.Object.State;
					toaster.Object.HoldOn(toast, "toaster");
					toast.Center = bread.Object.Center;
					ObjectView toast_view = new ObjectView(toast);
					toast_view.Center = toast_view.Object.Center;
					toaster.AddSubview(toast_view);
					toast_view.Layer.ZPosition = bread.Layer.ZPosition;
					bread.Destroy();
					bread = toast_view;
				}
				if (bread2 != null)
				{
					DHObject toast = toaster.Object.GetObjectOn("prototoast");
					toast = toast.Copy();
					toast.Position_state = bread2.Object.Position_state;
					toast.State = bread2.Object.State;
					toaster.Object.HoldOn(toast, "toaster2");
					toast.Center = bread2.Object.Center;
					ObjectView toast_view = new ObjectView(toast);
					toast_view.Center = toast_view.Object.Center;
					toaster.AddSubview(toast_view);
					toast_view.Layer.ZPosition = bread2.Layer.ZPosition;
					bread2.Destroy();
					bread2 = toast_view;
				}
				CreateSmokePuff(toaster).Vector_y /= 2f;
				CreateSmokePuff(toaster).Vector_y /= 2f;
			}

			// The settled resting spots are fixed model positions for each slot.
			if (bread != null)
			{
				bread.Object.Center = new CCPoint(26, 7);
			}
			if (bread2 != null)
			{
				bread2.Object.Center = new CCPoint(32, 5);
			}
			handleObj.Center = new CCPoint(handleObj.Center.X, handleObj.Center.Y - 13);
			// Three chained animations run: the slices jump up tilted by 5 in 0.12 seconds, settle
			// onto their model positions in 0.1 seconds, then straighten in 0.05 seconds.
			DHView.Animate(0.12, 0, UIViewAnimationOption.CurveEaseInOut, () => 
			{
				if (bread != null)
				{
					bread.Center = new CCPoint(26, -5);
					bread.Rotation = 5;
				}
				handle.Center = handleObj.Center;
				if (bread2 != null)
				{
					bread2.Center = new CCPoint(34, -5);
					bread2.Rotation = 5;
				}

				return;
			}, (bool animactionFinished) => 
			{
				DHView.Animate(0.1, 0, UIViewAnimationOption.CurveEaseInOut, () => 
				{
					if (bread != null)
					{
						bread.Center = bread.Object.Center;
					}
					if (bread2 != null)
					{
						bread2.Center = bread2.Object.Center;
					}
					return;
				}, (bool finished) => 
				{
					DHView.Animate(0.05, 0, UIViewAnimationOption.CurveEaseInOut, () => 
					{
						if (bread != null)
						{
							bread.Rotation = 0;
						}
						if (bread2 != null)
						{
							bread2.Rotation = 0;
						}
						return;
					}, (bool animactionFinished2) => 
					{
						return;
					});
					return;
				});
				return;
			});

			// Don't toast twice
			toaster.Object.ObjectValue("toasting", null);
			if (bread != null)
			{
				bread.UserInteractionEnabled = true;
			}
			if (bread2 != null)
			{
				bread2.UserInteractionEnabled = true;
			}
			toaster.Object.State = "";
			toaster.UpdateImage();
			toaster.RoomView.PlaySoundMustFinish("toaster-up");
			Bother_dog(toaster);
		}

		public static void Bread_packet(ObjectView packet)
		{
			// Is in supermarket
			if (packet.RoomView.Room.Image.IsEqualToString("supermarket.jpg"))
			{
				packet.Object.Position_state = "shelf";
			}

			if (packet.Object.Held_by?.IsType("bag") == true)
			{
				packet.Object.Position_state = "shelf";
			}

			packet.UpdateImage();
		}

		public static void Toast(ObjectView bread)
		{

			// Cook runs first, so the "cooked" value read next already includes this call's
			// progress from Cook.
			Animations.Cook(bread);
			double cooked = bread.Object.Value("cooked");
			CCSprite overlay = bread.Overlaysprite;
			if (cooked >= 50)
			{
				// The flag is true when the overlay was hidden before this call. That first reveal
				// makes the bread edible again, resets the opacity, and switches its sound to
				// "omnom".
				bool was_visible = !(overlay.Visible);
				overlay.Visible = true;
				if (was_visible)
				{
					bread.Object.BoolValue("dont_eat", false);
					overlay.Opacity = 0;
					bread.ChangeSound("omnom");

				}
				// Opacity rises by 2 per call and stops at 254, which takes 127 calls from 0.
				if (overlay.Opacity < 254)
				{
					overlay.Opacity += 2;
				}
			}
			else
			{
				overlay.Visible = false;
				double heat = bread.Object.Value("heat");
				// Below 50, the bread gains 1 per call only when heat is exactly 300, so 50 such
				// calls bring it from 0 to 50.
				if (heat == 300)
				{
					cooked = cooked + 1;
					bread.Object.ValueValue("cooked", cooked);
				}
			}


		}

		// Same as above, but for MPC guys
		public static void MPC_toast(ObjectView bread)
		{
			double cooked = bread.Object.Value("cooked");
			// The first subview serves as the overlay, so a view with no subviews is skipped.
			if (bread.Subviews.Count == 0)
				return;

			DHView overlay = bread.Subviews[0];

			if (cooked >= 50)
			{
				bool was_hidden = overlay.Hidden;
				overlay.Hidden = false;

				// The 3-second fade to full alpha starts only on the first reveal. Calls after
				// that leave the overlay as it is.
				if (was_hidden)
				{
					overlay.Alpha = 0f;
					DHView.Animate(3, () => { overlay.Alpha = 1f; });
				}
				return;
			}

			overlay.Hidden = true;
			overlay.Alpha = 0f;
		}


		// Animate the microwave
		public static void Microwave(ObjectView view)
		{
			// Microwave starts only when its sound is not already playing and the door is closed.
			// Marking the door "on" is what lets Microwave_door finish the cooking on closing.
			if (view.SoundPlaying)
			{
				return;
			}
			ObjectView microdoor = view.RoomView.FindObjectViewWithName("microwave door");
			if (microdoor.Object.Open)
			{
				return;
			}
			view.PlaySound();
			microdoor.Object.State = "on";
			microdoor.UpdateImage();

		}

		public static void Waterfall(ObjectView waterfall)
		{
			// Not on these guys
			if (DHHouse.DeviceType() == 0)
			{
				return;
			}

			int randnum = 0;
			// The countdown skips calls. After a pick it is set to 5, the next five calls lower it
			// from 5 to 0, and the sixth call picks a new frame.
			if (waterfall.Object.Value("frameselapsed") < 1)
			{
				int oldframe = (int)waterfall.Object.Value("frame");
				randnum = Utils.arc4random() % 4;
				// Redrawing while the number equals the previous frame means a new frame always
				// differs from the last one, chosen from 0 to 3.
				while (randnum == oldframe)
				{
					randnum = Utils.arc4random() % 4;
				}

				waterfall.Object.ValueValue("frame", randnum);
				waterfall.Object.ValueValue("frameselapsed", 5);
			}
			else
			{
				waterfall.Object.ValueValue("frameselapsed", waterfall.Object.Value("frameselapsed") - 1);
				return;
			}
			// The frame number becomes the image state, for example "2".
			waterfall.Object.State = randnum.ToString();
			waterfall.UpdateImage();
		}
		public static void Bbq_smoke_init(ObjectView view)
		{
			// The emitter covers a large area around the holder. Device types above 1 get more
			// smoke particles.
			ParticleEmitter smokeEmitter = new ParticleEmitter(CGRect.Make(-1024, -768, 2048, 1768));
			view.AddSubview(smokeEmitter);
			if (DHHouse.DeviceType() > 1)
			{
				smokeEmitter.StartAtParticle(new CCPoint(1024, 768), typeof(BBQSmokeParticle), 25, .01f);
			}
			else
			{
				smokeEmitter.StartAtParticle(new CCPoint(1024, 768), typeof(BBQSmokeParticle), 15, .01f);
			}
			DHObject flames = view.RoomView.Room.FindObjectWithName("bbq flames");
			// The smoke starts at once only when the "bbq flames" object is on.
			if (flames.Bool("on"))
			{
				smokeEmitter.Start();
			}
		}

		public static void Bbqinit(ObjectView view)
		{
			ParticleEmitter emitter = null;
			foreach (DHView d in view.Subviews)
			{
				if (d is ParticleEmitter)
				{
					emitter = (ParticleEmitter)d;
				}
			}

			if (emitter == null)
			{
				emitter = new ParticleEmitter(CGRect.Make(0, 0, view.Object.Width, view.Object.Height));
				view.AddSubview(emitter);
				// The flame emitter is created once, with its particles starting at the horizontal
				// middle, 40 up.
				emitter.StartAtParticle(new CCPoint(view.Object.Width / 2f, 40), typeof(BBQ), 12, 12f, "fireplace.m4a");

			}
			if (view.Object.Bool("on"))
			{
				emitter.Start();
			}
			else
			{
				emitter.Stop();
			}
		}
		public static void Bbq(ObjectView bbq)
		{
			ParticleEmitter flameEmitter = null;
			ParticleEmitter smokeEmitter = null;
			ObjectView smokeHolder = bbq.RoomView.FindObjectViewWithName("bbqsmoke");
			foreach (DHView d in smokeHolder.Subviews)
			{
				if (d is ParticleEmitter)
				{
					smokeEmitter = (ParticleEmitter)d;
				}
			}

			foreach (DHView d in bbq.Subviews)
			{
				if (d is ParticleEmitter)
				{
					flameEmitter = (ParticleEmitter)d;
				}
			}
			// Bbq finds the smoke emitter in "bbqsmoke" and the flame emitter among the grill's
			// subviews. It uses the flame emitter's state to toggle both together and stores the
			// result in "on".
			if (!(flameEmitter.Stopped()))
			{
				flameEmitter.Stop();
				smokeEmitter.Stop();
				bbq.Object.BoolValue("on", false);
			}
			else
			{
				bbq.Object.BoolValue("on", true);
				flameEmitter.Start();
				smokeEmitter.Start();

			}
		}
		public static void Take_pencil(ObjectView pencil)
		{
			// This only acts when a held pencil has just been taken out of a view named "pencil
			// box".
			if (!(pencil.Object.Held))
			{
				return;
			}
			ObjectView box = (ObjectView)pencil.Superview;
			if (box == null)
			{
				return;
			}
			if (box.Object.Name.IsEqualToString("pencil box"))
			{
				pencil.Object.StartMoving();
				// The time stamp orders pencils by when they were last taken. Init_pencil_box then
				// refills the box.
				pencil.Object.ObjectValue("last_time", DateTime.Now);
				Init_pencil_box((ObjectView)pencil.Superview);
				List<DHObject> allpencils = pencil.RoomView.Room.FindObjectsWithName(pencil.Object.Name).OrderBy(a =>
				{
					return a.ObjectValue("last_time").ToObject();
				}).ToList();
				// Only the 10 most recently stamped pencils are kept. With 13, the three oldest
				// go. A pencil with a view fades out over 0.5 seconds, is marked destroyed at
				// once, and its view is destroyed afterwards. A pencil without a view is destroyed
				// directly.
				while (allpencils.Count > 10)
				{
					DHObject objectToClear = allpencils[0];
					ObjectView deadcarrotview = pencil.RoomView.FindObjectView(objectToClear);
					if (deadcarrotview != null)
					{
						DHView.Animate(.5, () => { deadcarrotview.Alpha = 0; deadcarrotview.Object.Destroyed = true; }, (bool c) => { deadcarrotview.Destroy(); });
					}
					else
					{
						objectToClear.Destroy();
					}

					allpencils.RemoveAt(0);
				}
			}
		}
		public static void Take_syringe(ObjectView syringe)
		{
			if (!(syringe.Object.Held))
			{
				return;
			}
			ObjectView box = (ObjectView)syringe.Superview;
			if (box.Object.Name.IsEqualToString("syringe box"))
			{
				syringe.Object.StartMoving();
				syringe.Object.ObjectValue("last_time", DateTime.Now);
				Init_pencil_box((ObjectView)syringe.Superview);
				List<DHObject> allsyringes = syringe.RoomView.Room.FindObjectsWithName(syringe.Object.Name).OrderBy(a =>
				{
					return a.ObjectValue("last_time").ToObject();
				}).ToList();
				// Syringes use the same refill-and-trim scheme as pencils, but keep 7.
				while (allsyringes.Count > 7)
				{
					DHObject objectToClear = allsyringes[0];
					ObjectView deadcarrotview = syringe.RoomView.FindObjectView(objectToClear);
					if (deadcarrotview != null)
					{
						DHView.Animate(.5, () => { deadcarrotview.Alpha = 0; deadcarrotview.Object.Destroyed = true; }, (bool c) => { deadcarrotview.Destroy(); });
					}
					else
					{
						objectToClear.Destroy();
					}

					allsyringes.RemoveAt(0);
				}
			}
		}

		public static void Ic_init_cone_stack(ObjectView view)
		{
			NSArray cones = view.Object.GetObjectsOn("coneholder") as NSArray;
			// The first held cone is the hidden, non-interactive prototype. Copies are added until
			// 5 are held in total, so 2 held means 3 new cones.
			DHObject proto = cones[0] as DHObject;
			ObjectView protoView = view.FindObjectView(proto);
			protoView.Hidden = true;
			protoView.UserInteractionEnabled = false;
			ObjectView c = null;
			for (int i = cones.Count; i < 5; i++)
			{
				DHObject newcone = proto.Copy();
				c = new ObjectView(newcone);
				view.Hold(c, "coneholder");
			}
		}
		public static void Ic_init_cup_stack(ObjectView view)
		{
			NSArray cups = view.Object.GetObjectsOn("cupholder") as NSArray;
			DHObject proto = cups[0] as DHObject;
			ObjectView protoView = view.FindObjectView(proto);
			protoView.Hidden = true;
			protoView.UserInteractionEnabled = false;
			ObjectView c = null;
			int total = 0;
			// Only cups that are not moving count toward the 10. Each new copy is time-stamped
			// when it is added.
			foreach (DHObject cup in cups)
			{
				if (!cup.Moving)
				{
					total++;
				}
			}
			for (int i = total ; i < 10; i++)
			{
				DHObject newcup = proto.Copy();
				newcup.ObjectValue("last_time", DateTime.Now);
				c = new ObjectView(newcup);
				view.Hold(c, "cupholder");
			}
		}
		public static void Ic_init_straws(ObjectView view)
		{
			NSArray straws = view.Object.GetObjectsOn("straws") as NSArray;
			DHObject proto = straws[0] as DHObject;
			ObjectView protoView = view.FindObjectView(proto);
			protoView.Hidden = true;
			protoView.UserInteractionEnabled = false;
			ObjectView c = null;
			// Straws are topped up to 10 held, prototype included. Each new one is centred in the
			// holder and set to the "invisible" state.
			for (int i = straws.Count; i < 10; i++)
			{
				DHObject newcone = proto.Copy();
				c = new ObjectView(newcone);
				view.Hold(c, "straws");
				c.Center = new CCPoint(view.Object.Width / 2f, view.Object.Height / 2f);
				newcone.Position_state = "invisible";
				c.UpdateImage();
			}
		}
	}
}
