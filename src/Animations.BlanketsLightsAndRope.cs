/*
 * Per-frame and tap handlers for room objects: cooking food, room lighting, flickering flame and
 * flag frames, blankets that follow sleeping people, drifting bubbles, a sliding door, alarms,
 * music tracks and a Box2D rope chain. Each handler reads and writes named values on its view's
 * Object, such as "on", "frame", "frameselapsed" or "cooked", then calls UpdateImage so the
 * picture follows State. Several light handlers share the room's "darkness" object, whose "on"
 * flag picks its "lights", "fire" or "" State, and Toggle_fireplace and Lightswitch_back2 reuse
 * Lightswitch_back. The rope handler builds its bodies once through Rope_init, then on each call
 * syncs held ends, tracks stress, sets sensor flags and walks the joint chain to assign depth.
 */
using System;
using Box2D.Common;
using Box2D.Dynamics;
using Box2D.Dynamics.Joints;
using CocosSharp;
using ExtensionMethods;

namespace BriroVia
{
	partial class Animations
	{


		/// <summary>
		/// Treats the first subview as a cooked overlay and assumes one exists. At "cooked" 70 or
		/// more the overlay is unhidden. Below 70 it is hidden and made transparent again, so a
		/// later crossing fades it in once more.
		/// </summary>
		public static void MPC_meat_cook(ObjectView meat)
		{
			float cooked = meat.Object.Value("cooked");
			DHView overlay = meat.Subviews [0];
			if(cooked >= 70)
			{
				// The hidden flag is read before it is cleared, so the 3 second fade and the
				// "dont_eat" reset run only on the call where the overlay first appears, not on
				// every call after.
				bool wasHidden = overlay.Hidden;
				overlay.Hidden = false;
				if(wasHidden)
				{
					meat.Object.BoolValue ("dont_eat", false);
					overlay.Alpha = 0;
					DHView.Animate (3, delegate {
						overlay.Alpha = 1;
					});
				}
			}
			else
			{
				overlay.Hidden = true;
				overlay.Alpha = 0;
			}

		}

		/// <summary>
		/// Broken eggs are left alone. Once "cooked" reaches 40 the egg becomes edible. Below that,
		/// one point is added per call while heat is exactly 300: at cooked 39 this call stores 40,
		/// and the next call clears "dont_eat".
		/// </summary>
		public static void Egg_cook(ObjectView egg)
		{
			if(egg.Object.State.IsEqualToString("broken")) return;

			Cook(egg);

			float cooked = egg.Object.Value("cooked");

			if(cooked >= 40)
			{
				egg.Object.BoolValue("dont_eat", false);
			}
			else
			{
				float heat = egg.Object.Value("heat");
				// An exact comparison, so a heat of 299.5 or 301 adds nothing.
				if(heat == 300)
				{
					cooked++;
					egg.Object.ValueValue("cooked", cooked);
				}
			}
		}


		/// <summary>
		/// Works like Egg_cook with a threshold of 70, switching State to "cooked" and refreshing
		/// the image once.
		/// </summary>
		public static void Frozen_meal_cook(ObjectView meal)
		{
			Cook(meal);

			float cooked = meal.Object.Value("cooked");

			// Once State is already "cooked" this condition is false, so the else branch keeps
			// adding to "cooked" on every call where heat is 300.
			if(cooked >= 70 && !meal.Object.State.IsEqualToString("cooked"))
			{
				meal.Object.State = "cooked";
				meal.UpdateImage();
			}
			else
			{
				float heat = meal.Object.Value("heat");
				if(heat == 300)
				{
					cooked++;
					meal.Object.ValueValue("cooked", cooked);
				}
			}

		}

		/// <summary>
		/// Room setup for the lamp. It sets the lamp alpha and the darkness State from the current
		/// darkness "on" flag without toggling it. The darkness image is refreshed so the first
		/// frame matches.
		/// </summary>
		public static void Lightswitch_back_init(ObjectView objectView)
		{
			ObjectView darkness = objectView.RoomView.FindObjectViewWithName("darkness");

			var lamp = objectView;
			if(lamp == null)
				return;

			lamp.Alpha = 0;
			if( darkness.Object.Bool("on") )
			{
				lamp.Alpha = 1;
				darkness.Object.State = "lights";
			}
			else
			{
				darkness.Object.State = "";
			}


			darkness.UpdateImage();


		}

		/// <summary>
		/// Tap handler that flips the darkness "on" flag. It then applies the result to the lamp
		/// alpha, the darkness State and every room object named "light". With the lights off and a
		/// "fire" object on, darkness shows its "fire" State instead of "".
		/// </summary>
		public static void Lightswitch_back(ObjectView objectView)
		{
			ObjectView darkness = objectView.RoomView.FindObjectViewWithName("darkness");

			var lamp = objectView;

			// The flip happens before any read, so every branch below sees the new value.
			darkness.Object.BoolValue ("on", !darkness.Object.Bool("on"));
			ObjectView fireViewer = objectView.RoomView.FindObjectViewWithName("fire");

			if( darkness.Object.Bool("on") )
			{
				lamp.Alpha = 1;
				darkness.Object.State = "lights";
			}
			else
			{
				lamp.Alpha = 0;
				darkness.Object.State = "";
				if( fireViewer != null && fireViewer.Object.Bool("on") )
				{
					darkness.Object.State = "fire";
				}
			}
			var lights = objectView.RoomView.Room.FindObjectsWithName("light");
			foreach(DHObject light in lights) 
			{
				if(darkness.Object.Bool("on"))
				{
					light.State = "on";
				}
				else
				{
					light.State = "";
				}
				objectView.RoomView.FindObjectView(light).UpdateImage();
			}


			// Darkness is redrawn last, after its State may have been overwritten with "fire".
			darkness.UpdateImage();


		}

