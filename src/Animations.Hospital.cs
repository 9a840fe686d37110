/*
 * Per-frame and tap handlers for hospital room objects: each takes an ObjectView, reads and writes
 * keyed values on its DHObject model, and updates the view to match. Handlers pass state to one
 * another through those string keys ("vend", "arc", "initframes", "driplevel", "dialcount") and
 * through temp objects ("machine", "vending", "mousejoint"). Several init handlers add subviews
 * such as image views and particle emitters, which later handlers reach by index or by type. The
 * balloon ties into Box2D: its first frame builds the rope and a mouse joint, and later frames
 * apply lift, edge nudges and drift, and pull it back when it strays too far from its rope end.
 * The vending and coffee sequences chain nested animations and clear the "vend" flag at the end so
 * that another vend can start.
 */
using CocosSharp;
using BriroVia;
using System;
using System.Collections.Generic;
using ExtensionMethods;
using Claunia.PropertyList;
using Box2D.Dynamics;
using Box2D.Dynamics.Joints;
using Box2D.Collision.Shapes;
using Box2D.Common;
using static BriroVia.MPCHandler;

namespace BriroVia
{
	internal partial class Animations
	{
		/// <summary>
		/// Sets the x-ray sheet's pose from its position state. On its first call it also builds a
		/// clipped mask view holding the skeleton image, which every later call reads back as
		/// Subviews[0].
		/// </summary>
		public static void Xray(ObjectView xray)
		{
			// An empty subview list marks the first call, so the mask view and skeleton image are
			// created only once.
			if (xray.Subviews.Count == 0)
			{
				DHView maskView = new DHView(CGRect.Make(1, 1, (xray.Object.Width - 3), (xray.Object.Height - 3)));
				maskView.ClipsToBounds = true;
				xray.AddSubview(maskView);
				// An "ximg" value on the object replaces the default skeleton image.
				string ximg = xray.Object.String("ximg");
		
				if (ximg == null)
					ximg = "hospital-xray-skeleton.png";
		
				DHImageView skelImage = new DHImageView(DHImage.ImageNamed(ximg));
				maskView.AddSubview(skelImage);
				maskView.Layer.ZPosition = -10;
				xray.Alpha = 0.9f;
				// The skeleton is centred at the "xx"/"xy" values inside the clipping mask view,
				// so only the part under the sheet's frame shows.
				skelImage.Center = new CCPoint(xray.Object.Value("xx"), xray.Object.Value("xy"));
			}
			// A null or empty position state is the resting pose: skewed and squashed vertically.
			if (xray.Object.Position_state == null || xray.Object.Position_state.IsEqualToString(""))
			{
				xray.SkewX = -1.5f;
				xray.ScaleY = 0.4f;
			}
			else if (xray.Object.Position_state.IsEqualToString("moving"))
			{
				xray.SkewX = 0.0f;
				xray.Scale = 1.2f;
				xray.Object.BoolValue("sound-wait", true);
			}
			else if (xray.Object.Position_state.IsEqualToString("printer"))
			{
				xray.SkewX = -1.35f;
				xray.ScaleY = 0.45f;
				xray.ScaleX = 0.95f;
			}
			else
			{
				xray.SkewX = 0;
				xray.Scale = 1;
			}

			// The stored skew is a factor of half the object's width. For example, the resting
			// factor -1.5 on a width of 80 gives -60, and the printer factor -1.35 on the same
			// width gives -54.
			xray.SkewX = xray.SkewX * xray.Object.Width * 0.5f;

			DHView maskView2 = xray.Subviews[0];
			// A mask layer is attached only when the final skew is positive and none is attached
			// yet. Attaching it lowers alpha to 0.5 and lifts clipping on both views so the masked
			// image can extend past the frame.
			if (xray.SkewX > 0)
			{
				if (maskView2.Layer.Mask == null)
				{
					DHLayer maskLayer = new DHLayer();
					DHImage maskImage = DHImage.ImageNamed("xray-mask.png");
					maskLayer.Frame = CGRect.Make(0, 0, maskImage.Size.Width, maskImage.Size.Height);
					maskLayer.Contents = maskImage.CGImage;
					maskView2.Layer.Mask = maskLayer;
					xray.Alpha = 0.5f;
					maskView2.ClipsToBounds = false;
					xray.ClipsToBounds = false;
				}
			}
			else
			{
				// Removing the mask restores the 0.9 alpha set when the mask view was built.
				if (maskView2.Layer.Mask != null)
				{
					xray.Alpha = 0.9f;
					maskView2.Layer.Mask = null;
				}
			}

			// The state is cleared on every call and becomes "on" only while the holder's own
			// state is "on", so the sheet lights up only while it sits in a switched-on holder.
			xray.Object.State = "";
			if (xray.Object.Held && xray.Object.Held_by.State.IsEqualToString("on"))
				xray.Object.State = "on";


			xray.UpdateImage();
		}
		/// <summary>
		/// Flips the box between "on" and ""; any state other than "on" turns it on.
		/// </summary>
		public static void Toggle_lightbox(ObjectView box)
		{
			if (box.Object.State.IsEqualToString("on"))
			{
				box.Object.State = "";
			}
			else
			{
				box.Object.State = "on";
			}
			box.UpdateImage();

		}
		/// <summary>
		/// When the otoscope is neither held nor being moved, the "otoscope holder" in the room
		/// takes it back into its "default" slot.
		/// </summary>
		public static void Otoscope(ObjectView scope)
		{
			if (scope.Object.Held)
				return;

			if (scope.Object.Moving)
				return;

			ObjectView holder = scope.RoomView.FindObjectViewWithName("otoscope holder");
			holder.Hold(scope, "default");
		}

