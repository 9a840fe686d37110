/*
 * Per-frame and touch handlers for objects in the store rooms: a spinning cot mobile and its
 * animals, straw, cone and cup holders, a till drawer, fluorescent lights with day/night darkness,
 * a door mat that drives a sliding door, a gumball dispenser, a rocking ride van, baskets, a
 * juicer and a hydrant. Handlers that run on separate calls coordinate only through keyed values
 * on each view's Object, such as "on", "moving", "open" and "angle". Init handlers cache views or
 * emitters as temp objects, and their partner handlers read them back later. Cot_mobile writes the
 * "angle" that Cot_mobile_animal reads, and Sm_touch_door and Sm_magic_door_mat produce the mat
 * "open" flag that Sm_open_door follows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CocosSharp;
using ExtensionMethods;

namespace BriroVia
{
	internal partial class Animations
	{
		/// <summary>
		/// Speed ramps by one per call, up to 114 while "on" is set and down to 0 when it is
		/// cleared, so the mobile speeds up and coasts. The angle falls by speed/100 scaled by the
		/// frame interval over 0.02 s. For example, speed 100 at a 0.02 s interval turns the mobile
		/// 1 degree per call, and adding 360 once keeps the angle in [0, 360) while a step stays
		/// under 360.
		/// </summary>
		public static void Cot_mobile(ObjectView carousel)
		{
			double angle = carousel.Object.Value("angle");
			double speed = carousel.Object.Value("speed");
			if(carousel.Object.Bool("on"))
			{
				if(speed<114.0)
					speed++;
			}
			else
			{
				if(speed>0.0)
					speed--;
			}
			carousel.Object.ValueValue("speed", speed);
			angle -= speed/100 * (Animator.Interval()/0.02);
			if(angle<0.0)
				angle+=360;
			carousel.Object.ValueValue("angle", angle);
		}
		
		/// <summary>
		/// Places an animal on a flat ellipse around the "cot_mobile" item, using the mobile's
		/// angle plus the animal's own "angleoffset". The ellipse has radius 40 horizontally and 4
		/// vertically and is lifted 20 above the item's center. The sine of the angle drives depth
		/// and size, so higher sine gives a larger Z (from 1 to 101) and a larger scale2 (from 0.6
		/// to 0.8). If the summed angle is negative, % keeps it negative, no quarter branch below
		/// matches and rangle stays equal to itemangle.
		/// </summary>
		public static void Cot_mobile_animal(ObjectView horse)
		{
			var item = horse.RoomView.Room.FindObjectWithName("cot_mobile");
			float itemangle = (item.Value("angle")+horse.Object.Value("angleoffset"))%360;
			float hoffset = 40.0f;
			float voffset = 4.0f;
			float hangle = hoffset * (float)Math.Cos(itemangle/180*Math.PI);
			float vangle = voffset * (float)Math.Sin(itemangle/180*Math.PI);
			float scale = (float)Math.Sin(itemangle/180*Math.PI);
			float scale2 = scale / 10.0f + 0.7f;
			horse.Object.Z = scale * 50 + 51;
			// Layer depth is Z times 200, so the 1..101 Z range spreads animals far enough apart
			// to stay ordered against other layers.
			horse.Layer.ZPosition = (int)horse.Object.Z * 200;
			float rangle = itemangle;
			float a = 10.0f;
			// Each 90-degree quarter is squeezed into 80 degrees, and 10 is added in the first and
			// third quarters. As a result, rangle never comes within 10 degrees of 0 or 180, where
			// sine, and so ScaleX, would reach zero. For example, 45 maps to 45*0.889+10 = 50, and
			// 180 jumps to 190, so the sprite flips from about +0.17 to -0.17 of scale2 instead of
			// shrinking to nothing.
			float m = (90.0f-a)/90.0f;
			if(itemangle >= 0.0f && itemangle < 90.0f)
			{
				rangle = itemangle * m + a;
			}
			if(itemangle >= 90.0f && itemangle < 180.0f)
			{
				rangle = (itemangle-90.0f) * m + 90.0f;
			}
			if(itemangle >= 180.0f && itemangle < 270.0f)
			{
				rangle = (itemangle-180.0f) * m + 180.0f + a;
			}
			if(itemangle >= 270.0f && itemangle < 360.0f)
			{
				rangle = (itemangle-270.0f) * m + 270.0f;
			}
			horse.ScaleX = (float)Math.Sin(rangle/180.0*Math.PI) * scale2;
			horse.ScaleY = scale2;
			// The cosine of itemangle, divided by 3, lies in [-1/3, 1/3]. The next line turns it
			// through arcsine into a skew of about ±19.5 degrees, negated.
			horse.SkewY = (float)Math.Sin((itemangle+90.0f)/180.0*Math.PI)/3.0f;
			horse.SkewY = -(float)(Math.Asin(horse.SkewY)*180.0/Math.PI);

			horse.Center = new CCPoint(item.Center.X + hangle, item.Center.Y + vangle + 20.0f);
		}
		
		/// <summary>
		/// Flips the mobile's "on" flag, which Cot_mobile reads to speed up or coast. At the same
		/// time it switches the "baby_music" object's room sound between the lullaby and silence,
		/// then applies that sound through Roomsound.
		/// </summary>
		public static void Toggle_mobile(ObjectView v)
		{
			var music = DHHouse.GetObjectWithUID("baby_music");
			var item = v.Object.Room.FindObjectWithName("cot_mobile");
			
			if(!item.Bool("on"))
			{
				item.BoolValue("on", true);
				music.StringValue("roomsound", "lullaby.m4a");
			}
			else
			{
				item.BoolValue("on", false);
				music.StringValue("roomsound", "silence.wav");
			}
			Roomsound(v.RoomView.FindObjectView(music));
		}

		public static void Ic_swirl(DHView view)
		{
			// Each swirl gets a step time from 0.2 to 0.29 s per -45 degrees, because
			// arc4random()%10 gives 0–9. Swirls therefore spin at slightly different speeds, and
			// 10000 repeats keep them turning for the life of the view.
			var rotate = new CCRotateBy(0.2f+Utils.arc4random()%10/100.0f, -45);
			var repeat = new CCRepeat(rotate, 10000);
			view.RunAction(repeat);
		}
		
		/// <summary>
		/// Runs on a straw that is held and whose superview is the "straw holder", meaning it is
		/// being taken from the stack. r of 0 keeps the current colour state, and 1 to 3 pick
		/// yellow, blue or green.
		/// </summary>
		public static void Ic_straw(ObjectView straw)
		{
			if(!straw.Object.Held)
				return;
				
			var holder = (straw.Superview) as ObjectView;
			if(holder.Object.Name.IsEqualToString("straw holder"))
			{
				straw.Object.StartMoving();
				var strawholder = holder.Object;
				int r = Utils.arc4random()%4;
				if(r==1)
					straw.Object.State = "yellow";
				else if(r==2)
					straw.Object.State = "blue";
				else if(r==3)
					straw.Object.State = "green";
				Ic_init_straws(straw.Superview as ObjectView);
				
				var straws = strawholder.GetObjectsOn("straws") as Claunia.PropertyList.NSArray;
				if(straws.Count >= 2)
				{
					ObjectView stallhead = null;
					// This walks the stack from index 1 and stops at the held straw. The last
					// other straw seen before it becomes the new top and is made touchable. If no
					// such straw exists, stallhead stays null and the others stay as they are.
					for(int i=1; i<straws.Count; i++)
					{
						var p = straws[i] as DHObject;
						if(p!=straw.Object)
						{
							stallhead = holder.FindObjectView(p);
						}
						else
							i = straws.Count;
					}
					if(stallhead!=null)
						stallhead.UserInteractionEnabled = true;

					// Caps straws with this name in the room at 7, removing the oldest first by
					// "last_time". For example, 9 straws lose their two oldest. A straw with a
					// view fades out over 0.5 s and is then destroyed, and a straw without a view
					// is destroyed at once.
					var list = straw.RoomView.Room.FindObjectsWithName(straw.Object.Name).OrderBy(a => a.ObjectValue("last_time").ToObject()).ToList();
					while(list.Count > 7)
					{
						var item = list[0];
						var deadcarrotview = straw.RoomView.FindObjectView(item);
						if(deadcarrotview!=null)
						{
							DHView.Animate(0.5, ()=>{
								deadcarrotview.Alpha = 0f;
								deadcarrotview.Object.Destroyed = true;
							}, (c)=>{
								deadcarrotview.Destroy();
							});
						}
						else
						{
							item.Destroy();
						}
						list.RemoveAt(0);
					}
				}
			}
		}

		/// <summary>
		/// The "moving" flag makes taps during the slide do nothing until the completion block
		/// clears it. The drawer's model center jumps at once by ("tillx", "tilly"), and only the
		/// view animates there: 1 s to open, 0.6 s to close. Opening adds the offsets and closing
		/// subtracts them, so the drawer returns to where it started as long as those values do not
		/// change in between.
		/// </summary>
		public static void Ps_till(ObjectView till)
		{
			var draw = till.RoomView.FindObjectViewWithName("till drawer");
			if(draw==null) 
				return;
			if(till.Object.Bool("moving"))
				return;
			var open = !till.Object.Bool("open");
			till.Object.BoolValue("open", open);
			till.Object.BoolValue("moving", true);
			if(open)
			{
				draw.Object.Center = new CCPoint(draw.Object.Center.X + till.Object.Value("tillx"), draw.Object.Center.Y + till.Object.Value("tilly"));
				till.RoomView.PlaySoundMustFinish("till-open");
				DHView.Animate(1, 0, UIViewAnimationOption.CurveEaseIn | UIViewAnimationOption.AllowUserInteraction, ()=>{
					draw.Center = draw.Object.Center;
				}, (f)=>{
					till.Object.BoolValue("moving", false);
				});
			}
			else
			{
				draw.Object.Center = new CCPoint(draw.Object.Center.X - till.Object.Value("tillx"), draw.Object.Center.Y - till.Object.Value("tilly"));
				till.RoomView.PlaySoundMustFinish("till-close");
				DHView.Animate(0.6, 0, UIViewAnimationOption.CurveEaseIn | UIViewAnimationOption.AllowUserInteraction, ()=>{
					draw.Center = draw.Object.Center;
				}, (f)=>{
					till.Object.BoolValue("moving", false);
				});
			}
		}
		
		/// <summary>
		/// Moves the shared darkness level by 0.01 per call, toward 0 by day and toward 1 by night,
		/// so a full change takes 100 calls. While the "switch" is on, the overlay is invisible.
		/// Otherwise alpha is 1 - (1 - d)/4, which runs from 0.75 at full day to 1 at full night.
		/// </summary>
		public static void Storesdaynight(ObjectView darkness)
		{
			var switch_ = darkness.RoomView.FindObjectViewWithName("switch");
			float darknessvalue = DHHouse.Darkness;
			if(DHHouse.Day)
			{
				darknessvalue -= 0.01f;
				if(darknessvalue<0.0f)
					darknessvalue = 0.0f;
			}
			else
			{
				darknessvalue += 0.01f;
				if(darknessvalue>1.0f)
					darknessvalue = 1.0f;
			}
			DHHouse.Darkness = darknessvalue;
			if(switch_.Object.Bool("on"))
				darkness.Alpha = 0f;
			else
				darkness.Alpha = 1f - (1f-darknessvalue)/4.0f;
		}
		
		/// <summary>
		/// Toggles the "switch" object. On switching on, it stores fresh "lightstates" and
		/// "lightcounts" arrays and fills each with six entries: state 3 and a random countdown of
		/// 0–44. Flourescent then runs these as a per-light state machine.
		/// </summary>
		public static void Flourescentswitch(ObjectView objectView)
		{
			var switch_ = objectView.RoomView.FindObjectViewWithName("switch");
			switch_.Object.BoolValue("on", !switch_.Object.Bool("on"));
			if(switch_.Object.Bool("on"))
			{
				var counts = new Claunia.PropertyList.NSArray(1);
				var states = new Claunia.PropertyList.NSArray(1);
				switch_.Object.ObjectValue("lightstates", states);
				switch_.Object.ObjectValue("lightcounts", counts);
				for(int i=0; i<6; i++)
				{
					counts.Add(Claunia.PropertyList.NSObject.Wrap(Utils.arc4random()%45));
					states.Add(Claunia.PropertyList.NSObject.Wrap(3));
				}
			}
		}
		
		/// <summary>
		/// Steps the shared darkness exactly as Storesdaynight does, then drives the "darkness"
		/// overlay. The light arrays are read from the view this runs on, which must be the object
		/// that Flourescentswitch fills.
		/// </summary>
		public static void Flourescent(ObjectView objectView)
		{
			
			float dv = DHHouse.Darkness;
			if(DHHouse.Day)
			{
				dv -= 0.01f;
				if(dv<0.0f)
					dv = 0.0f;
			}
			else
			{
				dv += 0.01f;
				if(dv>1.0f)
					dv = 1.0f;
			}
			DHHouse.Darkness = dv;
			var darkness = objectView.RoomView.FindObjectViewWithName("darkness");
			if(darkness==null)
				return;
			// Scale 1 marks a darkness view that has not yet been enlarged. It is scaled up once
			// and recentred, and later calls skip this step.
			if(darkness.Scale==1)
			{
				darkness.Scale = 4;
				darkness.Center = new CCPoint(1024, 384);
			}
			var switch2 = objectView;
			if(switch2.Object.Bool("on"))
			{
				int unlit = 0;
				var counts = switch2.Object.ObjectValue("lightcounts") as Claunia.PropertyList.NSArray;
				var states = switch2.Object.ObjectValue("lightstates") as Claunia.PropertyList.NSArray;
				if(counts==null)
				{
					darkness.Alpha = 0;
					return;
				}
				// Each light counts down while its state is above 0. When the count drops below 0,
				// the state moves 3→2 (new count 5–14, with a sound), then 2→1 (count 25–69), then
				// 1→0 (with a sound). State 0 adds 2 to unlit and state 2 adds 1, while states 3
				// and 1 add nothing.
				for(int i=0; i<counts.Count; i++)
				{
					var state = states[i].IntValue();
					if(state==0)
						unlit += 2;
					if(state==2)
						unlit += 1;
					if(state > 0)
					{
						var count = counts[i].IntValue();
						count--;
						if(count<0)
						{
							state--;
							if(state==2)
							{
								count = 5 + Utils.arc4random()%10;
								darkness.PlaySound();
							}
							else if(state==1)
								count = Utils.arc4random()%45+25;
							else if(state==0)
							{
								darkness.PlaySound();
							}
							states[i] = Claunia.PropertyList.NSObject.Wrap(state);
						}
						counts[i] = Claunia.PropertyList.NSObject.Wrap(count);
					}
				}
				// Alpha falls as lights reach state 0. For example, with six lights, three at
				// state 0 and two at state 2 give unlit 8, so alpha = 1 - 8/12 ≈ 0.33. At alpha 0
				// both arrays are cleared, and later calls take the null branch above and keep the
				// overlay at 0.
				darkness.Alpha = 1 - unlit/(counts.Count*2.0f);
				if(darkness.Alpha == 0.0f)
				{
					objectView.Object.ObjectValue("lightcounts", null);
					objectView.Object.ObjectValue("lightstates", null);
				}
			}
			else
			{
				darkness.Alpha = 1f - (1f-dv)/4f;
			}
		}
		
		/// <summary>
		/// Stamps the mat's "lasttouch" time. Sm_magic_door_mat counts a stamp from under 3 s ago
		/// as a touch, so tapping the door opens it briefly.
		/// </summary>
		public static void Sm_touch_door(ObjectView door)
		{
			var mat = door.RoomView.FindObjectViewWithName("sm_door_mat").Object;
			mat.ObjectValue("lasttouch", DateTime.Now);
		}
		
		public static void Sm_magic_door_mat_init(ObjectView mat)
		{
			mat.Object.BoolValue("touch", false);
		}
		
		/// <summary>
		/// The mat counts as touched in three cases: its "touch" flag is set (which also refreshes
		/// "lasttouch"), the last touch is under 3 s old, or a "person" view overlaps it. For an
		/// overlapping person, the Y edge at origin.Y + height must lie between the mat's center Y
		/// and the mat's own far Y edge. The mat sound restarts on each open and close change, and
		/// "open" is written only when the state actually changes.
		/// </summary>
		public static void Sm_magic_door_mat(ObjectView mat)
		{
			var open = mat.Object.Bool("open");
			var touch = mat.Object.Bool("touch");
			if(touch)
				mat.Object.ObjectValue("lasttouch", DateTime.Now);
			else
			{
				var time = mat.Object.ObjectValue("lasttouch").ToObject() as DateTime?;
				if(time != null)
					if(DateTime.Now.Subtract(time.Value).TotalSeconds < 3)
						touch = true;
			}
			foreach(var view in mat.RoomView.Subviews)
			{
				if(!touch)
				if(mat!=view)
				{
					var p = view as ObjectView;
					if(p.Object.IsType("person"))
					if(CGRect.IntersectsRect(p.Frame, mat.Frame))
					if(p.Frame.origin.Y+p.Frame.Size.Height > mat.Center.Y)
					if(p.Frame.origin.Y+p.Frame.Size.Height < (mat.Frame.origin.Y+mat.Frame.Size.Height))
					{
						touch = true;
					}
				}
			}
			
			if(touch)
			{
				if(!open)
				{
					mat.Object.BoolValue("open", true);
										
					if(mat.SoundPlaying)
						mat.StopSound();
					mat.PlaySound();
				}
			}
			else
			{
				if(open)
				{
					if(mat.SoundPlaying)
						mat.StopSound();
					mat.PlaySound();
					mat.Object.BoolValue("open", false);
				}
			}
		}

		/// <summary>
		/// Draws every view held by the dispenser at half scale, the same scale Ps_gumball_dispense
		/// gives new gumballs.
		/// </summary>
		public static void Ps_gumball_init(ObjectView holder)
		{
			foreach(ObjectView view in holder.Subviews)
			{
				if(view!=null)
					view.Scale = 0.5f;
			}
		}
		
		/// <summary>
		/// A playing dispenser sound acts as the busy flag, so taps during a dispense are ignored.
		/// The gumball already in the hole is recorded before the new one is added. When the new
		/// gumball lands, the old one is dropped to the floor at x 340–359, y 632–641, unless the
		/// player is moving it.
		/// </summary>
		public static void Ps_gumball_dispense(ObjectView dispenser)
		{
			
			if(dispenser.SoundPlaying)
				return;
			
			var gumballs2 = (dispenser.Object.GetObjectsOn("gumballhole") as Claunia.PropertyList.NSArray);
			DHObject lastgumball = null;
			if(gumballs2.Count > 0)
			{
				lastgumball = gumballs2[0] as DHObject;
			}
			
			var gumballs = dispenser.Object.GetObjectsOn("gumball") as Claunia.PropertyList.NSArray;
			var gumball = (gumballs[0] as DHObject);
			// The new gumball is a copy of the first object on "gumball", with a random state from
			// "eaten30" to "eaten35". Its model center is set to the final y of 168, while its
			// view starts hidden at y 100. The view is revealed and falls to 160, then settles to
			// 168. It only becomes touchable after the last step, so it cannot be grabbed
			// mid-fall.
			var gumball_copy = gumball.Copy();
			var ov = new ObjectView(gumball_copy);
			gumball_copy.State = "eaten3"+(Utils.arc4random()%6).ToString();
			dispenser.Hold(ov, "gumballhole");
			ov.UserInteractionEnabled = false;
			ov.Center = new CCPoint(32, 100);
			ov.Layer.ZPosition = 1;
			ov.Scale = 0.5f;
			ov.Object.Center = new CCPoint(32, 168);
			ov.Hidden = true;
			
			dispenser.PlaySound();
			
			DHView.Animate(0.85, 1.6, UIViewAnimationOption.CurveEaseIn | UIViewAnimationOption.AllowUserInteraction, ()=>{
				ov.Hidden = false;
				ov.Center = new CCPoint(32, 160);
			}, delegate(bool f) {
				if(lastgumball!=null)
				{
					if(!lastgumball.Moving)
					{
						var old = dispenser.FindObjectView(lastgumball);
						if(old!=null)
						{
							if(old.superview!=null)
							{
								dispenser.Drop(old);
								old.Center = old.Object.Center;
								old.Object.Center = new CCPoint(340 + Utils.arc4random()%20, 632 + Utils.arc4random()%10);
								// Depth follows the new floor y plus 5, and the layer position
								// uses the same times-200 spacing as other floor objects.
								old.Object.Z = old.Object.Center.Y + 5;
								old.Layer.ZPosition = (int)old.Object.Z*200;
								old.UpdatePosition();
							}
						}
					}
				}
				
				DHView.Animate(0.25, 0, UIViewAnimationOption.CurveLinear | UIViewAnimationOption.AllowUserInteraction, ()=>{
					ov.Center = new CCPoint(32, 168);
				}, (f2)=>{
					ov.UserInteractionEnabled = true;
				});
			});
		}
		
		/// <summary>
		/// An empty position state shows the cone tipped over: its view sits 12 below the model
		/// center and is rotated 72 degrees. The "moving" state and every other state both stand it
		/// upright.
		/// </summary>
		public static void Ic_cone_fall(ObjectView cone)
		{
			if(cone.Object.Position_state.IsEqualToString(""))
			{
				cone.Center = new CCPoint(cone.Object.Center.X, cone.Object.Center.Y + 12.0f);
				cone.Rotation = 72.0f;
			}
			else if(cone.Object.Position_state.IsEqualToString("moving"))
			{
				cone.Rotation = 0.0f;
			}
			else
			{
				cone.Rotation = 0.0f;
			}
		}

		/// <summary>
		/// Runs on a held cone whose superview is the "cone holder". Moving cones are dropped from
		/// the stand list first. If the first remaining cone's view is hidden, that cone is
		/// skipped, and at least two cones are needed. The last cone before the held one becomes
		/// touchable again, gets an empty state (tipped, per Ic_cone_fall) and has its image
		/// redrawn. For example, [A hidden, B, held] makes B the new top.
		/// </summary>
		public static void Ic_cone(ObjectView cone)
		{
			if(!cone.Object.Held)
				return;
				
			var holder = cone.Superview as ObjectView;
			if(holder.Object.Name.IsEqualToString("cone holder"))
			{
				var conestand = holder.Object;
				var stands = conestand.GetObjectsOn("coneholder") as Claunia.PropertyList.NSArray;
				foreach(DHObject s in conestand.GetObjectsOn("coneholder") as Claunia.PropertyList.NSArray)
				{
					if(s.Moving)
						stands.Remove(s);
				}
				bool headfull = true;
				if(stands.Count > 0)
				{
					var stall = stands[0] as DHObject;
					var head = (cone.Superview as ObjectView).FindObjectView(stall);
					if(head.Hidden)
					{
						headfull = false;
					}
				}
				if(stands.Count >= (headfull?1:2))
				{
					ObjectView stallhead = null;
					for(int i=headfull?0:1; i<stands.Count; i++)
					{
						var p = stands[i] as DHObject;
						if(p!=cone.Object)
						{
							stallhead = holder.FindObjectView(p);
						}
						else
							i = stands.Count;
					}
					if(stallhead!=null)
					{
						stallhead.UserInteractionEnabled = true;
						stallhead.Object.State = "";
						stallhead.UpdateImage();
					}
				}
			}
		}
		
		/// <summary>
		/// Runs on a held cup whose superview is the "cup holder". After the stack is rebuilt, the
		/// last cup before the held one becomes touchable. The holder jumps up 10 and animates back
		/// down over 0.2 s, and its sound plays.
		/// </summary>
		public static void Ic_cup(ObjectView cup)
		{
			if(!cup.Object.Held)
				return;
				
			var holder = cup.Superview as ObjectView;
			if(holder.Object.Name.IsEqualToString("cup holder"))
			{
				cup.Object.StartMoving();
				var cupholder = holder.Object;
				Ic_init_cup_stack(cup.Superview as ObjectView);
				Holders.Cupholder(cup.Superview as ObjectView);
				var cups = cupholder.GetObjectsOn("cupholder") as Claunia.PropertyList.NSArray;
				if(cups.Count >= 2)
				{
					ObjectView cuphead = null;
					for(int i=1; i<cups.Count; i++)
					{
						var p = cups[i] as DHObject;
						if(p!=cup.Object)
						{
							cuphead = holder.FindObjectView(p);
						}
						else
							i = cups.Count;
					}
					if(cuphead!=null)
						cuphead.UserInteractionEnabled = true;

					holder.Center = new CCPoint(holder.Center.X, holder.Center.Y - 10);
					
					DHView.Animate(0.2, ()=>{
						holder.Center = new CCPoint(holder.Center.X, holder.Center.Y + 10);
					});
					
					((ObjectView)cup.Superview).PlaySound();
					
					// Only cups whose "full" value is at most 1 count toward the cap of 7, so
					// fuller cups are never removed here. The oldest counted cups by "last_time"
					// fade out, or are destroyed at once if they have no view.
					var list = cup.RoomView.Room.FindObjectsWithName(cup.Object.Name).OrderBy(a => a.ObjectValue("last_time").ToObject()).ToList();
					foreach(var item in new List<DHObject>(list))
					{
						if(item.Value("full") > 1)
							list.Remove(item);
					}
					while(list.Count > 7)
					{
						var item = list[0];
						var deadcarrotview = cup.RoomView.FindObjectView(item);
						if(deadcarrotview!=null)
						{
							DHView.Animate(0.5, ()=>{
								deadcarrotview.Alpha = 0f;
								deadcarrotview.Object.Destroyed = true;
							}, (c)=>{
								deadcarrotview.Destroy();
							});
						}
						else
						{
							item.Destroy();
						}
						list.RemoveAt(0);
					}
				}
			}
		}
		
		/// <summary>
		/// With no rider on "seat", or while the ride sound is still playing, a tap only sounds the
		/// horn named by "horn". A pending "stopping" snaps the view back to the model center.
		/// While "starting" is still set, taps do nothing. Otherwise the tap toggles "moving", and
		/// starting a ride plays its sound and begins the rocking loop.
		/// </summary>
		public static void Ps_ride_van(ObjectView ride)
		{
			if(ride.Object.GetObjectOn("seat")==null)
			{
				ride.RoomView.PlaySoundMustFinish(ride.Object.String("horn"));
				return;
			}
			if(ride.SoundPlaying)
			{
				ride.RoomView.PlaySoundMustFinish(ride.Object.String("horn"));
				return;
			}
			if(ride.Object.Bool("stopping"))
			{
				ride.Center = ride.Object.Center;
				ride.Object.BoolValue("stopping", false);
			}
			if(ride.Object.Bool("starting"))
				return;
			bool moving = !ride.Object.Bool("moving");
			ride.Object.BoolValue("moving", moving);
			ride.Object.BoolValue("starting", moving);
			if(moving)
				ride.PlaySound();
			Ps_ride_van_anim(ride);
		}

		/// <summary>
		/// One rock is a 1.3 s tilt one way followed by a 1.1 s tilt back. The first rock also
		/// lifts the van 8 and clears "starting". After each rock, the loop continues only while
		/// the ride sound is still playing. When the sound ends, it sets "stopping", clears
		/// "moving", and spends 1.3 s resetting the transform and lowering the van 8, then clears
		/// "stopping".
		/// </summary>
		private static void Ps_ride_van_anim(ObjectView ride)
		{
			if(ride.Object.Bool("stopping"))
				return;
			if(!ride.Object.Bool("moving"))
			{
				ride.Object.BoolValue("stopping", true);
				return;
			}
			ride.Object.BoolValue("stopped", false);
			
			DHView.Animate(1.3, 0, UIViewAnimationOption.AllowUserInteraction, ()=>{
				if(ride.Object.Bool("starting"))
				{
					ride.Center = new CCPoint(ride.Center.X, ride.Center.Y - 8);
					ride.Object.BoolValue("starting", false);
				}
				ride.Rotation = 3.4377468f;
			}, delegate(bool f) {
				
				DHView.Animate(1.1, 0, UIViewAnimationOption.AllowUserInteraction, ()=>{
					ride.Rotation = -3.4377468f;
				}, delegate(bool f2) {
					
					if(!ride.SoundPlaying)
					{
						ride.Object.BoolValue("stopping", true);
						ride.Object.BoolValue("moving", false);
					}
					if(!ride.Object.Bool("stopping"))
					{
						Ps_ride_van_anim(ride);
					}
					else
					{
						DHView.Animate(1.3, 0, UIViewAnimationOption.AllowUserInteraction, ()=>{
							ride.SetIdentityTransform();
							ride.Center = new CCPoint(ride.Center.X, ride.Center.Y + 8);
						}, (f3)=>{
						
							ride.Object.BoolValue("stopping", false);
						});
					}
				});
			});
		}

		/// <summary>
		/// Any room sound other than "silence.wav" counts as playing, so a tap switches the
		/// "cs_music" object between silence and its track.
		/// </summary>
		public static void Cs_togglemusic(ObjectView v)
		{
			var music = DHHouse.GetObjectWithUID("cs_music");
			
			if(music.String("roomsound").IsEqualToString("silence.wav"))
				music.StringValue("roomsound", "shtar.mp3");
			else
				music.StringValue("roomsound", "silence.wav");
			Roomsound(v.RoomView.FindObjectView(music));
		}

		/// <summary>
		/// Hides and disables the first item in the basket, then tops the basket up to 8 items with
		/// copies of it. For example, 3 items gain 5 copies. Each copy is centred at half the
		/// basket width, y -20, and marked "invisible". An empty basket is left as it is.
		/// </summary>
		public static void Fs_init_basket(ObjectView view)
		{
			var list = view.Object.GetObjectsOn("basket") as Claunia.PropertyList.NSArray;
			if(list.Count==0)
				return;
			var first = list[0] as DHObject;
			var firstview = view.FindObjectView(first);
			firstview.Hidden = true;
			firstview.UserInteractionEnabled = false;
			ObjectView firstview2 = null;
			for(int i=list.Count; i<8; i++)
			{
				var next = first.Copy();
				firstview2 = new ObjectView(next);
				view.Hold(firstview2, "basket");
				firstview2.Object.Center = new CCPoint(view.Object.Width/2, -20);
				firstview2.Center = firstview2.Object.Center;
				next.Position_state = "invisible";
				firstview2.UpdateImage();
			}
		}

		/// <summary>
		/// Runs on a held item whose superview is a basket, meaning it is being taken out. The item
		/// starts moving, the basket sound plays, and the basket is refilled. Items with this name
		/// are then capped at 5, oldest first. Bags that still hold something under "bag" are left
		/// out of the count and so are never removed.
		/// </summary>
		public static void Fs_refresh_basket(ObjectView item)
		{
			if(!item.Object.Held)
				return;
				
			var holder = item.Superview as ObjectView;
			if(holder.Object.IsType("basket"))
			{
				item.Object.StartMoving();
				item.RoomView.PlaySoundMustFinish(item.Object.String("basket-sound"));
				Fs_init_basket(item.Superview as ObjectView);
				
				var list = item.RoomView.Room.FindObjectsWithName(item.Object.Name).OrderBy(a => a.ObjectValue("last_time").ToObject()).ToList();
				
				if(item.Object.IsType("bag"))
				{
					foreach(var h in new List<DHObject>(list))
					{
						var op = h.Holding?.ObjectForKey("bag") as Claunia.PropertyList.NSArray;
						if(op!=null)
						if(op.Count > 0)
							list.Remove(h);
					}
				}
				while(list.Count > 5)
				{
					var item2 = list[0];
					var deadcarrotview = item.RoomView.FindObjectView(item2);
					if(deadcarrotview!=null)
					{
						DHView.Animate(0.5, ()=>{
							deadcarrotview.Alpha = 0f;
							deadcarrotview.Object.Destroyed = true;
						}, (c)=>{
							deadcarrotview.Destroy();
						});
					}
					else
					{
						item2.Destroy();
					}
					list.RemoveAt(0);
				}
			}
		}

		public static void Fs_togglemusic(ObjectView v)
		{
			var music = DHHouse.GetObjectWithUID("fs_music");
			
			if(music.String("roomsound").IsEqualToString("silence.wav"))
				music.StringValue("roomsound", "samsemple.mp3");
			else
				music.StringValue("roomsound", "silence.wav");
			Roomsound(v.RoomView.FindObjectView(music));
		}

		/// <summary>
		/// Reuses the last particle emitter found among the subviews, or creates one sized to the
		/// object. Either way, it leaves the emitter stopped and "on" cleared, so the juicer starts
		/// idle. The emitter is stored as a temp object on the "fs_juicer" object.
		/// </summary>
		public static void Fs_juicer_init(ObjectView view)
		{
			var ov = view;
			ParticleEmitter p = null;
			foreach(var vv in ov.Subviews)
				if(vv is ParticleEmitter)
					p = vv as ParticleEmitter;
			if(p==null)
			{
				p = new ParticleEmitter(CGRect.Make(0, 0, view.Object.Width, view.Object.Height));
				ov.AddSubview(p);
				p.StartAtParticle(new CCPoint(1, 5), typeof(JuiceParticle), 15, 1f, "slurpee.wav", view);
			}
			
			ov.Object.BoolValue("on", false);
			p.Stop();
			
			var house = DHHouse.Uids["fs_juicer"] as DHObject;
			house.TempObject("emitter", p);
		}

		/// <summary>
		/// The juice is copied to the stream before the null check, so a null "juice" also clears
		/// the stream's juice. The stream's "on" flag blocks overlapping pours. A pour shakes the
		/// juicer 1 pixel down in 0.05 s steps repeated 40 times, then eases it back up. Afterward
		/// it clears the stream, empties "juice" so later calls return early until new juice is
		/// set, and stops the emitter.
		/// </summary>
		public static void Fs_juicer(ObjectView juicer)
		{
			string juice = juicer.Object.String("juice");
			DHObject juiceStream = DHHouse.Uids["juicer stream"] as DHObject;
			
			juiceStream.StringValue("juice", juice);
			if(juice == null)
				return;
			if(juiceStream.Bool("on"))
				return;
			var emitter = juicer.Object.TempObject("emitter") as ParticleEmitter;
			
			emitter.Start();
			
			juiceStream.BoolValue("on", true);
			juicer.PlaySound();
			
			DHView.Animate(0.05f, 0, UIViewAnimationOption.CurveEaseIn | UIViewAnimationOption.Repeat | UIViewAnimationOption.AllowUserInteraction, ()=>{
				DHView.SetAnimationRepeatCount(40);
				juicer.Center = new CCPoint(juicer.Center.X, juicer.Center.Y + 1);
			}, delegate(bool finished) {
				
				DHView.Animate(0.05f, 0.1f, UIViewAnimationOption.CurveEaseOut | UIViewAnimationOption.AllowUserInteraction, ()=>{
					juicer.Center = new CCPoint(juicer.Center.X, juicer.Center.Y - 1);
				}, delegate(bool finished2) {
					
					juiceStream.BoolValue("on", false);
					juicer.Object.StringValue("juice", null);
					emitter.Stop();
				});
			});
		}

		/// <summary>
		/// Caches the mat view. Sm_open_door reads it back every call and has no fallback, so this
		/// init must run first.
		/// </summary>
		public static void Sm_open_door_init(ObjectView door)
		{
			var mat = door.RoomView.FindObjectViewWithName("sm_door_mat");
			door.Object.TempObject("matview", mat);
		}

		/// <summary>
		/// Each call slides the door's center toward the target x, swapping the "openx"/"closedx"
		/// roles by the mat's "open" flag, with both offset by half the door width. The step is
		/// (0.35 + v^3)*2 times the frame-interval factor, where v is the signed distance from the
		/// target over the span. At the target the step is 0.7; one full span away it is 2.7.
		/// </summary>
		public static void Sm_open_door(ObjectView door)
		{
			
			var mat = door.Object.TempObject("matview") as ObjectView;
			var matobject = mat.Object;
			
			float targetx;
			float fromx;
			float openx;
			if(matobject.Bool("open"))
			{
				fromx = door.Object.Value("openx");
				openx = door.Object.Value("closedx");
				targetx = fromx;
			}
			else
			{
				fromx = door.Object.Value("closedx");
				openx = door.Object.Value("openx");
				targetx = openx;
			}
			fromx += door.Object.Width/2;
			openx += door.Object.Width/2;
			double thisx = door.Object.Center.X;
			
			
			double value = -(thisx-fromx)/(fromx-openx);
			value = (0.35f + value*value*value)*2f;
			double mp = Animator.Interval()/0.02;
			
			// "Open" is set while the door lies past the point 65 short of the target, but only
			// when the other end lies below the target x.
			if(openx < fromx && thisx > fromx - 65f)
				door.Object.Open = true;
			else
				door.Object.Open = false;
			
			// Approaching from below clamps to the target, stops the mat sound and plays the door
			// sound. Approaching from above has no clamp, so it can overshoot by one step, and the
			// next call then steps back up and clamps.
			if(thisx < fromx)
			{
				thisx += value * mp;
				if(thisx>=fromx)
				{
					thisx = fromx;
					var matv = door.RoomView.FindObjectView(matobject);
					matv.StopSound();
					door.PlaySound();
				}
			}
			if(thisx > fromx)
			{
				thisx -= value * mp;
			}
			door.Object.Center = new CCPoint((float)thisx, door.Object.Center.Y);
			door.Center = door.Object.Center;
		}

		/// <summary>
		/// Finds or creates the spray emitter. A device type above 1 gets larger start arguments
		/// (350, 5 instead of 150, 2). The saved "on" flag then decides whether the spray runs,
		/// restoring its state.
		/// </summary>
		public static void Hydrant_init(ObjectView view)
		{
			var ov = view;
			ParticleEmitter p = null;
			foreach(var vv in ov.Subviews)
				if(vv is ParticleEmitter)
					p = vv as ParticleEmitter;
			if(p==null)
			{
				p = new ParticleEmitter(CGRect.Make(-890, -666, 920, 850));
				ov.AddSubview(p);
				if(DHHouse.DeviceType() > 1)
					p.StartAtParticle(new CCPoint(910, 740), typeof(HydrantParticle), 350, 5, "hydrant.wav");
				else
					p.StartAtParticle(new CCPoint(910, 740), typeof(HydrantParticle), 150, 2, "hydrant.wav");
			}
			if(ov.Object.Bool("on") == true)
				p.Start();
			else
				p.Stop();
		}

		/// <summary>
		/// Looks up the hydrant view by name, so any object in the room can toggle its spray. A
		/// running emitter is stopped and "on" is cleared, and a stopped one is started and "on" is
		/// set.
		/// </summary>
		public static void Hydrant(ObjectView view)
		{
			ParticleEmitter p = null;
			var tview = view.RoomView.FindObjectViewWithName("hydrant");
			if(tview==null)
				return;
			foreach(var vv in tview.Subviews)
				if(vv is ParticleEmitter)
					p = vv as ParticleEmitter;
			
			if(!p.Stopped())
			{
				p.Stop();
				tview.Object.BoolValue("on", false);
			}
			else
			{
				tview.Object.BoolValue("on", true);
				p.Start();
			}
		}
		
		/// <summary>
		/// Caches the "belt texture" view as the "texture" temp object, shows it at half alpha and
		/// resets its "offset" to 0.
		/// </summary>
		public static void Sm_conveyer_init(ObjectView objectView)
		{
			var value = objectView.Object;
			var texture = objectView.RoomView.FindObjectViewWithName("belt texture");
			value.TempObject("texture", texture);
			texture.Alpha = 0.5f;
			texture.Object.ValueValue("offset", 0);
		}
	}
}