		/// <summary>
		/// Runs the same toggle with the "back door light" view standing in as the lamp, so that
		/// view's alpha changes rather than the switch's own.
		/// </summary>
		public static void Lightswitch_back2(ObjectView objectView)
		{
			ObjectView backdoorLamp = objectView.RoomView.FindObjectViewWithName("back door light");

			Lightswitch_back(backdoorLamp);


		}


		/// <summary>
		/// Spin-down for a wheel. A zero velocity returns at once, so a stopped wheel costs nothing
		/// and its background sound is not created.
		/// </summary>
		public static void Ship_wheel(ObjectView objectView)
		{
			float velocity = objectView.Object.Value ("angular_velocity");
			if(velocity == 0) return;



			// Turns elapsed time into a count of 50 Hz ticks so decay does not depend on frame
			// rate. An interval of 0.04 s gives 2 ticks and a decay factor of 0.99² ≈ 0.9801.
			double intervals = Animator.Interval() / (0.02); // we're used to 1/50 of a second ticks
			DHObject o = objectView.Object;
			AVAudioPlayer p = objectView.BackgroundSound;
			if( p == null)
			{
				p = objectView.PlayBackgroundSound("wheel.wav");
			}

			velocity *= (float)Math.Pow(0.99, intervals);
			// Speeds under 0.001 in magnitude snap to zero, which makes the next call hit the
			// early return.
			if(velocity > -0.001 && velocity < 0.001)
			{
				velocity = 0;
			}
			o.ValueValue("angle", o.Value("angle") + velocity * intervals);
			o.ValueValue("angular_velocity", velocity);

			// Volume is four times the speed and halved when under 0.15: a velocity of 0.03 gives
			// 0.12, then 0.06.
			p.Volume = Math.Abs(velocity) * 4f;
			if(p.Volume < 0.15) 
			{
				p.Volume = p.Volume / 2f;
			}


			objectView.Rotation = o.Value("angle") * 180f / (float)Math.PI;

		}




		/// <summary>
		/// Skipped when DeviceType is 0. Each frame is held for 15 calls, then a different random
		/// frame from 0 to 3 is picked, so the image changes every 16 calls.
		/// </summary>
		public static void Flag(ObjectView flag)
		{
			if(DHHouse.DeviceType() == 0) return;

			if( flag.Object.Value("frameselapsed") < 1 )
			{
				// pick a new frame
				int frame = (int)flag.Object.Value("frame");
				int newFrame = Utils.arc4random() % 4;
				// Re-rolls until the new frame differs from the current one, so the flag never
				// picks the same picture twice in a row.
				while(newFrame == frame)
				{
					newFrame = Utils.arc4random() % 4;
				}
				flag.Object.ValueValue("frame", newFrame);
				flag.Object.ValueValue("frameselapsed", 15);
			}
			else
			{
				// decrement frameselapsed and return, leaving the frame the same
				flag.Object.ValueValue("frameselapsed", flag.Object.Value("frameselapsed") - 1);
				return;
			}
			// The float frame becomes the State text. A frame of 2 gives "2", which selects the
			// matching image.
			flag.Object.State = "" + flag.Object.Value("frame");
			flag.UpdateImage();

		}

		/// <summary>
		/// Reuses the last ParticleEmitter found among the subviews. If there is none, it creates
		/// one over the can's bounds and starts it at (10, 10) with the watering sound, using
		/// smaller numeric arguments when DeviceType is 0.
		/// </summary>
		public static void Wateringcan(ObjectView view)
		{
			var can = view;

			ParticleEmitter e = null;
			foreach(DHView v in can.Subviews)
			{
				if(v is ParticleEmitter)
				{
					e = (ParticleEmitter)v;
				}
			}
			if(e == null)
			{
				e = new ParticleEmitter(can.Bounds);
				can.AddSubview(e);
				if(DHHouse.DeviceType() == 0)
				{
					e.StartAtParticle(new CCPoint(10, 10), typeof(ParticleView), 5, 0.1f, "watering-can.wav");
				}
				else
				{
					e.StartAtParticle(new CCPoint(10, 10), typeof(ParticleView), 20, 1, "watering-can.wav");
				}
			}

			// "on" is cleared on every call. Wateringcangrow does nothing while "on" is false.
			can.Object.BoolValue("on", false);
		}


		/// <summary>
		/// Runs only while "on" is set and an emitter subview exists. Any other room object of type
		/// "plant" that is "hanging" and whose frame overlaps the can gets "grow" set to 100.
		/// </summary>
		public static void Wateringcangrow(ObjectView can)
		{
			if(!can.Object.Bool("on")) return;

			ParticleEmitter e = null;
			foreach(DHView v in can.Subviews)
			{
				if(v is ParticleEmitter)
				{
					e = (ParticleEmitter)v;
				}
			}
			if(e == null)
				return;
			foreach(DHView v in can.RoomView.Subviews)
			{
				if(can == v)
					continue;
				// Every other room subview is cast to ObjectView.
				ObjectView otherView = (ObjectView)v;
				if(otherView.Object.IsType("plant") && otherView.Object.Position_state.IsEqualToString("hanging") && CGRect.IntersectsRect(otherView.Frame, can.Frame))
				{
					otherView.Object.ValueValue("grow", 100);
				}
			}
		}