		/// <summary>
		/// Returns early while the phone is held or moving; past those checks it does nothing.
		/// </summary>
		public static void Return_payphone_to_holder(ObjectView phone)
		{
			if (phone.Object.Held)
				return;

			if (phone.Object.Moving)
				return;
		}
		public static void Return_deskphone_to_holder(ObjectView phone)
		{
			if (phone.Object.Held)
				return;

			if (phone.Object.Moving)
				return;
		}

		public static void Wheelchair_init(ObjectView wheelchair)
		{

		}
		/// <summary>
		/// Keeps the stethoscope cable in place each frame. When the stethoscope is worn at "head",
		/// the earpiece end is placed in the chosen hand and the cable is redrawn through Rope.
		/// Otherwise its subviews are hidden.
		/// </summary>
		public static void Stethoscope(ObjectView stethoscope)
		{
			NSArray cs = (NSArray)stethoscope.Object.GetObjectsOn("stethoscope_cable");
			DHObject cable = (DHObject)cs[0];
			ObjectView cableView = stethoscope.FindObjectView(cable);


			// The cable object's centre is pinned to the same point on every call.
			cable.Center = new CCPoint(46, 302);

			if (stethoscope.Object.Held && stethoscope.Object.Held_by.WhereHolding(stethoscope.Object).IsEqualToString("head"))
			{

				// A holder whose person type is "baby" cannot wear it: the stethoscope is dropped
				// into the superview and its view is realigned with the model centre.
				if (stethoscope.Object.Held_by.PersonType.IsEqualToString("baby"))
				{
					((ObjectView)stethoscope.Superview).Drop(stethoscope);
					stethoscope.Center = stethoscope.Object.Center;
					return;
				}

				foreach (DHView view in stethoscope.Subviews)
				{
					view.Hidden = false;
				}

				NSArray end2 = (NSArray)stethoscope.Object.GetObjectsOn("stethoscope_end");
				DHObject end3 = (DHObject)end2[0];

				// While the end is being dragged, the user's position wins and the hand placement
				// is skipped.
				if (!end3.Moving)
				{
					CGRect rect;
					// The "lefthand" flag picks which hand rect of the holder the end goes to.
					if (stethoscope.Object.Bool("lefthand"))
					{
						rect = stethoscope.Object.Held_by.GetRectFor("lefthand").CGRectValue();
					}
					else
					{
						rect = stethoscope.Object.Held_by.GetRectFor("righthand").CGRectValue();
					}
					CCPoint rp = new CCPoint(rect.GetMidX(), rect.GetMidY());
					// The hand rect's midpoint is in the holder's coordinates and must be
					// converted into the stethoscope's own space before it is set as the end's
					// centre.
					rp = stethoscope.ConvertPointFromView(rp, stethoscope.Superview);
					end3.Center = rp;
				}

				Rope(cableView);
			}
			else
			{
				foreach (ObjectView view in stethoscope.Subviews)
				{
					view.Hidden = true;
				}
			}
		}

