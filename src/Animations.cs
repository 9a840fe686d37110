/*
 * Behaviour handlers for house objects: each public static method takes the ObjectView it acts on
 * and is found by name through GetAction, which caches the delegate it builds. Handlers keep their
 * state on the object through NumberValue, BoolValue, ObjectValue and TempObject, so an init
 * handler seeds values that a per-tick handler later reads; for example, Tv_init_video stores the
 * decoder, byte data and offset that Tv_android advances. Daynight steps the shared
 * DHHouse.Darkness, and the curtain handlers use that value as a lower bound. Newtons_cradle_init
 * builds static Box2D bodies and joints, Newtons_cradle makes them dynamic, and MPC_newtons_cradle
 * makes them static again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Box2D.Dynamics.Contacts;
using CocosSharp;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;
using Box2D.Dynamics;
using Box2D.Common;
using Box2D.Collision.Shapes;
using NVorbis;
using ExtensionMethods;
using Claunia.PropertyList;
using Box2D.Dynamics.Joints;
using Android.Content.Res;
using Android.Media;
using Android.Graphics;
using Java.Nio;
using System.Reflection.Emit;

namespace BriroVia
{
	internal partial class Animations
	{
		/// <summary>
		/// Builds the method name by upper-casing the first character of the handler name, so
		/// "bunsen_flame" resolves to Bunsen_flame. The method must take exactly one ObjectView.
		/// The name must not be empty, because Substring(0, 1) throws on an empty string.
		/// </summary>
		public static Action<ObjectView> GetAction(string action)
		{
			Action<ObjectView> method = null;
			if (!DelegateCache.TryGetValue(action, out method))
			{
				MethodInfo methodInfo = typeof(Animations).GetMethod(action.Substring(0, 1).ToUpper() + action.Substring(1), new Type[] { typeof(ObjectView) });
				if (methodInfo != null)
				{
					method = (Action<ObjectView>)Delegate.CreateDelegate(typeof(Action<ObjectView>), methodInfo);
				}
				// A null result is cached as well, so a name with no matching method is looked up
				// by reflection only once and returns null from then on.
				DelegateCache[action] = method;
			}
			return method;
		}

		/// <summary>
		/// Does nothing unless info is an ObjectView. A "blocked" door only shows the update
		/// message. An "icon" door fades the advert in and itself out. In other cases the target
		/// room is resolved, the arrow is dimmed, and navigation runs after a short animation.
		/// </summary>
		public static void Entrance(object info)
		{
			DHHouse house = DHHouse.SharedDHHouse();
			if (info is ObjectView)
			{
				var door = info as ObjectView;
				if (door.Object.State.IsEqualToString("blocked"))
				{
					DollHouseViewController.ShowUpdateMessage();
					return;
				}

				if (door.Object.State.IsEqualToString("icon"))
				{
					var ad = door.RoomView.FindObjectViewWithName("advert");
					ad.Hidden = false;
					// Alpha is set to 0 before the animation so the advert always fades in from
					// transparent, even if it was visible before.
					ad.Alpha = 0;
					DHView.Animate(0.4, () => { ad.Alpha = 1; door.Alpha = 0; });
					return;
				}

				// A null result, when no door is named or none is found, does not block entry;
				// only a door that exists and is closed does.
				DHObject doorObject = door.RoomView.Room.FindObjectWithName(door.Object.StringValue("entrance_door"));
				// if we can't get to the door stop now
				if (doorObject != null && !doorObject.Open) {
					return;
				}
 
				DHRoom room;

				ObjectView arrow = door.RoomView.FindObjectViewWithName("entrance arrow");
				if (arrow != null)
				{
					arrow.Alpha = 0.5f;
				}

				// Zero counts as "no absolute position", so a door with entrance_room_right_abs of
				// 0 falls back to the relative offsets. For example, right_abs 3 and up_abs 1 asks
				// for GetRoomAtPositionLeftHeight(3, 1).
				if (door.Object.NumberValue("entrance_room_right_abs") != 0)
				{
					room = house.GetRoomAtPositionLeftHeight((int)door.Object.NumberValue("entrance_room_right_abs"), (int)door.Object.NumberValue("entrance_room_up_abs"));
				}
				else
				{
					room = house.GetRoomAlongRightUp(door.Object.Room, (int)door.Object.NumberValue("entrance_room_right"), (int)door.Object.NumberValue("entrance_room_up"));
				}

				// The empty 0.1 s animation acts as a delay. In its completion handler, only a
				// view touched locally navigates. In the other case the arrow goes back from 0.5
				// to full alpha.
				DHView.Animate(0.1, () => { }, (bool f) =>
				{
					if (door.MPCisLocalTouch)
					{
						DHHouse.Controller.GotoRoomOffset(room, (int)door.Object.NumberValue("entrance_offset"));
					}
					else if (arrow != null)
					{
						arrow.Alpha = 1f;
					}
				});
			}
		}

        /// <summary>
        /// Passes to Heat only while the oven object is hidden. Heat then also requires the "on"
        /// flag.
        /// </summary>
        public static void Ovenheat(ObjectView oven)
		{
			if (oven.Object.Hidden)
			{
				Heat(oven);
			}
		}

		/// <summary>
		/// Converts the heat source's frame into room coordinates. It then sets "heating" to 1 on
		/// every other movable, non-moving room object that overlaps that frame and lies within 2
		/// of its Z. For example, a stove at Z 10 heats objects from Z 8 to Z 12.
		/// </summary>
		public static void Heat(ObjectView stove)
		{
			if (!stove.Object.BoolValue("on"))
			{
				return;
			}
			// The source may sit inside another view, so its frame is converted from its superview
			// into the room's space. The room subviews' frames it is compared against are already
			// in that space.
			CGRect rConv = stove.RoomView.ConvertRectFromView(stove.Frame, stove.superview);
			foreach (DHView subView in stove.RoomView.Subviews)
			{
				if (stove == subView)
				{
					continue;
				}
				ObjectView sv = (ObjectView)subView;
				if (sv.Object.Movable && !sv.Object.Moving)
				{
					if (sv.Object.Z >= stove.Object.Z - 2f && sv.Object.Z <= stove.Object.Z + 2f)
					{
						if (CGRect.IntersectsRect(sv.Frame, rConv))
						{
							sv.Object.NumberValue("heating", 1.0);
							// Child ObjectViews of a heated object get the flag too, so items
							// carried by it are also marked.
							foreach (DHView svMirror in sv.Subviews)
							{
								if (svMirror is ObjectView)
								{
									((ObjectView)svMirror).Object.NumberValue("heating", 1.0);
								}
							}
						}
					}
				}
			}
		}

        /// <summary>
        /// Each tap plays the burner's sound and toggles the flame's "on" flag. Turning on loops
        /// the sound at full gain and plays the ignition sound. Turning off stops the looping and
        /// mutes the sound. A view named "flame" must exist in the room.
        /// </summary>
        public static void Bunsen(ObjectView bunsen)
		{
			FISound sound = bunsen.PlaySound();
			ObjectView flame = bunsen.RoomView.FindObjectViewWithName("flame");
			if (!flame.Object.BoolValue("on"))
			{
				flame.Object.BoolValue("on", true);
				sound.Loop = true;
				sound.Gain = 1f;
				bunsen.RoomView.PlaySoundMustFinish("gas-ignite", false);
			}
			else
			{
				flame.Object.BoolValue("on", false);
				sound.Loop = false;
				sound.Gain = 0f;
			}
		}

        /// <summary>
        /// Per-tick flicker. arc4random() % 5 gives 0 to 4, so alpha ranges over 0.5 to 0.9, ScaleY
        /// over 0.75 to 1.15 and ScaleX over 1.0 to 1.2. The anchor at (0.5, 1) keeps that edge
        /// fixed while scaling. A lit flame also heats what it overlaps.
        /// </summary>
        public static void Bunsen_flame(ObjectView flame)
		{
			if (!flame.Object.BoolValue("on"))
			{
				flame.Alpha = 0f;
				return;
			}
			flame.Layer.AnchorPoint = new CCPoint(0.5f, 1f);
			flame.Alpha = 0.5f + Utils.arc4random() % 5 / 10f;
			flame.ScaleY = 0.75f + Utils.arc4random() % 5 / 10f;
			flame.ScaleX = 1f + Utils.arc4random() % 5 / 20f;
			Heat(flame);
		}

		/// <summary>
		/// Strings and balls are paired by index, so both name lists must be in matching order and
		/// hold at least as many balls as strings. Ball i sits at (-width / 2 + i * 18.35) points
		/// from the cradle centre; for a width of 100 and i = 2, that is -13.3 points, divided by
		/// PointsPerMetre to give metres.
		/// </summary>
		public static void Newtons_cradle_init(ObjectView cradle)
		{
			List<DHObject> cradleStrings = cradle.Object.Room.FindObjectsWithName("cradle string");
			List<DHObject> cradleBalls = cradle.Object.Room.FindObjectsWithName("cradle ball");
			// make the cradle static
			cradle.RoomView.AddPhysicalBodyForView(cradle);
			cradle.B2Body.SetType(b2BodyType.b2_staticBody);
			b2Vec2 cradleCenter = cradle.B2Body.Position;

			float spacing = 18.35f;
			// setup each ball
			for (int i = 0; i < cradleStrings.Count; i++)
			{
				float ballx = (-(cradle.Object.Width / 2f) + i * spacing) / RoomView.PointsPerMetre;
				ObjectView bv = cradle.RoomView.FindObjectView(cradleBalls[i]);
				ObjectView sv = cradle.RoomView.FindObjectView(cradleStrings[i]);

				// attach the string to the ball
				Newtons_cradle_create(cradle, bv, sv);
				sv.B2Body.SetTransform(new b2Vec2(ballx + cradleCenter.x, cradleCenter.y), 0);
				bv.B2Body.SetTransform(new b2Vec2(ballx + cradleCenter.x, cradleCenter.y - 1), 0);

				// link string to cradle body
				b2RevoluteJointDef jointDef = new b2RevoluteJointDef();
				jointDef.BodyA = sv.B2Body;
				jointDef.BodyB = cradle.B2Body;
				jointDef.CollideConnected = false;
				// Set the local anchor points of the two bodies
				jointDef.localAnchorA.Set(0, (float)sv.Object.Height / 2f / RoomView.PointsPerMetre);
				// The cradle-side anchor uses the same ballx offset, so each string pivots from
				// its own point along the frame.
				jointDef.localAnchorB.Set(ballx, 0);
				// Set the joint limits
				jointDef.enableLimit = true;
				jointDef.lowerAngle = -1.3962634f;
				jointDef.upperAngle = 1.3962634f;

				cradle.B2Body.World.CreateJoint(jointDef);
			}
		}

		/// <summary>
		/// Making the bodies static stops them where they are; it does not move them back to their
		/// starting transforms.
		/// </summary>
		public static void MPC_newtons_cradle(ObjectView cradle)
		{
			List<DHObject> cradleStrings = cradle.Object.Room.FindObjectsWithName("cradle string");
			List<DHObject> cradleBalls = cradle.Object.Room.FindObjectsWithName("cradle ball");
			// setup each ball
			for (int i = 0; i < cradleStrings.Count; i++)
			{
				ObjectView bv = cradle.RoomView.FindObjectView(cradleBalls[i]);
				ObjectView sv = cradle.RoomView.FindObjectView(cradleStrings[i]);
				//always revert to start if the mpc usee another message
				sv.B2Body.SetType(b2BodyType.b2_staticBody);
				bv.B2Body.SetType(b2BodyType.b2_staticBody);
			}
		}

		/// <summary>
		/// Dynamic bodies respond to gravity and the joints, which sets the cradle swinging.
		/// </summary>
		public static void Newtons_cradle(ObjectView cradle)
		{
			List<DHObject> cradleStrings = cradle.Object.Room.FindObjectsWithName("cradle string");
			List<DHObject> cradleBalls = cradle.Object.Room.FindObjectsWithName("cradle ball");
			// setup each ball
			for (int i = 0; i < cradleStrings.Count; i++)
			{
				ObjectView bv = cradle.RoomView.FindObjectView(cradleBalls[i]);
				ObjectView sv = cradle.RoomView.FindObjectView(cradleStrings[i]);

				sv.B2Body.SetType(b2BodyType.b2_dynamicBody);
				bv.B2Body.SetType(b2BodyType.b2_dynamicBody);
			}
		}

        /// <summary>
        /// Creates the string body through the room view, then builds the ball body by hand in the
        /// same world. The ball view's centre is converted to metres with y flipped. For example,
        /// with a room height of 768 and a centre y of 600, the body sits 168 points up. The ball
        /// is welded to the bottom of the string. The method returns the string view.
        /// </summary>
        public static ObjectView Newtons_cradle_create(ObjectView cradle, ObjectView ball, ObjectView stringView)
        {
            // make the string
            cradle.RoomView.AddPhysicalBodyForView(stringView);

            b2BodyDef def = new b2BodyDef();
            def.type = b2BodyType.b2_dynamicBody;

            CCPoint c = ball.Center;
            def.position.Set(c.X / RoomView.PointsPerMetre, (cradle.Object.Room.Height - c.Y) / RoomView.PointsPerMetre);
            // The ball view is kept as userData, and ball.B2Body is assigned below, so the view
            // and the body can be reached from each other.
            def.userData = (ball);
            b2Body ballBody = stringView.B2Body.World.CreateBody(def);

            b2CircleShape shape = new b2CircleShape();
            shape.Radius = ball.Object.Width / 2f / RoomView.PointsPerMetre;

            b2FixtureDef fixtureDef = new b2FixtureDef();
            fixtureDef.shape = shape;
            fixtureDef.density = 30.0f;
            fixtureDef.friction = 0.0f;
            fixtureDef.restitution = 1.02f; // Slightly > 1.0 to eliminate drift effects
            
            ballBody.CreateFixture(fixtureDef);
            ballBody.SetType(b2BodyType.b2_dynamicBody);
            ballBody.LinearDamping = 0.2f;
            ball.B2Body = ballBody;

            b2WeldJointDef jointDef = new b2WeldJointDef();
            jointDef.BodyA = ball.B2Body;
            jointDef.BodyB = stringView.B2Body;
            jointDef.CollideConnected = false;
            jointDef.localAnchorA.Set(0, 0);
            jointDef.localAnchorB.Set(0, -stringView.Object.Height / 2f / RoomView.PointsPerMetre);
            stringView.B2Body.World.CreateJoint(jointDef);
            // send the string to the back
            ball.Object.Z = 311;
            stringView.Object.Z = 310;
            ball.Layer.ZPosition = 62200;
            stringView.Layer.ZPosition = 62000;
            
            return stringView;
        }

		public static void Mirror_init(ObjectView mirror)
		{
			// The mirror itself takes no touches. The call below builds the reflections once
			// straight away.
			mirror.UserInteractionEnabled = false;
			Mirror(mirror);
		}

		/// <summary>
		/// Does nothing when DeviceType() is 0. Otherwise it reconciles one reflected copy per
		/// movable, non-ghost person or wheelchair, then places each copy horizontally mirrored
		/// about a constant that depends on the mirror's name.
		/// </summary>
		public static void Mirror(ObjectView mirror)
		{
			if (DHHouse.DeviceType() == 0)
			{
				return;
			}
			var people = new List<DHView>();
			var torem = new List<DHObject>();
			
			foreach (ObjectView objectView in mirror.RoomView.Subviews)
			{
				if (objectView.Object.IsType("person") || objectView.Object.IsType("wheelchair"))
				{
					if (objectView.Object.Movable && objectView.GhostOf == null)
					{
						people.Add(objectView);
						torem.Add(objectView.Object);
					}
				}
			}
			// Keeps an existing copy only if its object is still listed and unchanged. A kept
			// object is removed from torem, so a second copy of the same object is dropped, and
			// whatever stays in torem gets a new copy below.
			foreach (ObjectView item in mirror.Subviews)
			{
				if (!torem.Contains(item.Object) || item.HasObjectChanged())
				{
					item.RemoveFromSuperview();
				}
				else
				{
					torem.Remove(item.Object);
				}
			}
			foreach (DHObject o in torem)
			{
				ObjectView tp = new ObjectView(o, false, "mirror");
				mirror.AddSubview(tp);
				tp.UserInteractionEnabled = false;
				tp.InteractionsDisabled = true;
				tp.AnimationsDisabled = true;
				// Each new copy is drawn once at a fixed 10 by 10 rect, and its own interactions
				// and animations are turned off.
				tp.DrawRect(CGRect.Make(0, 0, 10, 10));
			}

			float scaling_factor;
			foreach (ObjectView person in people)
			{
				ObjectView mirror_person = null;
				// Each person has exactly one copy after the reconciliation above, so this search
				// finds it.
				foreach (ObjectView o in mirror.Subviews)
				{
					if (o.Object == person.Object)
					{
						mirror_person = o;
					}
				}
				if (mirror.Object.Name.IsEqualToString("mirror"))
				{
					// scaling_factor measures how far the person's bottom edge lies below y 600,
					// and the clamp keeps it at 0 or less. For a centre of (300, 550) and a height
					// of 200, the bottom is at 650 and the factor is -50, so X = 860 - 300 + 100 =
					// 660.
					scaling_factor = 600.0f - (person.Center.Y + person.Bounds.size.Height / 2);
					if (scaling_factor > 0)
					{
						scaling_factor = 0;
					}
					mirror_person.Center = new CCPoint(860.0f - person.Center.X - (scaling_factor *2), person.Center.Y - mirror.Frame.origin.Y);
				}
				else if (mirror.Object.Name.IsEqualToString("mens mirror"))
				{
					scaling_factor = 550.0f - (person.Center.Y + person.Bounds.size.Height / 2.1f);
					if (scaling_factor > 0)
					{
						scaling_factor = 0;
					}
					mirror_person.Center = new CCPoint(760.0f - person.Center.X - (scaling_factor*2), person.Center.Y - mirror.Frame.origin.Y);
				}
				else if (mirror.Object.Name.IsEqualToString("womens mirror"))
				{
					scaling_factor = 550.0f - (person.Center.Y + person.Bounds.size.Height / 2.1f);
					if (scaling_factor > 0)
					{
						scaling_factor = 0;
					}
					// The womens and hospital room mirrors add the factor instead of subtracting
					// it, so lower people shift the other way.
					mirror_person.Center = new CCPoint(440.0f - person.Center.X + (scaling_factor * 2), person.Center.Y - mirror.Frame.origin.Y);
				}
				else if (mirror.Object.Name.IsEqualToString("hospital room mirror"))
				{
					scaling_factor = 550.0f - (person.Center.Y + person.Bounds.size.Height / 2.1f);
					if (scaling_factor > 0)
					{
						scaling_factor = 0;
					}
					mirror_person.Center = new CCPoint(300.0f - person.Center.X + (scaling_factor * 2), person.Center.Y - mirror.Frame.origin.Y);
				}
				else
				{
					scaling_factor = 600.0f - (person.Center.Y + person.Bounds.size.Height / 2);
					// The default mirror divides the factor by 1.4 before the clamp, which gives a
					// smaller shift than the named mirrors.
					scaling_factor /= 1.4f;
					if (scaling_factor > 0)
					{
						scaling_factor = 0;
					}
					mirror_person.Center = new CCPoint(830.0f - person.Center.X - (scaling_factor *2), person.Center.Y - mirror.Frame.origin.Y);
				}
				// The negative ScaleX flips the copy horizontally and narrows it to 0.9 of the
				// person's scale.
				mirror_person.ScaleX = -0.9f * person.Scale;
				mirror_person.ScaleY = person.Scale;
				mirror_person.Layer.ZPosition = person.Layer.ZPosition;
				
				foreach (ObjectView child in mirror_person.Subviews)
				{
					if (child != null)
					{
						ObjectView child_person = null;
						// If several children match, the last one found is used. A child with a
						// Ghost is read through that ghost.
						foreach (DHView o in person.Subviews)
						{
							if (o is ObjectView && ((ObjectView)o).Object == child.Object)
							{
								child_person = (ObjectView)o;
								if (child_person.Ghost != null)
								{
									child_person = child_person.Ghost;
								}
							}
						}
						if (child_person != null)
						{
							// The child's position is converted from its own superview into the
							// person's space, because the copy's children sit directly under the
							// copy.
							child.Center = person.ConvertPointFromView(child_person.Center, child_person.superview);
							child.Scale = child_person.Scale;
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs only while the plant is "hanging". Growth is based on elapsed wall-clock time
		/// rather than on the number of calls.
		/// </summary>
		public static void Grow(ObjectView plant)
		{
			if (!plant.Object.Position_state.Equals("hanging"))
			{
				return;
			}
			
			NSObject lasttime = plant.Object.ObjectValue("last_time");
			DateTime lastTime;
			if (lasttime is NSNull)
			{
				// On the first call last_time is seeded 20 ms in the past, so the first increment
				// is exactly one step of 0.0001.
				lastTime = DateTime.Now.AddMilliseconds(-20);
				plant.Object.ObjectValue("last_time", new NSDate(lastTime));
			}
			else
			{
				lastTime = ((NSDate)lasttime).Date;
			}
			DateTime currentTime = DateTime.Now;
			// On device type 0, updates are limited to at most one per second.
			if (DHHouse.DeviceType() == 0)
			{
				if (currentTime.Subtract(lastTime).TotalMilliseconds / 1000 < 1)
				{
					return;
				}
			}
			plant.Object.ObjectValue("last_time", new NSDate(currentTime));
			// One step per 20 ms elapsed: after 1 s that is 50 steps, or 0.005, and 0.03 at the
			// boosted 0.0006 rate.
			float increment = 0.0001f * (float)(currentTime.Subtract(lastTime).TotalMilliseconds / 20);
			if (plant.Object.NumberValue("grow") != 0)
			{
				increment = 0.0006f * (float)(currentTime.Subtract(lastTime).TotalMilliseconds / 20);
			}
			// "grow" is a one-shot boost that is cleared after it is used.
			plant.Object.NumberValue("grow", 0);
			float scale = (float)plant.Object.NumberValue("scale");
			scale += increment;
			if (scale > 0.95)
			{
				scale = 0.95f;
			}
			plant.Object.NumberValue("scale", scale);
			plant.Scale = scale;
			if (plant.Object.BoolValue("grow_wave"))
			{
				plant.Layer.AnchorPoint = new CCPoint(0.5f, 1f);
				if (DHHouse.DeviceType() > 0)
				{
					// Ticks / 10^7 is seconds, so the sway is 0.1 radian at most, about 5.7
					// degrees once converted for SkewX, with a period of about 4.2 s.
					float sway = (float)Math.Cos(DateTime.Now.Ticks / 10000000.0 * 1.5) * 0.1f;
					plant.SkewX = (float)(sway * 180f / Math.PI);
				}
			}
		}

		public static void Parent_curtain_init(ObjectView view)
		{
			ObjectView cr = view.RoomView.FindObjectViewWithName("curtain right");
			if (cr == null)
			{
				return;
			}
			// Moves the right curtain under this view so that it is drawn and moved with it.
			view.AddSubview(cr);
		}

		/// <summary>
		/// Caches the current closed fraction under "percentageclosed", then refreshes the darkness
		/// overlay.
		/// </summary>
		public static void Curtain_parents(ObjectView objectView)
		{
			double percClosed = objectView.Object.NumberValue("percentageclosed");
			var percentageClosed = objectView.Object.GetPercentageClosed();
			objectView.Object.NumberValue("percentageclosed", percentageClosed);
			Curtain_parents_darkness(objectView);
		}

		public static void Curtain_parents_darkness(ObjectView objectView)
		{
			ObjectView darkness = objectView.RoomView.FindObjectViewWithName("darkness");
			if (darkness == null)
			{
				return;
			}
			ObjectView curtainleft = objectView.RoomView.FindObjectViewWithName("curtain left");
			ObjectView curtainright = objectView.RoomView.FindObjectViewWithName("curtain right");
			// The null-conditional makes the average null when either curtain is missing, and the
			// method then stops.
			double? maxVal = (curtainleft?.Object.GetPercentageClosed() + curtainright?.Object.GetPercentageClosed()) / 2;
			if (maxVal == null)
			{
				return;
			}
			// Alpha is the larger of Darkness / 1.2 and the average. With Darkness 0.6 and
			// curtains at 0.2 and 0.4, the floor 0.5 beats 0.3. A "candles" view must exist
			// because it gets the same alpha.
			float min = DHHouse.Darkness / 1.2f;
			ObjectView candles = objectView.RoomView.FindObjectViewWithName("candles");
			if (min > maxVal)
			{
				darkness.Alpha = min;
				candles.Alpha = min;
			}
			else
			{
				darkness.Alpha = (float)maxVal;
				candles.Alpha = (float)maxVal;
			}
		}

		/// <summary>
		/// Same caching as Curtain_parents, but it refreshes through CurtainDarkness.
		/// </summary>
		public static void Curtain(ObjectView objectView)
		{
			double percClosed = objectView.Object.NumberValue("percentageclosed");
			var percentageClosed = objectView.Object.GetPercentageClosed();
			objectView.Object.NumberValue("percentageclosed", percentageClosed);
			CurtainDarkness(objectView);
		}
		
		public static void CurtainDarkness(ObjectView objectView)
		{
			ObjectView darkness = objectView.RoomView.FindObjectViewWithName("darkness");
			ObjectView curtainleft = objectView.RoomView.FindObjectViewWithName("curtain left");
			ObjectView curtainright = objectView.RoomView.FindObjectViewWithName("curtain right");
			if (curtainright == null)
			{
				return;
			}
			float maxVal;
			// The right curtain is required; without a left one, its value is used on its own
			// instead of an average.
			if (curtainleft == null)
			{
				maxVal = curtainright.Object.GetPercentageClosed();
			}
			else
			{
				maxVal = (float)(curtainleft.Object.GetPercentageClosed() + curtainright.Object.GetPercentageClosed()) / 2f;
			}
			float min = DHHouse.Darkness / 1.2f;
			// Dividing by 1.4 means fully closed curtains give about 0.714, unless the Darkness /
			// 1.2 floor is higher.
			maxVal /= 1.4f;
			if (min > maxVal)
			{
				darkness.Alpha = min;
			}
			else
			{
				darkness.Alpha = maxVal;
			}
		}

		/// <summary>
		/// When called on an object other than "darkness", it looks up the room's darkness view for
		/// the light mask, but the alpha still goes to the view it was called on.
		/// </summary>
		public static void Daynight(ObjectView objectView)
		{
			ObjectView originalObjectView = objectView;
			if (!objectView.Object.Name.Equals("darkness"))
			{
				objectView = originalObjectView.RoomView?.FindObjectViewWithName("darkness");
			}
			ObjectView bg = objectView?.RoomView?.FindObjectViewWithName("darkness-bg");
			Do_light_source(objectView);
			float darkness = DHHouse.Darkness;
			// Darkness moves 0.01 per call towards 0 by day or towards 1 by night, so a full
			// change takes 100 calls.
			if (DHHouse.Day)
			{
				darkness -= 0.01f;
				if (darkness < 0f)
				{
					darkness = 0f;
				}
			}
			else
			{
				darkness += 0.01f;
				if (darkness > 1f)
				{
					darkness = 1f;
				}
			}
			DHHouse.Darkness = darkness;
			originalObjectView.Alpha = darkness;
			if (bg != null)
			{
				bg.Alpha = darkness;
			}
		}

		/// <summary>
		/// Runs only when DeviceType() is above 1. A mask layer is created once, when a car or
		/// candle is on and no mask exists yet. Turning the source off clears the mask, so the next
		/// switch-on creates it again.
		/// </summary>
		public static void Do_light_source(ObjectView objectView)
		{
			ObjectView car = objectView?.RoomView.FindObjectViewWithName("car");
			ObjectView candle = objectView?.RoomView.FindObjectViewWithName("candle");
			ObjectView candles = objectView?.RoomView.FindObjectViewWithName("candles");
			if (DHHouse.DeviceType() > 1)
			{
				if (car != null || candle != null)
				{
					// if we havn't set the mask yet
					if (objectView?.Layer.Mask == null)
					{
						if ((car != null && car.Object.BoolValue("on")) || (candle != null && candle.Object.BoolValue("on")))
						{
							DHImage maskImage;
							// When a car is present its headlight image is used, even if it is the
							// candle that is on.
							if (car != null)
							{
								maskImage = DHImage.ImageNamed("headlights_mask.png");
							}
							else
							{
								maskImage = DHImage.ImageNamed("candle_mask.png");
							}
							DHLayer mask = new DHLayer();
							// The mask frame is twice the image size in each direction.
							mask.Frame = CGRect.Make(0, 0, maskImage.Size.Width * 2, maskImage.Size.Height * 2);
							mask.Contents = maskImage.CGImage;
							objectView.Layer.Mask = mask;
							if (candles != null)
							{
								DHLayer candlesMask = new DHLayer();
								candlesMask.Frame = CGRect.Make(0, 0, maskImage.Size.Width * 2, maskImage.Size.Height * 2);
								candlesMask.Contents = maskImage.CGImage;
								candles.Layer.Mask = candlesMask;
							}
						}
					}
				}
				// headlights
				if (car != null)
				{
					if (car.Object.BoolValue("on"))
					{
						DHLayer mask = objectView.Layer.Mask;
						mask.ScaleX = car.ScaleX;
						mask.ScaleY = car.ScaleY;
						// The mask follows the car's centre at a quarter of its coordinates; a car
						// at (400, 200) puts the mask at (100, 50).
						objectView.Layer.Mask.Position = new CCPoint(car.Center.X / 4, car.Center.Y / 4);
					}
					else
					{
						objectView.Layer.Mask = null;
					}
				}
				else if (candle != null)
				{
					// candle
					if (candle.Object.BoolValue("on"))
					{
						DHLayer mask = objectView.Layer.Mask;
						// With a darkness scale of 2, the mask scale is 2 and the position is
						// point / 4 * 2, which is half the converted point. The point is 35 above
						// the candle's centre in y.
						float scale = 4 / (float)objectView.Object.NumberValue("scale");
						mask.Scale = scale;
						CCPoint point = candle.RoomView.ConvertPointFromView(new CCPoint(candle.Center.X, candle.Center.Y - 35), candle.superview);
						objectView.Layer.Mask.Position = new CCPoint(point.X / 4 * scale, point.Y / 4 * scale);
						if (candles != null)
						{
							DHLayer candlesMask = candles.Layer.Mask;
							// The candles mask uses a fixed scale of 4 and is positioned directly
							// at the converted point, with no quarter factor.
							candlesMask.Scale = 4;
							CCPoint candlesP = candles.ConvertPointFromView(new CCPoint(candle.Center.X, candle.Center.Y - 35), candle.superview);
							candles.Layer.Mask.Position = new CCPoint(candlesP.X, candlesP.Y);
						}
					}
					else
					{
						objectView.Layer.Mask = null;
					}
				}
				else
				{
					// No car or candle in the room means no light mask.
					objectView?.Layer.Mask = null;
				}
			}
		}

		public static CCTexture2D GetTexture2DFromBitmap(GraphicsDevice graphicsDevice, Android.Graphics.Bitmap bitmap)
		{
			// The buffer holds RowBytes * Height bytes. Rewind moves the read position back to 0
			// after the copy, so Get fills pixels from the start.
			int bufferSize = bitmap.RowBytes * bitmap.Height;
			ByteBuffer buffer = ByteBuffer.Allocate(bufferSize);
			bitmap.CopyPixelsToBuffer(buffer);
			buffer.Rewind();
			byte[] pixels = new byte[bufferSize];
			buffer.Get(pixels);

			// The surface is 16-bit Bgr565, so SetData needs the byte array to match width *
			// height * 2; this requires bitmap rows packed at two bytes per pixel.
			var texture = new Microsoft.Xna.Framework.Graphics.Texture2D(graphicsDevice, bitmap.Width, bitmap.Height, false, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Bgr565);
			texture.SetData<byte>(pixels);
			return new CCTexture2D(texture);
		}

		/// <summary>
		/// Loads the whole asset into memory, then decodes from the start until the first picture
		/// is ready or an error occurs. On error nothing is stored. It is also called to restart
		/// playback once the data runs out.
		/// </summary>
		public static void Tv_init_video(ObjectView tv)
		{
			AssetManager am = Android.App.Application.Context.Assets;
			AssetFileDescriptor afd = am.OpenFd("Content/" + tv.Object.StringValue("video") + ".h264");
			byte[] data;
			using (BinaryReader file = new BinaryReader(am.Open("Content/" + tv.Object.StringValue("video") + ".h264")))
			{
				data = file.ReadBytes((int)afd.Length);
			}
			afd.Close();
			H264bsdDecoder decoder = new H264bsdDecoder();
			// "vidloaded" records the asset's byte length.
			tv.Object.NumberValue("vidloaded", afd.Length);
			int count = 0;
			int offset = 0;
			H264bsd.Status status;
			do
			{
				status = decoder.Decode(data, offset, data.Length - offset, out count);
				offset += count;
			} while (status != H264bsd.Status.H264bsdStatusPictureReady && status != H264bsd.Status.H264bsdStatusError);
			if (status == H264bsd.Status.H264bsdStatusError)
			{
				Utils.Log("Video failed to load");
				return;
			}
			Utils.Log("Video initialised");
			tv.Object.ObjectValue("decoder", decoder);
			tv.Object.TempObject("viddata", data);
			tv.Object.NumberValue("vidoffset", offset);
			tv.Object.NumberValue("frame", 0);
			tv.Object.ObjectValue("time", new NSDate(DateTime.Now));
		}

		/// <summary>
		/// An already stored decoder is reused, so the video is loaded only once per object.
		/// </summary>
		public static void Tv_init(ObjectView tv)
		{
			tv.ClipsToBounds = true;
			tv.Object.ObjectValue("time", new NSDate(DateTime.Now));
			tv.Object.NumberValue("frame", 0);
			H264bsdDecoder n = tv.Object.ObjectValue("decoder").ToObject() as H264bsdDecoder;
			if (n == null)
			{
				Tv_init_video(tv);
				n = tv.Object.ObjectValue("decoder").ToObject() as H264bsdDecoder;
			}
			// The video view fills the TV's bounds and is kept behind its other children.
			// ClipsToBounds hides any part pushed outside by the 1.2 scale.
			DHView vidView = new DHView(tv.Bounds);
			tv.Object.ObjectValue("vidview", vidView);
			tv.AddSubview(vidView);
			tv.SendSubviewToBack(vidView);
			tv.AnchorPoint = tv.AnchorPoint;
			vidView.ZOrder = -1000;
			if (tv.RoomView.Room.Image.Equals("nextdoor-livingroom.jpg"))
			{
				vidView.Center = new CCPoint(vidView.Center.X + 8, vidView.Center.Y - 2);
			}
			else
			{
				vidView.Scale = 1.2f;
			}
			// The base scale is saved so that cropped frames can be enlarged from it later.
			tv.Object.ValueValue("vs", vidView.Scale);
		}

		/// <summary>
		/// Turning on resets the clock and frame count, but not "vidoffset", so decoding resumes
		/// from where it stopped.
		/// </summary>
		public static void Tv(ObjectView tv)
		{
			if (!tv.Object.BoolValue("on"))
			{
				tv.Object.BoolValue("on", true);
				tv.Object.ObjectValue("time", new NSDate(DateTime.Now));
				tv.Object.NumberValue("frame", 0);
			}
			else
			{
				tv.Object.BoolValue("on", false);
			}
		}

		public static void Tv_android(ObjectView tv)
		{
			DHView vidView = tv.Object.ObjectValue("vidview").ToObject() as DHView;
			if (!tv.Object.BoolValue("on"))
			{
				vidView.Hidden = true;
				return;
			}
			int frame = (int)tv.Object.NumberValue("frame");
			H264bsdDecoder decoder = tv.Object.ObjectValue("decoder").ToObject() as H264bsdDecoder;
			byte[] data = tv.Object.TempObject("viddata") as byte[];
			uint offset = (uint)tv.Object.NumberValue("vidoffset");
			NSDate time = tv.Object.ObjectValue("time") as NSDate;
			// seconds is the time since "time" was set.
			double seconds = -time.Date.Subtract(DateTime.Now).TotalMilliseconds / 1000;
			// Target frame at 15 fps since playback started. After 2.5 s, seconds * 15 is 37.5 and
			// Math.Round gives 38.
			int targetFrame = (int)Math.Round(seconds * 15.0);
			if (frame == targetFrame)
			{
				return;
			}
			vidView.Hidden = false;
			vidView.SetMaskDirty();
			// Decodes forward, counting each picture that becomes ready, until the frame count
			// reaches the target. Running past the end of the data reloads the video and returns,
			// which restarts playback from the beginning.
			while (frame < targetFrame)
			{
				int consumed;
				H264bsd.Status status = decoder.Decode(data, (int)offset, (int)(data.Length - offset), out consumed);
				offset += (uint)consumed;
				if (offset >= data.Length)
				{
					Utils.Log("reset video");
					Tv_init_video(tv);
					return;
				}
				if (status == H264bsd.Status.H264bsdStatusPictureReady)
				{
					frame++;
				}
			}
			tv.Object.NumberValue("vidoffset", offset);
			tv.Object.NumberValue("frame", frame);
			// The pixel buffer is allocated once, at the decoder's full output size, and reused on
			// later ticks.
			int[] buff = (int[])tv.Object.TempObject("framedata");
			if (buff == null)
			{
				buff = new int[decoder.OutputWidth() * decoder.OutputHeight()];
				tv.Object.TempObject("framedata", buff);
			}
			H264bsdDecoder.H264CroppingParams croppingParams = decoder.CroppingParams();
			if (!decoder.NextOutputPictureRGBA(ref buff))
			{
				Utils.Log("no picture returned - resetting video");
				Tv_init_video(tv);
				return;
			}
			// Like the buffer, the frame's textures are made once per TV and take each new picture.
			Texture2D frameTexture = tv.Object.TempObject("frametexture") as Texture2D ?? new Texture2D(CocosSharp.CCApplication.XnaDeviceManager.GraphicsDevice, decoder.OutputWidth(), decoder.OutputHeight(), false, SurfaceFormat.Color);
			tv.Object.TempObject("frametexture", frameTexture);
			frameTexture.SetData<int>(buff);
			// With cropping, the top-left crop rectangle is read back into the buffer and uploaded
			// to a texture of the crop's size. The view is then scaled up by output / crop; for
			// example, 1.2 * 320 / 304 gives about 1.263.
			if (croppingParams.CroppingFlag)
			{
				frameTexture.GetData<int>(0, new Rectangle(0, 0, croppingParams.Width, croppingParams.Height), buff, 0, croppingParams.Width * croppingParams.Height);
				Texture2D cropTexture = tv.Object.TempObject("croptexture") as Texture2D ?? new Texture2D(CocosSharp.CCApplication.XnaDeviceManager.GraphicsDevice, croppingParams.Width, croppingParams.Height, false, SurfaceFormat.Color);
				tv.Object.TempObject("croptexture", cropTexture);
				cropTexture.SetData(buff, 0, croppingParams.Width * croppingParams.Height);
				vidView.Layer.Contents = cropTexture;
				vidView.ScaleX = tv.Object.ValueValue("vs") * decoder.OutputWidth() / croppingParams.Width;
				vidView.ScaleY = tv.Object.ValueValue("vs") * decoder.OutputHeight() / croppingParams.Height;
			}
			else
			{
				vidView.Layer.Contents = frameTexture;
			}
			// ZOrder is reapplied after new contents are set so the video stays behind the TV's
			// other children.
			vidView.ZOrder = -1000;
		}
	}
}