		/// <summary>
		/// The first subview is taken as the blanket. Sleepers are people who are not moving, are
		/// in the "sleep" position and have zero vertical velocity. A Z of 489 marks the top place
		/// and 554 the bottom place, and the four combinations map to "", "top", "both" and
		/// "bottom".
		/// </summary>
		public static void Blanket(ObjectView view)
		{
			if(view.Subviews.Count == 0) return;


			var blanket = (ObjectView)view.Subviews[0];
			if(blanket == null) return;

			bool kidOnTop = false;
			bool kidOnBottom = false;

			foreach(var o in blanket.Object.Room.Objects)
			{
				if(o.IsType("person"))
				{
					if(!o.Moving)
					{
						if(o.Position_state.IsEqualToString("sleep"))
						{
							if(o.Vector_y == 0)
							{
								if(o.Z == 489)
								{
									kidOnTop = true;
								}
								if(o.Z == 554)
								{
									kidOnBottom = true;
								}
							}
						}

					}
				}
			}
			string oldState = blanket.Object.State.Copy();
			if(!kidOnTop && !kidOnBottom)
			{
				blanket.Object.State = "";
			}
			else if(kidOnTop && !kidOnBottom)
			{
				blanket.Object.State = "top";
			}
			else if(kidOnTop && kidOnBottom)
			{
				blanket.Object.State = "both";
			}
			else if(!kidOnTop && kidOnBottom)
			{
				blanket.Object.State = "bottom";
			}

			// Image, stored "mask" name and layer mask are rebuilt only when State changes, not on
			// every call.
			if(oldState.IsEqualToString(blanket.Object.State)) return;

			blanket.UpdateImage();
			view.Object.StringValue ("mask", blanket.Object.CurrentImageFile());

			// blanket image as mask
			DHImage image = DHImage.ImageNamed(blanket.Object.CurrentImageFile());
			// The blanket's current image becomes the parent layer's mask, placed at the origin
			// and sized to the image, so the parent shows only where the blanket picture has
			// content.
			DHLayer mask = new DHLayer();
			mask.Frame = CGRect.Make(0, 0, image.Size.Width, image.Size.Height);
			mask.Contents = image.CGImage;
			view.Layer.Mask = mask;

		}

		/// <summary>
		/// Same sleeper detection and four States as Blanket, but only the blanket image is
		/// refreshed. No mask is built.
		/// </summary>
		public static void Parents_blanket(ObjectView view)
		{
			if(view.Subviews.Count == 0) return;


			var blanket = (ObjectView)view.Subviews[0];
			if(blanket == null) return;

			bool kidOnTop = false;
			bool kidOnBottom = false;

			foreach(var o in blanket.Object.Room.Objects)
			{
				if(o.IsType("person"))
				{
					if(!o.Moving)
					{
						if(o.Position_state.IsEqualToString("sleep"))
						{
							if(o.Vector_y == 0)
							{
								if(o.Z == 489)
								{
									kidOnTop = true;
								}
								if(o.Z == 554)
								{
									kidOnBottom = true;
								}
							}
						}
					}
				}
			}
			string oldState = blanket.Object.State.Copy();
			if(!kidOnTop && !kidOnBottom)
			{
				blanket.Object.State = "";
			}
			else if(kidOnTop && !kidOnBottom)
			{
				blanket.Object.State = "top";
			}
			else if(kidOnTop && kidOnBottom)
			{
				blanket.Object.State = "both";
			}
			else if(!kidOnTop && kidOnBottom)
			{
				blanket.Object.State = "bottom";
			}

			if(oldState.IsEqualToString(blanket.Object.State)) return;

			blanket.UpdateImage();

		}
		/// <summary>
		/// Sleeper places here are Z 585 and 586, and either one gives State "full".
		/// </summary>
		public static void Blanket_nextdoor(ObjectView view)
		{
			if(view.Subviews.Count == 0) return;


			var blanket = (ObjectView)view.Subviews[0];
			if(blanket == null) return;

			bool kidOnTop = false;
			bool kidOnBottom = false;

			foreach(var o in blanket.Object.Room.Objects)
			{
				if(o.IsType("person"))
				{
					if(!o.Moving)
					{
						if(o.Position_state.IsEqualToString("sleep"))
						{
							if(o.Vector_y == 0)
							{
								if(o.Z == 585)
								{
									kidOnTop = true;
								}
								if(o.Z == 586)
								{
									kidOnBottom = true;
								}
							}
						}
					}
				}
			}
			string oldState = blanket.Object.State.Copy();
			if(!kidOnTop && !kidOnBottom)
			{
				blanket.Object.State = "";
			}
			else
			{
				blanket.Object.State = "full";
			}
			// ScaleY is set on every call, before the State-change check, so it always follows the
			// sleepers: 0.8 when only the bottom place is used, otherwise 1.
			if(kidOnBottom && !kidOnTop)
			{
				view.ScaleY = 0.8f;
			}
			else
			{
				view.ScaleY = 1f;
			}



			if(oldState.IsEqualToString(blanket.Object.State)) return;

			blanket.UpdateImage();

		}

		/// <summary>
		/// The three MPC blanket handlers share MPC_blanket unchanged.
		/// </summary>
		public static void MPC_blanket_nextdoor(ObjectView view)
		{
			MPC_blanket(view);
		}

		public static void MPC_blanket_top_bunk(ObjectView view)
		{
			MPC_blanket(view);
		}

		public static void MPC_blanket_bottom_bunk(ObjectView view)
		{
			MPC_blanket(view);
		}

		/// <summary>
		/// Does not look at sleepers. It follows whatever image the blanket currently shows and
		/// rebuilds the parent's mask only when that file name differs from the one stored in
		/// "lastmask".
		/// </summary>
		public static void MPC_blanket(ObjectView view)
		{
			if(view.Subviews.Count == 0) return;

			var blanket = (ObjectView)view.Subviews[0];
			if(blanket == null) return;

			string lastmask = view.Object.String("lastmask");
			string thismask = blanket.Object.CurrentImageFile();
			if(lastmask.IsEqualToString(thismask)) return;

			// The name is stored before the mask is built, so the same image is not reloaded on
			// later calls.
			view.Object.StringValue ("lastmask", thismask);

			// sheet image as mask
			DHImage image = DHImage.ImageNamed(thismask);
			DHLayer mask = new DHLayer();
			mask.Frame = CGRect.Make(0, 0, image.Size.Width, image.Size.Height);
			mask.Contents = image.CGImage;
			view.Layer.Mask = mask;

		}