		/// <summary>
		/// Brings the balloon named by the holder's "balloon" uid into the holder's room. It places
		/// the balloon 150 points above the holder and resets "initframes" to 30, which Balloon
		/// counts down.
		/// </summary>
		public static void Balloon_init(ObjectView holder)
		{
			string uid = holder.Object.String("balloon");
			DHObject balloon = DHHouse.GetObjectWithUID(uid);
			if (balloon.Room != holder.Object.Room)
			{
				balloon.Room.MoveObjectToRoom(balloon, holder.Object.Room);

				// An unheld holder is first moved to y 600 so that the balloon has room above it.
				if (!holder.Object.Held)
					holder.Object.Center = new CCPoint(holder.Object.Center.X, 600);

				// The point above the holder is converted from the holder's superview into
				// room-view coordinates before it becomes the balloon's model centre.
				balloon.Center = holder.Superview.ConvertPointToView(new CCPoint(holder.Object.Center.X, holder.Object.Center.Y - 150), holder.RoomView);
				holder.RoomView.LayoutContents();
			}
			
			balloon.ValueValue("initframes", 30);
		}
		public static void Balloon(ObjectView balloon)
		{
			// move one to the other room if the helium tank was moved
			DHObject rope_end_object = DHHouse.GetObjectWithUID(balloon.Object.String("rope_end"));
			// If the rope end has changed rooms, the balloon follows it, drops its own view and
			// waits for the next frame in the new room.
			if (rope_end_object.Room != balloon.Object.Room)
			{
				balloon.Object.Room.MoveObjectToRoom(balloon.Object, rope_end_object.Room);
				balloon.RemoveFromSuperview();
				return;
			}

			// The "rope_end" string serves both as a uid and as the view name to look up.
			ObjectView end = balloon.RoomView.FindObjectViewWithName(balloon.Object.String("rope_end"));
			if (end == null)
				return;

			end.RoomView.StopSound("stretch");

			// A rope end with no physics body means the rope has not been built yet. If Rope_init
			// fails, setup is retried on the next frame.
			if (end.B2Body == null) 
			{
				if (Rope_init(balloon, end) == false) 
				{
					return;
				}

				b2Fixture balloonFixture = balloon.B2Body.FixtureList;
				while (balloonFixture != null)
				{
					b2Filter filter = new b2Filter();
					// Balloon fixtures get category 0x0004 and mask 0x0005. Under Box2D filtering
					// they collide only with fixtures whose category shares bit 0x1 or 0x4 and
					// whose mask includes 0x4.
					filter.categoryBits = 0x0004;
					filter.maskBits = 0x0005;
					balloonFixture.SetFilterData(filter);
					balloonFixture = balloonFixture.Next;
				}

				balloon.B2Body.LinearDamping = 2.0f;
				balloon.Object.BoolValue("mpc_dont_send", false);

				// A default (static) anchor body drives a mouse joint that pulls the balloon
				// toward its target. The joint starts with zero max force, so it exerts no pull
				// until a force is set below. It is stored under "mousejoint".
				b2BodyDef def = new b2BodyDef();

				b2World world = end.B2Body.World;

				b2Body body = world.CreateBody(def);

				b2MouseJointDef mouseJointDef = new b2MouseJointDef();
				mouseJointDef.BodyA = body;
				mouseJointDef.BodyB = balloon.B2Body;
				mouseJointDef.target.Set(balloon.B2Body.Position.x, balloon.B2Body.Position.y);
				mouseJointDef.maxForce = 0.0f;
				mouseJointDef.frequencyHz = 60.0f;

				b2MouseJoint mouseJoint = (b2MouseJoint)world.CreateJoint(mouseJointDef);

				balloon.Object.TempObject("mousejoint", mouseJoint);

				b2Fixture fixture = end.B2Body.FixtureList;
				while (fixture != null)
				{
					b2Filter filter = new b2Filter();
					// Zero category and mask bits stop the rope end from colliding with anything.
					filter.categoryBits = 0x0000;
					filter.maskBits = 0x0000;
					fixture.SetFilterData(filter);
					fixture = fixture.Next;
				}
			}

			// If a person grabs the balloon itself, it is dropped and the rope end is moved to the
			// balloon's centre. The end is then handed to the same holder at the same slot, so the
			// balloon is always carried by its string.
			if (balloon.Object.Held) 
			{
				DHObject person = balloon.Object.Held_by;
				string where = person.WhereHolding(balloon.Object);

				ObjectView Holder = (ObjectView) balloon.Superview;

				Holder.Drop(balloon);

			

				if (end.Object.Held)
				{
					((ObjectView)end.Superview).Drop(end);
				}

				end.Object.Center = balloon.Object.Center;
				end.Center = end.Object.Center;

				Holder.Hold(end, where);
				return;

			}

			b2MouseJoint joint = (Box2D.Dynamics.Joints.b2MouseJoint)end.Object.TempObject("mousejoint");

			// The joint pulls with force 3000 while the end is held and the balloon is not being
			// dragged. It slackens to 0 once the end is free and still. In any other case the
			// previous force stays.
			if (end.Object.Held && !balloon.Object.Moving)
			{
				joint.SetMaxForce(3000.0f);
			}
			else if (!end.Object.Moving)
			{
				joint.SetMaxForce(0.0f);
			}

			// The countdown stores only values of 0 or more. For example, 30 becomes 29, and once
			// it reaches 0 the decremented -1 is not saved, so it stays at 0.
			int initframes = (int)balloon.Object.Value("initframes");
			balloon.B2Body.SetType(b2BodyType.b2_dynamicBody);
			initframes--;
			if (initframes >= 0) 
			{
				balloon.Object.ValueValue("initframes", initframes);
			}

			if (!end.Object.Held)
			{
				balloon.Object.Z = 1000;
			}

			double mass = (double)balloon.B2Body.Mass;
			// Lift is 3.5 times the balloon's weight at g = 9.8, applied upward. For example, a
			// mass of 0.2 gives a force of 6.86.
			balloon.B2Body.ApplyForce(new b2Vec2(0, (float)(9.8 * mass * 3.5)), balloon.B2Body.WorldCenter);

			// Reads the room's "outside" value; the lookup expects that key to be present.
			bool outside = balloon.Object.Room.Values.ObjectForKey("outside").BoolValue();

			if (!end.Object.Held)
			{
				// Indoors, a free balloon that passes the top edge is put back 100 points below
				// it. Physics y runs the other way, so the same spot in metres is (room height -
				// 100) / PointsPerMetre.
				if (balloon.Center.Y < 0 && !outside)
				{
					balloon.Object.Center = new CCPoint(balloon.Center.X, 100);
					balloon.B2Body.SetTransform(new b2Vec2(balloon.Center.X / RoomView.PointsPerMetre, (balloon.Object.Room.Height - 100) / RoomView.PointsPerMetre), 0);
				}
				// Outside, once the free rope end drifts past the top, the end is returned to the
				// "helium tank" at its "helium" slot and both views are removed.
				if (end.Center.Y < 0 & outside)
				{
					DHObject tank = DHHouse.GetObjectWithUID("helium tank");
					tank.HoldOn(end.Object, "helium");


					end.Object.Center = new CCPoint(0, 0);
					end.RemoveFromSuperview();
					balloon.RemoveFromSuperview();
					return;
				}
			}


			if (!end.Object.Held && !end.Object.Moving)
			{
				// A free, resting balloon within 110 points of the left edge or 60 of the right
				// edge is nudged back inward with a sideways force of 12.
				if (balloon.Center.X < 110)
				{
					balloon.B2Body.ApplyForce(new b2Vec2(12, 0), balloon.B2Body.WorldCenter);
				}

				if (balloon.Center.X > (balloon.Object.Room.Width - 60))
				{
					balloon.B2Body.ApplyForce(new b2Vec2(-12, 0), balloon.B2Body.WorldCenter);
				}
			}

			if (outside)
			{
				// Outdoors, a remainder above 6 means 7 to 9, so the push comes on about 3 in 10
				// frames, with a strength of 0 to 7.8 to the right. Indoors while held, the chance
				// is 5 in 10 and the push is at most 39/30 = 1.3.
				if (Utils.arc4random() % 10 > 6)
				{
					balloon.B2Body.ApplyForce(new b2Vec2((Utils.arc4random() % 40) / 5.0f, 0), balloon.B2Body.WorldCenter);
				}
			}
			else if (end.Object.Held && (Utils.arc4random() % 10 > 4))
			{
					balloon.B2Body.ApplyForce(new b2Vec2((Utils.arc4random() % 40) / 30.0f, 0), balloon.B2Body.WorldCenter);
			}

			Rope(balloon);

			MPCHandler mpc = MPCHandler.Singleton();
			// A room client keeps the balloon static and non-rotating; other peers simulate it
			// dynamically.
			if ((mpc != null) && mpc.IsRoomClient() == true) 
			{
				balloon.B2Body.SetFixedRotation(true);
				balloon.B2Body.SetType(b2BodyType.b2_staticBody);
			}
			else 
			{
				balloon.B2Body.SetType(b2BodyType.b2_dynamicBody);
				balloon.B2Body.SetFixedRotation(false);
			}

			// Outdoors, a free balloon within 50 points of the top turns its fixtures into sensors
			// so it can rise out of the room.
			if (!balloon.Object.Held && !balloon.Object.Moving && outside && balloon.Center.Y < 50)
			{
				// don't collide with the ground now we are floating away
				b2Fixture fixture = balloon.B2Body.FixtureList;
				while (fixture != null)
				{
					fixture.IsSensor = true;
					fixture = fixture.Next;
				}
			}


			// Layering follows the rope end's Z. For example, Z 2 gives (int)7 * 200 + 10 = 1410.
			// While the person holding the end is moving, the balloon is raised to 400000.
			balloon.Layer.ZPosition = (int)(end.Object.Z+5.0f) * 200 + 10;
			balloon.Object.Z = end.Object.Z;

			if (end.Object.Held_by?.Moving == true)
			{
				balloon.Layer.ZPosition = 400000;
			}

			CCPoint p = end.RoomView.ConvertPointFromView(end.Center, end.superview);
			float x = p.X - balloon.Center.X;
			float y = p.Y - balloon.Center.Y;
			// l is the squared distance from the balloon to the rope end in room coordinates. It
			// is tested against three times "ls". For example, with ls 10000, an l of 40000
			// exceeds 30000 and triggers a reset.
			float l = (x * x) + (y * y);

			if (l > balloon.Object.Value("ls") * 3.0f)
			{
				Utils.Log($"resetting balloon position");
				Utils.Log($"max={balloon.Object.Value("ls")} l={l}");

				// On a reset the balloon snaps to the end's body position and stays static for
				// this frame. The else branch makes it dynamic again on the next frame.
				balloon.B2Body.SetType(b2BodyType.b2_staticBody);
				balloon.B2Body.SetTransform(end.B2Body.Position, 0);
				balloon.Center = p;
				return;
			}
			else
			{
				balloon.B2Body.SetType(b2BodyType.b2_dynamicBody);
			}
		}

		/// <summary>
		/// Each press stops the phone's sound and plays a button push. If the handset is off its
		/// holder, the press also plays a random tone from five DTMF digits.
		/// </summary>
		public static void Dial(ObjectView view)
		{
			ObjectView end = view.RoomView.FindObjectViewWithName(view.Object.String("phone"));
			end.StopSound();
			view.RoomView.PlaySoundMustFinish("buttonpush", false).Gain = 0.2f;

			// A handset still resting in a "phone holder" plays only the button sound and does not
			// count toward the dial count.
			if (end.Object.Held_by?.IsType("phone holder") == true)
				return;

			List<string> tones = new List<string>
			{
				"0",
				"1",
				"4",
				"8",
				"9",
			};

			string snd = "dtmf" + tones[Utils.arc4random() % tones.Count];

			view.RoomView.PlaySoundMustFinish(snd, false).Gain = 0.1f;

			// "dialcount" is only increased here, never reset, so "phoneanswer" plays on exactly
			// the eighth counted press.
			int count = (int)end.Object.Value("dialcount") + 1;
			end.Object.ValueValue("dialcount", count);

			if (count == 8)
			{
				view.RoomView.PlaySoundMustFinish("phoneanswer", true);
			}
		}

		/// <summary>
		/// Hides the first object on the "protocopy" slot and parks its model at (-1000, -1000),
		/// away from the visible area.
		/// </summary>
		public static void Printer_init(ObjectView view)
		{
			NSArray overlay = (NSArray)view.Object.GetObjectsOn("protocopy");

			if (overlay == null || overlay.Count == 0)
				return;

			ObjectView xray2 = view.FindObjectView((DHObject)overlay[0]);
			if (xray2 == null)
			{
				Console.WriteLine("ERRORRRRR!!!! Prescription not found");
				return;
			}
			xray2.Hidden = true;
			xray2.Object.Center = new CCPoint(-1000, -1000);

		}
		/// <summary>
		/// Makes one copy per press and ignores presses while the printer image's sound is playing.
		/// The copy of the "protocopy" object goes to the "copies" slot with position state
		/// "printer", which gives it the printer pose in Xray. It then slides out.
		/// </summary>
		public static void Printer (ObjectView view)
		{
			ObjectView printer = view.RoomView.FindObjectViewWithName("printer image");
			if (printer.SoundPlaying)
				return;

			printer.PlaySound();

			NSArray overlay = (NSArray)view.Object.GetObjectsOn("protocopy");
			DHObject xray = (DHObject)(overlay[0]);
			DHObject photocopy = xray.Copy();

			ObjectView photocopyView = new ObjectView(photocopy);
			photocopyView.Hidden = true;
			view.AddSubview(photocopyView);
			photocopyView.Center = new CCPoint(15, 40);

			view.Hold(photocopyView, "copies");

			// The view first starts at (20, 30). The model centre is then moved to (5, -9), which
			// becomes the animation target.
			photocopy.Center = new CCPoint(20, 30);
			photocopyView.Center = photocopy.Center;
			photocopy.Position_state = "printer";
			photocopyView.UpdateImage();

			photocopy.Center = new CCPoint(5, -9);
			photocopyView.UserInteractionEnabled = false;

			photocopyView.Hidden = false;

			// Both animations start after a 3.0 s delay and run 3.4 s to the same target. The copy
			// stays non-interactive until they finish, and the second completion clears the
			// printer state.
			DHView.Animate(3.4, 3.0, UIViewAnimationOption.CurveLinear,() =>
			{
				photocopyView.Center = photocopy.Center;
			},
			(bool f) =>
			{
				photocopyView.UserInteractionEnabled = true;
			});

			DHView.Animate(3.4, 3.0, UIViewAnimationOption.CurveLinear, () =>
			{
				photocopyView.Center = photocopy.Center;
			},
			(bool f) =>
			{
				photocopyView.UserInteractionEnabled = true;
				printer.Object.State = "";
				printer.UpdateImage();
			});
		}