		/// <summary>
		/// Places are Z 479 (top) and 480 (bottom). State depends only on the top place: "full"
		/// when it is used, "" otherwise.
		/// </summary>
		public static void Blanket_bottom_bunk(ObjectView view)
		{
			if(view.Subviews.Count == 0) return;


			var blanket = (ObjectView)view.Subviews[0];
			if(blanket == null) return;

			bool kidOnTop = false;
			bool kidOnBottom = false;


			foreach(var o in blanket.Object.Room.Objects)
			{
				if(o.IsType("person"))
				{
					if(!o.Moving)
					{
						if(o.Position_state.IsEqualToString("sleep"))
						{
							if(o.Vector_y == 0)
							{
								if(o.Z == 479)
								{
									kidOnTop = true;
								}
								if(o.Z == 480)
								{
									kidOnBottom = true;
								}
							}
						}
					}
				}
			}
			string oldState = blanket.Object.State.Copy();
			if(!kidOnTop)
			{
				blanket.Object.State = "";
			}
			else
			{
				blanket.Object.State = "full";
			}
			// With only the bottom place used the view is stretched to 1.14 in Y, otherwise 1.
			// This is set on every call.
			if(kidOnBottom && !kidOnTop)
			{
				view.ScaleY = 1.14f;
			}
			else
			{
				view.ScaleY = 1f;
			}




			if(oldState.IsEqualToString(blanket.Object.State)) return;

			blanket.UpdateImage();
			view.Object.StringValue ("mask", blanket.Object.CurrentImageFile());

			// blanket image as mask
			DHImage image = DHImage.ImageNamed(blanket.Object.CurrentImageFile());
			DHLayer mask = new DHLayer();
			mask.Frame = CGRect.Make(0, 0, image.Size.Width, image.Size.Height);
			mask.Contents = image.CGImage;
			view.Layer.Mask = mask;

		}

		/// <summary>
		/// Ignored while the sound is already playing, so repeated taps don't restart it. When
		/// DeviceType is 0 it returns after starting the tune, so neither the shake nor Bother_dog
		/// runs.
		/// </summary>
		public static void Alarm(ObjectView objectView)
		{
			if(objectView.SoundPlaying) return;

			// starting the tune
			objectView.PlaySound();

			if(DHHouse.DeviceType() == 0) return;

			// Shakes by swinging to -18 degrees in 0.1 s repeated 40 times. The completion block
			// then eases back to 0 after a 0.1 s delay.
			DHView.Animate(0.1, 0, UIViewAnimationOption.CurveEaseIn | UIViewAnimationOption.Repeat | UIViewAnimationOption.AllowUserInteraction, () => {
				DHView.SetAnimationRepeatCount(40);
				objectView.Rotation = -18;
			}, (bool finished) => {
				DHView.Animate(0.1, 0.1, UIViewAnimationOption.CurveEaseOut | UIViewAnimationOption.AllowUserInteraction, () => {
					objectView.Rotation = 0;
				}, (bool f) => {});
			});

			Bother_dog(objectView);
		}

		/// <summary>
		/// Per-frame drift for a bubble. It pops when its "until" time has passed or it leaves the
		/// 1024×768 area. Horizontal edges use half the width and vertical edges use an eighth of
		/// the height.
		/// </summary>
		public static void Blowbubble(ObjectView objectView)
		{
			if(objectView.Object.Bool("popped")) return;



			DHObject o = objectView.Object;

			if((DateTime)o.ObjectValue("until").ToObject() < DateTime.Now)
			{
				Bubblepop(objectView);
			}
			if( o.Center.X + (o.Width/2.0f) > 1024)
			{
				Bubblepop(objectView);
			}
			if( o.Center.X < (o.Width/2.0f))
			{
				Bubblepop(objectView);
			}
			if( o.Center.Y + (o.Height/8.0f) > 768)
			{
				Bubblepop(objectView);
			}
			if( o.Center.Y + (o.Height/8.0f) < 0)
			{
				Bubblepop(objectView);
			}
			// Bubblepop may have run above. It sets "popped", so this check stops the move.
			if(objectView.Object.Bool("popped")) return;

			// Velocity is damped by 0.95 and jittered. The x jitter spans −0.2 to 0.295, averaging
			// 0.0475. The y jitter spans −0.22 to 0.275, averaging 0.0275.
			o.Vector_x *= 0.95f;
			o.Vector_x += ((Utils.arc4random() % 100)/200.0f) - 0.2f;
			o.Vector_y *= 0.95f;
			o.Vector_y += ((Utils.arc4random() % 100)/200.0f) - 0.22f;
			objectView.Scale = o.Value("scale");

			o.Center = new CCPoint(o.Center.X + o.Vector_x, o.Center.Y + o.Vector_y);
			// Depth is Z times 200, the same layer scale the rope code uses.
			objectView.Layer.ZPosition = (int)(o.Z * 200);
			objectView.Center = o.Center;
		}

		/// <summary>
		/// The "popped" flag makes this run once even when several exit checks fire in the same
		/// frame.
		/// </summary>
		public static void Bubblepop(ObjectView objectView)
		{
			if(objectView.Object.Bool ("popped") == true) return;

			objectView.Object.BoolValue ("popped", true);
			// A 0.05 s burst to 1.6 scale and half alpha. After it, the object is removed from the
			// room and the view from its parent.
			DHView.Animate(0.05, 0, UIViewAnimationOption.AllowUserInteraction, () => {
				objectView.Scale = 1.6f;
				objectView.Alpha = 0.5f;
			}, (bool finished) => {
				objectView.Object.Room.RemoveObject(objectView.Object);
				objectView.RemoveFromSuperview ();
			});

			FISound sound = objectView.RoomView.PlaySoundMustFinish("pop", true);
			// Bubbles that time out pop quietly at gain 0.3 with a random pitch from 0.5 to 1.48.
			// Popped bubbles use full gain and pitch 1.
			if((DateTime)objectView.Object.ObjectValue("until").ToObject() < DateTime.Now)
			{
				sound.Gain = 0.3f;
				sound.Pitch = 0.5f + (Utils.arc4random() % 50)/50f;
			}
			else{
				sound.Gain = 1f;
				sound.Pitch = 1;
			}
		}