		/// <summary>
		/// Blinks the light while printing. toggle counts tenths of a second. For example, 12.7 s
		/// gives 127, whose last digit 7 is above 5, so the light is on; the light is on for 4 of
		/// every 10 tenths.
		/// </summary>
		public static void Printer_light(ObjectView printer)
		{
			printer.Object.State = "";
			if (printer.SoundPlaying)
            {
				int toggle = (int) ((DateTime.Now.Second + DateTime.Now.Millisecond / 1000.0f) * 10);
				if ((toggle % 10) > 5)
				{
					printer.Object.State = "on";
				}
			}

			printer.UpdateImage();
		}

		public static void Vend(ObjectView view)
		{
			// A tap is refused while this item or the linked machine is already vending, or when
			// no machine has been linked.
			if (view.Object.Bool("vend"))
				return;

			ObjectView vend = (ObjectView) view.Object.TempObject("machine");

			if (vend == null)
				return;

			if (vend.Object.Bool("vend"))
				return;
			

			view.RoomView.PlaySoundMustFinish("vending-move", false);
			// Resetting "arc" to 1.1 and setting both "vend" flags starts the Vend_anim cycle.
			view.Object.ValueValue("arc", 1.1);
			vend.Object.BoolValue("vend", true);
			view.Object.BoolValue("vend", true);
		}