		/// <summary>
		/// Skipped when DeviceType is 0. "wason" keeps the last seen "on" value so the switch-off
		/// edge is caught once. On that call State is cleared and two smoke puffs are made with
		/// half their vertical speed.
		/// </summary>
		public static void Candle(ObjectView candle)
		{
			if(DHHouse.DeviceType () == 0) return;

			bool wasOn = candle.Object.Bool("wason");
			bool on = candle.Object.Bool("on");
			if(wasOn != on)
			{
				candle.Object.BoolValue("wason", on);
			}

			if(wasOn && !on)
			{
				candle.Object.State = "";
				candle.UpdateImage();
				DHObject p = CreateSmokePuff(candle);
				p.Vector_y /= 2;
				p = CreateSmokePuff(candle);
				p.Vector_y /= 2;
			}


			if( ! on ) return;

			// While lit, the candle heats things and cycles frames 1 to 4. A new, different frame
			// is picked every 6 calls.
			Heat(candle);

			if( candle.Object.Value("frameselapsed") < 1 )
			{
				// pick a new frame
				int frame = (int)candle.Object.Value("frame");
				int newFrame = Utils.arc4random() % 4 + 1;
				while(newFrame == frame)
				{
					newFrame = Utils.arc4random() % 4 + 1;
				}
				candle.Object.ValueValue("frame", newFrame);
				candle.Object.ValueValue("frameselapsed", 5);
			}
			else
			{
				// decrement frameselapsed and return, leaving the frame the same
				candle.Object.ValueValue("frameselapsed", candle.Object.Value("frameselapsed") - 1);
				return;
			}
			candle.Object.State = "" + candle.Object.Value("frame");
			candle.UpdateImage();

		}

		/// <summary>
		/// Flips "on" and, when the candle is held, copies the new value onto the holder.
		/// </summary>
		public static void Candle_toggle(ObjectView candle)
		{
			candle.Object.BoolValue("on", !candle.Object.Bool("on"));
			if(candle.Object.Held)
			{
				candle.Object.Held_by.BoolValue( "on", candle.Object.Bool("on") );
			}
		}

		/// <summary>
		/// Sound first, then physics. While the sound plays, a thud is played when the door was
		/// moving last call and has now stopped with its left edge exactly at "maxx" or "minx".
		/// Gain then follows speed, |vx|/3, and the sound stops under 0.05 once Moving is false.
		/// </summary>
		public static void SlidingDoor(ObjectView objectView)
		{
			DHObject o = objectView.Object;

			if(objectView.SoundPlaying == true)
			{
				FISound s = objectView.PlaySound();
				if(o.Moving && s.Gain > 0 && o.Value("last_vector") > 0 && o.Vector_x == 0)
				{
					if(o.Center.X - (o.Width / 2) == o.Value("maxx") || o.Center.X - (o.Width / 2) == o.Value("minx"))
					{
						FISound s2 = objectView.RoomView.PlaySoundMustFinish("door_thud", false);
						s2.Gain = s.Gain;
					}

				}

				s.Gain = Math.Abs(o.Vector_x) / 3;
				if(s.Gain < 0.05 && !o.Moving)
				{
					s.Stop();
				}
			}
			else if(o.Moving && (o.Center.X != o.Value("last_x")))
			{
				objectView.PlaySound();
			}

			// Speed and x are recorded for the checks on the next call.
			o.ValueValue ("last_vector", Math.Abs(o.Vector_x));
			o.ValueValue ("last_x", o.Center.X);

			// The physics below runs only when Moving is false.
			if(o.Moving) return;


			double intervals = Animator.Interval() / (0.02); // we're used to 1/50 of a second ticks
			// Speed decays by 0.95 per 50 Hz tick and snaps to zero under 0.01.
			o.Vector_x = o.Vector_x * ((float)(Math.Pow(0.95, intervals)));

			if(Math.Abs(o.Vector_x) < 0.01)
			{
				o.Vector_x = 0;
			}

			// The left edge is kept within "minx" to "maxx". On overshoot the edge is put back on
			// the limit and the speed is reversed at 70%: 10 becomes −7.
			bool hitend = false;
			if(o.Center.X - (o.Width / 2) > o.Value("maxx"))
			{
				o.Vector_x = -o.Vector_x * 0.7f;
				o.Center = new CCPoint(o.Value("maxx") + (o.Width / 2), o.Center.Y);
				hitend = true;
			}
			else if(o.Center.X - (o.Width / 2) < o.Value("minx"))
			{
				o.Vector_x = -o.Vector_x * 0.7f;
				o.Center = new CCPoint(o.Value("minx") + (o.Width / 2), o.Center.Y);
				hitend = true;
			}

			if(hitend)
			{
				FISound s = objectView.RoomView.PlaySoundMustFinish("door_thud", false);
				// Thud loudness uses the already reduced speed: 7 gives gain 1.
				s.Gain = Math.Abs(o.Vector_x) / 7;

			}

			o.Center = new CCPoint(o.Center.X + o.Vector_x, o.Center.Y);
			objectView.Center = o.Center;
			objectView.Layer.ZPosition = (int) (o.Z * 200);

		}

		/// <summary>
		/// Every hat subview that isn't Moving is snapped so its center sits at the middle x and
		/// top y of the holder's "head" rect. Its Position_state is cleared. This runs on every
		/// call.
		/// </summary>
		public static void Hat_holder(ObjectView objectView)
		{
			if(objectView.Subviews.Count == 0) return;


			foreach(ObjectView hat in objectView.Subviews)
			{
				if(!hat.Object.Moving)
				{
					CGRect r = objectView.Object.GetRectForFetcher("head", false).CGRectValue();
					hat.Object.Center = new CCPoint((float) CGRect.GetMidX(r), (float) CGRect.GetMinY(r));
					hat.Center = hat.Object.Center;
					hat.Object.Position_state = "";
					hat.UpdateImage();
				}
			}
		}