		/// <summary>
		/// Each subview is scaled to 0.8 and recorded as "vending", so the last subview wins. One
		/// Vend_anim step runs with the flag set to apply the first wobble, then the flag is
		/// cleared and the "vending machine" is linked as "machine".
		/// </summary>
		public static void Vend_init(ObjectView view)
		{
			foreach (ObjectView subview in view.Subviews)
			{
				view.Object.TempObject("vending", subview);
				subview.Scale = 0.8f;
			}
			view.Object.ValueValue("arc", 1.1);
			view.Object.BoolValue("vend", true);
			Vend_anim(view);
			view.Object.BoolValue("vend", false);

			ObjectView vend2 = view.RoomView.FindObjectViewWithName("vending machine");
			view.Object.TempObject("machine", vend2);
			vend2.Object.BoolValue("vend", false);
		}
		/// <summary>
		/// Each call advances "arc" by 0.05 and shakes the item slightly. Starting from 1.1, it
		/// passes 2π + 1 ≈ 7.28 after about 124 calls. At that point it clears the flags, drops a
		/// copy of the item into the "vend bucket" and restores the item's scale.
		/// </summary>
		public static void Vend_anim(ObjectView view)
		{
			if (!view.Object.Bool("vend"))
				return;

			float arc = view.Object.Value("arc");
			ObjectView subview = (ObjectView)view.Object.TempObject("vending");

			if (subview == null)
				return;

			subview.Scale += 0.0006f;
			subview.Rotation = Utils.arc4random() % 4 - 2;

			arc += 0.05f;

			view.Object.ValueValue("arc", arc);

			if (arc > (2 * System.Math.PI + 1))
			{
				ObjectView vend = (ObjectView)view.Object.TempObject("machine");
				vend.Object.BoolValue("vend", false);
				view.Object.ValueValue("arc", 1.1);
				// The recursive call runs while this view's flag is still set, so it applies one
				// more wobble step before the flag is cleared.
				Vend_anim(view);
				view.Object.BoolValue("vend", false);
				subview.Scale = subview.Object.Value("scale");

				DHObject item = subview.Object.Copy();
				ObjectView itemv = new ObjectView(item);
				ObjectView bucket = view.RoomView.FindObjectViewWithName("vend bucket");
				bucket.AddSubview(itemv);
				// The copy's start point is converted from the item's superview into the bucket,
				// so it appears where the machine showed the item.
				itemv.Center = bucket.ConvertPointFromView(subview.Center, subview.Superview);
				bucket.Object.HoldOn(item, "vendbucket");

				itemv.UpdateImage();

				// The landing spot is jittered sideways, with its y set near the bucket bottom by
				// subtracting half the item's width.
				item.Center = new CCPoint(itemv.Center.X + (Utils.arc4random() % 10), (bucket.Object.Height - item.Width / 2.0f) + (Utils.arc4random() % 10 - 8));

				// Fall time grows with distance at 600 points per second. For example, a 300-point
				// drop takes 0.5 s.
				DHView.Animate((item.Center.Y - itemv.Center.Y) / 600.0, 0, UIViewAnimationOption.CurveEaseIn, () =>
				{
					itemv.Center = item.Center;
					itemv.Rotation = 90;
				},
				(bool finished) =>
				{
					view.RoomView.PlaySoundMustFinish("vending-drop", false);
				});

			
			}
		}
		/// <summary>
		/// Fits the stream emitter (Subviews[0]) to the coffee surface. With a cup on "default" the
		/// stream is 11 high and, while vending, fills every cup there with "coffee"; without a cup
		/// it is 40 high.
		/// </summary>
		public static void Coffee_vend_stream(ObjectView view)
		{
			if (view.Subviews.Count == 0)
				return;
			
			ObjectView holder = (ObjectView)view.Object.TempObject("cofee_holder");
			
			if (holder == null) 
			{
				holder = view.RoomView.FindObjectViewWithName("coffee surface");
				view.Object.ObjectValue("coffee_value", holder);
			}
			
			ParticleEmitter coffee = (ParticleEmitter)view.Subviews[0];
			NSArray cups = (NSArray)holder.Object.GetObjectsOn("default");
			if (cups.Count > 0) 
			{
				coffee.Bounds = CGRect.Make(0, 0, view.Object.Width, 11);
				coffee.Center = new CCPoint(view.Object.Width / 2.0f, 5.5f);
				coffee.Center = new CCPoint(view.Object.Width / 2.0f, 16);
			
				if (view.Object.Bool("vend")) 
				{
					foreach (DHObject cup in cups) 
					{
						cup.State = "coffee";
					}
			
				}
			}
			else
			{
				coffee.Bounds = CGRect.Make(0, 0, view.Object.Width, 40);
				coffee.Center = new CCPoint(view.Object.Width / 2.0f, 20);
				coffee.Center = new CCPoint(view.Object.Width / 2.0f, 16);
			}
		}

		/// <summary>
		/// Adds the coffee particle emitter, starting 10 CoffeeParticle particles near the top
		/// centre. It is layered at z 82000 above room objects.
		/// </summary>
		public static void Coffee_vend_foodprep_init(ObjectView view)
		{
			ParticleEmitter coffee = null;
			if (coffee == null)
			{
				coffee = new ParticleEmitter(CGRect.Make(0, 0, view.Object.Width, 40));
				view.AddSubview(coffee);
				coffee.StartAtParticle(new CCPoint(view.Object.Width / 2.0f - 5, - view.Object.Height / 2.0f + 3), typeof(CoffeeParticle), 10, 1.0f, null);
				coffee.Layer.ZPosition = 82000;
			}
		}
		/// <summary>
		/// Runs a timed pour: 1.4 s of narrowing, then the stream starts with a smoke puff, tapers
		/// over 6 s, thins to one particle over 2 s, and stops. The "vend" flag blocks a second
		/// pour until the chain ends.
		/// </summary>
		public static void Vend_coffee_foodprep(ObjectView view)
		{
			ObjectView vendor = view.RoomView.FindObjectViewWithName("coffee vend");
			if (vendor.Object.Bool("vend"))
				return;

			vendor.Object.BoolValue("vend", true);

			ParticleEmitter emitter = null;
			// The emitter used is the last ParticleEmitter among the vendor's subviews.
			foreach (DHView v in vendor.Subviews)
			{
				if (v is ParticleEmitter)
				{
					emitter = (ParticleEmitter) v;
				}
			}

			emitter.Max_particles = 10;


			view.PlaySound();
			emitter.ScaleX = 0.5f;
			emitter.ScaleY = 0.7f;
			DHView.Animate(1.4, 0, UIViewAnimationOption.CurveEaseIn,() =>
			{
				emitter.ScaleX = 0.51f;
			},
			(bool finished) =>
			{
				// start stream
				emitter.Start();

				// A missing smoke puff marks a missing cup; the flag is cleared and the rest of
				// the chain is skipped.
				DHObject smoke = CreateSmokePuff(vendor);
				if (smoke == null)
                {
					// no cup
					vendor.Object.BoolValue("vend", false);
					return;
                }

				smoke.Vector_y /= 4.0f;

				DHView.Animate(6, 0, UIViewAnimationOption.CurveEaseIn, () =>
				{
					emitter.ScaleX = 0.25f;
				},
				(bool finished2) =>
				{
					// start slow
					smoke = CreateSmokePuff(vendor);
					if (smoke == null)
					{
						// no cup
						vendor.Object.BoolValue("vend", false);
						return;
					}
					smoke.Vector_y /= 4.0f;

					DHView.Animate(2, 0, UIViewAnimationOption.CurveEaseIn, () =>
					{
						emitter.Max_particles = 1;
						emitter.ScaleX = 0.3f;
					},
					(bool finished3) =>
					{
						smoke = CreateSmokePuff(vendor);
						if (smoke != null)
							smoke.Vector_y /= 4.0f;

						emitter.Stop();

						// vends done
						vendor.Object.BoolValue("vend", false);
					});
				});
			});
		}		

		/// <summary>
		/// Hides the template cup on the "cup" slot, which Vend_coffee copies for each vend, and
		/// adds a half-scale stream emitter at z 200. Clipping keeps the cup that drops in from
		/// above hidden until it enters the frame.
		/// </summary>
		public static void Coffee_vend_init(ObjectView view)
		{
			view.ClipsToBounds = true;
			NSArray cups = (NSArray)view.Object.GetObjectsOn("cup");
			DHObject cup = (DHObject)cups[0];
			ObjectView cupv = view.FindObjectView(cup);
			cupv.Hidden = true;
			ParticleEmitter coffee = null;
			if (coffee == null)
			{
				coffee = new ParticleEmitter(CGRect.Make(0, -5, view.Object.Width, 26));
				view.AddSubview(coffee);
				coffee.StartAtParticle(new CCPoint(view.Object.Width / 2.0f -5, 0), typeof(CoffeeParticle), 10, 1.0f, null);
				coffee.Scale = 0.5f;
				coffee.Layer.ZPosition = 200;
			}
		}
		public static void Vend_coffee(ObjectView view)
		{
			ObjectView vendor = view.RoomView.FindObjectViewWithName("coffee vend");
			if (vendor.Object.Bool("vend"))
				return;

			// A cup already waiting on "vendtray" blocks another vend.
			NSArray cups2 = (NSArray)vendor.Object.GetObjectsOn("vendtray");
			if (cups2.Count > 0)
				return;

			vendor.Object.BoolValue("vend", true);

			ParticleEmitter emitter = null;
			foreach ( DHView v in vendor.Subviews)
			{
				if (v is ParticleEmitter) 
				{
					emitter = (ParticleEmitter)v;
				}
			}

			emitter.Max_particles = 10;

			NSArray cups = (NSArray)vendor.Object.GetObjectsOn ("cup");
			DHObject cup = (DHObject)cups[0];

			// A copy of the hidden template cup is held on "vendtray" at the vendor's centre. Its
			// view starts one cup height above the top and drops into place.
			DHObject cupo = cup.Copy();
			ObjectView cupv = new ObjectView(cupo);

			vendor.Object.HoldOn(cupo, "vendtray");
			vendor.AddSubview(cupv);
			cupo.Center = new CCPoint(vendor.Object.Width / 2.0f, vendor.Object.Height / 2.0f);

			cupv.Center = new CCPoint(vendor.Object.Width / 2.0f, - cupo.Height);
			cupv.Layer.ZPosition = 100;
			cupv.UserInteractionEnabled = false;

			view.RoomView.PlaySoundMustFinish("coffee-vend", false);

			// The cup lands in 0.25 s after a 0.15 s delay. After a further 3.2 s delay it tilts
			// slightly, and then the same stream, smoke and taper steps as the food-prep pour
			// follow. The cup can be picked up only once the pour is done.
			DHView.Animate(0.25, 0.15, UIViewAnimationOption.CurveEaseIn, () =>
			{
				cupv.Center = cupo.Center;
			},
			(bool finished) =>
			{
				DHView.Animate(0.5, 3.2, UIViewAnimationOption.CurveEaseIn, () =>
				{
					// pop up
					cupv.Rotation = 0.1f;
				},
				(bool finished2) =>
				{
					// start stream
					emitter.Start();

					emitter.ScaleX = 0.5f;
					emitter.ScaleY = 0.5f;

					DHObject smoke = CreateSmokePuff(vendor);
					if (smoke == null) 
					{
						// no cup
						vendor.Object.BoolValue("vend", false);
						return;
					}

					smoke.Vector_y /= 4.0f;

					DHView.Animate(6, 0, UIViewAnimationOption.CurveEaseIn, () =>
					{
						cupv.Scale = 1.0f;
						emitter.ScaleX = 0.25f;
					},
					(bool finished3) =>
					{
						// start slow
						smoke = CreateSmokePuff(vendor);
						if (smoke == null)
						{
							// no cup
							vendor.Object.BoolValue("vend", false);
							return;
						}
						smoke.Vector_y /= 4.0f;

						DHView.Animate(2, 0, UIViewAnimationOption.CurveEaseIn, () =>
						{
							emitter.Max_particles = 1;
							emitter.ScaleX = 0.3f;
						},
						(bool finished4) =>
						{
							smoke = CreateSmokePuff(vendor);
							if (smoke != null)
								smoke.Vector_y /= 4.0f;

							emitter.Stop();

							// vends done
							vendor.Object.BoolValue("vend", false);
							cupv.UserInteractionEnabled = true;

						});
					});
				});
			});
		}