		/// <summary>
		/// Flips darkness "on" and sets its State to "lights" or "". Lamps and "light" objects are
		/// left unchanged.
		/// </summary>
		public static void Bed_light(ObjectView objectView)
		{

			ObjectView darkness = objectView.RoomView.FindObjectViewWithName("darkness");

			darkness.Object.BoolValue ("on", !darkness.Object.Bool ("on"));

			if( darkness.Object.Bool("on") )
			{
				darkness.Object.State = "lights";
			}
			else
			{
				darkness.Object.State = "";
			}
			darkness.UpdateImage();
		}

		public static void Alarm_blink(ObjectView view)
		{
			// Millisecond / 100 gives 0 to 9, so the overlay shows for the first 500 ms of each
			// second.
			int counter = (DateTime.Now.Millisecond) / 100;
			CCSprite sprite = view.Overlaysprite;
			sprite.Visible = counter<5;
		}

		/// <summary>
		/// The first call creates and starts the beep. Later calls stop or resume that same player.
		/// Bother_dog runs every time.
		/// </summary>
		public static void Alarm_toggle(ObjectView view)
		{
			if(view.BackgroundSound == null)
			{
				view.PlayBackgroundSound("alarm-beep.wav");
			}
			else
			{
				if(view.BackgroundSound.IsPlaying)
				{
					view.BackgroundSound.Stop();
				}
				else
				{
					view.BackgroundSound.Play();
				}
			}

			Bother_dog(view);
		}

		public static void Hospital_alarm_toggle(ObjectView view)
		{
			// Stopping returns early, so Bother_dog runs only when the alarm starts.
			if(view.SoundPlaying)
			{
				view.StopSound();
				return;
			}
			else
			{
				view.PlaySound();
			}
			Bother_dog(view);
		}

		/// <summary>
		/// Moves the room's "blanket" view inside this view, against the right edge and centered
		/// vertically. The blanket handlers read the first subview as the blanket.
		/// </summary>
		public static void Blanket_init(ObjectView view)
		{
			ObjectView blanket = view.RoomView.FindObjectViewWithName("blanket");
			if(blanket == null)
				return;
			view.AddSubview(blanket);
			blanket.Center = new CCPoint(view.Bounds.Size.Width - (blanket.Frame.Size.Width/2), view.Bounds.Size.Height/2);
		}

		/// <summary>
		/// The buzz follows Moving. It stops when the shaver is still and starts at full volume
		/// when it moves with no buzz playing.
		/// </summary>
		public static void Shaver(ObjectView shaver)
		{
			if((shaver.BackgroundSound != null) && shaver.BackgroundSound.IsPlaying)
			{
				if(!shaver.Object.Moving)
				{
					shaver.BackgroundSound.Stop();
				}
			}
			else
			{
				if(shaver.Object.Moving)
				{
					AVAudioPlayer bggSound = shaver.PlayBackgroundSound("shaver-buzz.wav");
					bggSound.Volume = 1;
				}
			}
		}

		/// <summary>
		/// When off, the fire clears its State and stops its sound on every DeviceType. When on,
		/// nothing happens on DeviceType 0. Otherwise it calls PlayBackgroundSound at volume 0.47
		/// on each call and picks a new, different frame from 0 to 3 every 6 calls.
		/// </summary>
		public static void Fireplace(ObjectView fire)
		{
			if(! fire.Object.Bool ("on") )
			{
				fire.Object.State = "";
				fire.UpdateImage();
				fire.StopBackgroundSound();
				return;
			}
			if(DHHouse.DeviceType() == 0) return;

			fire.PlayBackgroundSound("fireplace.m4a");
			fire.BackgroundSound.Volume = 0.47f;
			fire.Hidden = false;

			if( fire.Object.Value("frameselapsed") < 1 )
			{
				// pick a new frame
				int frame = (int)fire.Object.Value("frame");
				int newFrame = Utils.arc4random() % 4;
				while(newFrame == frame)
				{
					newFrame = Utils.arc4random() % 4;
				}
				fire.Object.ValueValue("frame", newFrame);
				fire.Object.ValueValue("frameselapsed", 5);
			}
			else
			{
				// decrement frameselapsed and return, leaving the frame the same
				fire.Object.ValueValue("frameselapsed", fire.Object.Value("frameselapsed") - 1);
				return;
			}
			fire.Object.State = "" + fire.Object.Value("frame");
			fire.UpdateImage();
		}

		/// <summary>
		/// Fire and darkness are both flipped, then Lightswitch_back flips darkness back. The net
		/// result leaves darkness "on" unchanged but re-applies lamp alpha, "light" States and
		/// darkness State with the fire's new setting. With the lights off this switches darkness
		/// between "fire" and "".
		/// </summary>
		public static void Toggle_fireplace(ObjectView fireView)
		{
			fireView.Object.BoolValue ("on", !fireView.Object.Bool("on"));
			ObjectView darkness = fireView.RoomView.FindObjectViewWithName("darkness");
			darkness.Object.BoolValue ("on", !darkness.Object.Bool("on"));

			ObjectView lamp = fireView.RoomView.FindObjectViewWithName("lamp");
			Lightswitch_back(lamp);
		}

		public static void  Tv_switch(ObjectView s)
		{
			ObjectView tv = s.RoomView.FindObjectViewWithName("tv");

			tv.ToggleVideo();
			Tv(tv);
		}

		public static void Lightswitch_parents(ObjectView objectView)
		{
			ObjectView darkness = objectView.RoomView.FindObjectViewWithName("darkness");
			ObjectView lamp = objectView;
			darkness.Object.BoolValue ("on", !darkness.Object.Bool( "on"));

			if( darkness.Object.Bool ("on") )
			{
				darkness.Object.State = "lights";
				lamp.Object.State = "on";
			}
			else
			{
				darkness.Object.State = "";
				lamp.Object.State = "";
			}
			lamp.UpdateImage();
			darkness.UpdateImage();
			ObjectView lamp2;
			// Either lamp can be the switch. The partner is the other of "lamp" and "lamp2", and
			// it copies this lamp's State.
			if(lamp.Object.Name.IsEqualToString("lamp"))
			{
				lamp2 = lamp.RoomView.FindObjectViewWithName("lamp2");
			}
			else
			{
				lamp2 = lamp.RoomView.FindObjectViewWithName("lamp");
			}
			lamp2.Object.State = lamp.Object.State;
			lamp2.UpdateImage();

		}