		/// <summary>
		/// Adds the fluid image from "bag-image". A higher "driplevel" places it further down,
		/// showing less fluid left.
		/// </summary>
		public static void Iv_bag_init(ObjectView bag)
		{
			// drip level defines the volume of whats left
			string image = bag.Object.String("bag-image");
			DHImage ib = DHImage.ImageNamed(image);
			DHImageView iv = new DHImageView(ib);

			bag.AddSubview(iv);
			iv.Center = new CCPoint(bag.Object.Width / 2.0f, bag.Object.Value("driplevel") + bag.Object.Height / 2.0f);
		}
		/// <summary>
		/// Drains the bag only when it hangs on a stand that is itself held, and the stand's holder
		/// names a "bed" whose view has something on "hospitalbed".
		/// </summary>
		public static void Iv_bag_drip(ObjectView bag)
		{
			// drip level defines the volume of whats left
			if (bag.Object.Held_by?.Held != true)
				return;

			string bed = bag.Object.Held_by.Held_by.String("bed");
			if (bed == null)
				return;
			ObjectView bed2 = bag.RoomView.FindObjectViewWithName(bed);

			if (bed2 == null)
				return;

			if (bed2.Object.GetObjectOn("hospitalbed") == null)
				return;

			float drip = bag.Object.Value("driplevel");
			// The level rises 0.005 per call until it is no longer below 30, so it can overshoot
			// slightly, for example 29.998 becomes 30.003.
			if (drip < 30)
			{
					drip += 0.005f;
				bag.Object.ValueValue("driplevel", drip);
			}

			// The image moves in quarter-point steps. For example, 12.37 gives floor(49.48) = 49,
			// then 12.25.
			drip = (float)System.Math.Floor((double)(drip * 4)) / 4.0f;

			DHView view = bag.Subviews[0];
			view.Center = new CCPoint(view.Center.X, drip + bag.Object.Height / 2.0f);
		}

		/// <summary>
		/// Shows a blinking drop under a drip bag. It stays hidden unless the bed, the occupied
		/// "hospitalbed" slot and the bag named by "drip" are all found.
		/// </summary>
		public static void Iv_drip_drop(ObjectView drop)
		{
			drop.Hidden = true;

			string bed = drop.Object.String("bed");
			if (bed == null)
				return;

			ObjectView bed2 = drop.RoomView.FindObjectViewWithName(bed);

			if (bed2 == null)
				return;

			if (bed2.Object.GetObjectOn("hospitalbed") == null)
				return;

			string uid = drop.Object.String("drip");
			if (uid == null)
				return;

			ObjectView dripbag = drop.RoomView.FindObjectViewWithName(uid);

			if (dripbag == null)
				return;

			// The fluid bag sits two holds deep on "default" under the named drip view.
			DHObject inside = dripbag.Object.GetObjectOn("default")?.GetObjectOn("default");

			// The per-drop "timeoffset" shifts the millisecond clock so that drops blink out of
			// step.
			int time = DateTime.Now.Second * 1000 + DateTime.Now.Millisecond + (int)drop.Object.Value("timeoffset");

			// An empty or nearly empty bag, with a level over 25, gives the "empty" image, dimmed
			// for 350 ms of each second. Otherwise the drop is bright only for 250 ms of every 2
			// s.
			if (inside == null || inside.Value("driplevel") > 25)
			{
				drop.Object.State = "empty";


				if ((time % 1000) < 350)
				{
					drop.Alpha = 0.2f;
				}
				else
				{
					drop.Alpha = 1.0f;
				}
			}
			else
			{
				drop.Object.State = "";

				if ((time % 2000) > 250)
				{
					drop.Alpha = 0.2f;
				}
				else
				{
					drop.Alpha = 1.0f;
				}
			}
			drop.UpdateImage();
			drop.Hidden = false;

		}

		/// <summary>
		/// At rest the bag leans toward the room's centre: skewed and rotated by +20 degrees on the
		/// left half and -20 on the right. Being moved enlarges it; any other state leaves it flat
		/// at normal scale.
		/// </summary>
		public static void Iv_bag(ObjectView bag)
		{
			if (bag.Object.Position_state == null || bag.Object.Position_state.IsEqualToString(""))
			{
				if (bag.Object.Center.X < bag.Object.Room.Width / 2.0f)
				{
					bag.SkewX = -0.425f;
					bag.ScaleY = 0.6f;
					bag.Rotation = 20;
				}
				else
				{
					bag.SkewX = 0.425f;
					bag.ScaleY = 0.6f;
					bag.Rotation = -20;
				}
			}
			else if (bag.Object.Position_state.IsEqualToString("moving"))
			{
				bag.Rotation = 0;
				bag.SkewX = 0.0f;
				bag.Scale = 1.2f;
			}
			else
			{
				bag.Rotation = 0;
				bag.SkewX = 0;
				bag.Scale = 1;
			}

			// The resting pose's 0.6 vertical scale falls below 0.7, so it is always replaced by
			// 0.8 × 0.9.
			if (bag.ScaleY < 0.7)
			{
				bag.ScaleY = 0.8f;
				bag.ScaleX = 0.9f;
			}

			// The skew factor is scaled by 1.9 times the width. For example, 0.425 on a width of
			// 40 gives 32.3.
			bag.SkewX = bag.SkewX * bag.Object.Width * 1.9f;
		}
		public static void Hospital_bed_init(ObjectView bed)
        {
			bed.ClipsToBounds = true;
        }
	}
}