		public static void Changemusic(ObjectView v)
		{
			int track = (int) v.Object.Value("track");
			// Tracks cycle 0→1→2→3→0. State is set after playback starts, so a track of 0 gives
			// "0".
			track = (track + 1) % 4;
			v.Object.ValueValue("track", track);

			Boysroommusic(v);

			v.Object.State = "" + track;
		}

		public static void Boysroommusic(ObjectView v)
		{
			string track;
			int trackv = (int) v.Object.Value("track");
			// Tracks 1 to 3 map to files. Any other value, including 0, plays silence.mp3.
			if(trackv == 1)
			{
				track = "Sunshine.mp3";
			}
			else if(trackv == 2)
			{
				track = "OctoBlues.mp3";
			}
			else if(trackv == 3)
			{
				track = "SomewhereSunny.mp3";
			}
			else
			{
				track = "silence.mp3";
			}
			// The stage's background sound is stopped before Ps_stores_background is given the
			// file, the "stores_ambience" object and the stage.
			DHObject store = DHHouse.GetObjectWithUID("stores_ambience");
			((StageView)v.RoomView.Superview).StopBackgroundSound();

			Ps_stores_background(track, store, (StageView) v.RoomView.Superview);
		}


		public static void Rope(ObjectView rope_start)
		{
			// The end body is found by the name stored in the start's "rope_end" value. Without it
			// nothing happens.
			ObjectView rope_end = rope_start.RoomView.FindObjectViewWithName(rope_start.Object.String("rope_end"));
			if(rope_end == null) return;


			// all b2 objects must be made within an update, because the box2d world won't let you mutate itself, apparently
			if(rope_end.B2Body == null)
			{
				// Bodies are built only once, while the end has no body. A false result skips this
				// call.
				if(!Rope_init(rope_start, rope_end))
				{
					return;
				}
			}

			if(rope_start.B2Body == null) return;

			// Later decides whether rope fixtures become sensors that pass through floors.
			bool clampToGround = false;


			bool noCollide = rope_start.Object.Bool("rope_no_collide");

			if(rope_start.Object.Held)
			{
				// the top of the rope isn't a free floater, it must be held here

				// we have to get the position of the thing holding the rope, the ropestart's superview

				// it must be inside the room we are considering
				CCPoint holderLocationInRoom = rope_start.RoomView.ConvertPointFromView(rope_start.Object.Center, rope_start.Superview);
				// Converts room points to metres with y flipped, because room y grows downward and
				// Box2D y grows upward. On a room 768 tall, a point at y 700 is 68 points up,
				// divided by PointsPerMetre.
				float x = holderLocationInRoom.X / RoomView.PointsPerMetre;
				float y = (rope_end.Object.Room.Height - holderLocationInRoom.Y) / RoomView.PointsPerMetre;
				b2Vec2 vec = new b2Vec2(x, y);
				// Teleports the top body onto its holder each frame, using the rotation of the
				// holder's own superview: view degrees clockwise, Box2D radians anticlockwise.
				rope_start.B2Body.SetTransform(vec, (float)((-rope_start.Superview.Superview.Rotation / 180d) * 3.141592653589793));
			}

			// A held end that isn't Moving goes this way.
			if(rope_end.Object.Held && !rope_end.Object.Moving) // rope end is held
			{

				if(rope_end.Object.Held_by?.Held_by?.IsType("car seat") == true)
				{
					// held-by mouse joints don't work in the car, so the rope end is dropped
					((ObjectView)rope_end.Superview).Drop(rope_end);
					return;
				}

				clampToGround = true;

				// if it's being dragged, then we update the mouse joint to the current position

				CCPoint ropeEndHolderLocationInRoom = rope_end.RoomView.ConvertPointFromView(rope_end.Object.Center, rope_end.Superview);

				// The end is pulled by a mouse joint stored as "mousejoint". Its target is moved
				// to the holder's point and its force raised to at least 300 so it follows firmly.
				b2MouseJoint m = (b2MouseJoint)rope_end.Object.TempObject("mousejoint");
				if(m != null)
				{
					float x = ropeEndHolderLocationInRoom.X / RoomView.PointsPerMetre;
					float y = (rope_end.Object.Room.Height - ropeEndHolderLocationInRoom.Y) / RoomView.PointsPerMetre;
					b2Vec2 vec = new b2Vec2(x, y);
					m.SetTarget(vec);
					if(m.GetMaxForce() < 300)
					{
						m.SetMaxForce(300);
					}
				}


				rope_end.B2Body.SetFixedRotation(true);

				// The angle comes from the holder's "rope_angle" in degrees: 90 becomes π/2.
				rope_end.B2Body.SetTransform(rope_end.B2Body.Position, (float)((rope_end.Object.Held_by.Value("rope_angle") / 180d) * 3.141592653589793));

				if(!(rope_start.Object.Bool("dont_detach_rope")))
				{
					// stress and detatch
					b2JointEdge jointEdge = rope_start.B2Body.JointList;
					if(!(jointEdge.Joint is b2RevoluteJoint))
					{
						jointEdge = jointEdge.Next;
					}
					b2Vec2 force = ((b2RevoluteJoint)jointEdge.Joint).GetReactionForce(1);
					float forceSquared = force.LengthSquared;
					float countervar = rope_end.Object.Value("stress_framecount");
					float fms = rope_end.Object.Value("fms");
					// This frame's squared force plus last frame's ("fms"). Over 20 the counter
					// rises by one. Calls 6 to 30 play the stretch sound. At 31 the sound stops,
					// the end is dropped and the counter resets. Calmer frames lower it by 2,
					// floored at 0.
					float wholeForce = fms + forceSquared;
					if(wholeForce > 20)
					{
						countervar += 1;
						if(countervar > 5 && countervar <= 30)
						{
							rope_end.RoomView.PlaySoundMustFinish("stretch", true);
						}

						if(countervar > 30)
						{
							rope_end.RoomView.StopSound("stretch");
							((ObjectView)rope_end.Superview).Drop(rope_end);

							countervar = 0;
						}
					}
					else
					{
						countervar -= 2;
						if(countervar < 0)
						{
							countervar = 0;
							rope_end.RoomView.StopSound("stretch");
						}

					}
					rope_end.Object.ValueValue ("fms", forceSquared);
					rope_end.Object.ValueValue ("stress_framecount", countervar);
				}

				/* correct for holder resize */
				if(!rope_end.Object.Bool ("ropescale"))
				{
					// Cancels the holder's scale: a holder at scale 2 gives the end 0.5, so its
					// size on screen stays the same.
					rope_end.Scale = 1/rope_end.Superview.Scale;
				}



			}//held
			else if(rope_end.Object.Moving || noCollide) // rope end is not being dragged or held
			{
				clampToGround = true;
			}
			else //rope end fell back
			{
				// When the end is released, the joint's force goes to 0 and rotation is freed. If
				// the end's center lies below "ground" (larger y), the joint pulls it with force
				// 60 toward a point 100 points above ground, and fixtures become sensors.
				b2MouseJoint m = (b2MouseJoint)rope_end.Object.TempObject("mousejoint");
				m.SetMaxForce(0);

				rope_end.B2Body.SetFixedRotation(false);

				CCPoint bottomLocationInRoom = rope_end.RoomView.ConvertPointFromView(rope_end.Center, rope_end.Superview);
				if(bottomLocationInRoom.Y > rope_end.Object.Value ("ground"))
				{
					clampToGround = true;

					float x = bottomLocationInRoom.X / RoomView.PointsPerMetre;
					float y = (rope_end.Object.Room.Height - (rope_end.Object.Value ("ground") -100)) / RoomView.PointsPerMetre;
					b2Vec2 vec = new b2Vec2(x, y);
					m.SetTarget(vec);
					m.SetMaxForce(60);


				}
			}



			rope_end.B2Body.SetType(b2BodyType.b2_dynamicBody);
			// clamp the rope to the ground (to stop it clipping through floors)
			ObjectView v = rope_start;
			int rzpos = 1;
			float zpos = 0;
			float ground = rope_end.Object.Value("ground");
			while(v != null )
			{
				DHObject vobject = v.Object;
				for (b2Fixture f = v.B2Body.FixtureList; f != null; f = f.Next)
				{
					if((v != rope_start) || !noCollide)
					{
						// Segments pass through everything when clamping. Otherwise only segments
						// whose center is below ground do. With no-collide, the top body is a
						// sensor only while the end is held, by anything but a "balloon holder" or
						// with the start above y 1.
						f.IsSensor = clampToGround;
						if(!clampToGround)
						{
							if(v.Center.Y > ground)
							{
								f.IsSensor = true;
							}
						}
					}
					else
					{
						f.IsSensor = (rope_end.Object.Held && (!rope_end.Object.Held_by.IsType("balloon holder") || (rope_start.Object.Center.Y < 1)));
					}
				}
				if(v != rope_start)
				{
					// The depth is worked out once, from the first segment after the start, and
					// reused for the rest. A held end sits 5 behind its holder, or 5 in front with
					// "rope_in_front". A Moving end gives 1050, otherwise the start's Z is used,
					// clamped by "minz" and, when positive, "maxz".
					if(zpos == 0)
					{
						if(rope_end.Object.Held)
						{
							zpos = rope_end.Object.Z - 5;
							if(rope_end.Object.Held_by.Bool ("rope_in_front") || rope_start.Object.Bool ("rope_in_front"))
							{
								zpos = rope_end.Object.Z + 5;
								if(rope_end.Object.Held_by.Moving)
								{
									zpos = rope_end.Superview.Layer.ZPosition / 200 + 1;
								}
							}

						}
						else if(rope_end.Object.Moving)
						{
							zpos = 1050; // float on top of everything
						}
						else
						{
							zpos = rope_start.Object.Z;
						}
						float minz = rope_start.Object.Value ("minz");
						float maxz = rope_start.Object.Value ("maxz");
						if(zpos < minz)
						{
							zpos = minz;
						}
						if(maxz > 0 && zpos > maxz)
						{
							zpos = maxz;
						}
					}
					vobject.Z = zpos;
					if((v == rope_end) && rope_end.Object.Moving)
					{
						vobject.Z = 1050;
					}

				}

				// Adding a running count keeps segments stacked in chain order: at Z 3, segments
				// get 601, 602 and so on.
				v.Layer.ZPosition = (int)((200 * vobject.Z) + rzpos);
				rzpos++;

				if(v == rope_start)
				{
					v.Layer.ZPosition += 150; // rope is always above scenery so it looks like things are roped down onto it.
				}
				var jointEdge = v.B2Body.JointList;
				ObjectView next = null;
				// The next segment is body A of the first joint on this body. The walk ends when
				// that body is the current one, so the chain is expected to be joined with each
				// following segment as body A.
				while(next == null && (jointEdge.Joint != null))
				{
					next = (ObjectView)jointEdge.Joint.GetBodyA().UserData;
					jointEdge = jointEdge.Next;
				}
				if(next != v)
				{
					v = next;
				}
				else
				{
					v = null;
				}


			}
		}

		/// <summary>
		/// The owner is looked up by the UID in "ropeowner". The rope is destroyed once that owner
		/// is in a different room from the rope.
		/// </summary>
		public static void Clearrope(ObjectView rope)
		{
			string owner = rope.Object.StringValue("ropeowner");
			DHObject ropeowner = DHHouse.GetObjectWithUID(owner);
			if(ropeowner.Room != rope.Object.Room)
			{
				// we're back, destroy this rope.
				rope.Destroy();
			}

		}


	}
}
