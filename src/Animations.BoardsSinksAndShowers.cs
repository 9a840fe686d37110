/*
 * Per-frame and setup handlers for room objects: smoke, blackboards, an oscilloscope, background
 * music, sink, shower and tank particle emitters, a spinning globe, classroom darkness driven by
 * window blinds, a swing, a car, a fuel intake and car engine sound. Handlers keep their state in
 * each object's keyed store (NumberValue, BoolValue, ValueValue, ObjectValue, TempObject). An init
 * handler saves views, boards or emitters there or as subviews, and the matching update or toggle
 * handler reads them back later. So the init must run first: MPC_board_update reads Subviews[0],
 * Globe reads the "texture" view and Blinds looks for the slat with ZPosition 0. Sink and Shower
 * flip an emitter and save "on", which Sinkinit and Showerinit read to restore it.
 */
using System;
using System.Collections.Generic;
using Box2D.Dynamics.Joints;
using CocosSharp;
using ExtensionMethods;

namespace BriroVia
{
		partial class Animations
		{
				#region general


				// put some smoke (or whatever) images on top of each other for a far away effect
		public static void Smoke(ObjectView smoke)
		{
			DHObject me=smoke.Object;
			// A true "steam" flag makes the puff grow at half speed (0.01), fade at a third of the
			// speed (0.001) and caps its alpha at 0.1 instead of 0.6.
			bool decreaseAlpha=smoke.Object.BoolValue("steam");
			// A puff whose alpha has dropped below 0.001 is destroyed.
			if(smoke.Alpha<0.001)
			{
				smoke.Destroy();
			}
			// From the 0.6 cap a normal puff loses 0.003 per call and fades out in about 200
			// calls. A steam puff, capped at 0.1, fades out in about 100 calls at 0.001.
			if(smoke.Alpha>0.6f)
			{
				smoke.Alpha=0.6f;
			}
			if(smoke.Alpha>0.1f && decreaseAlpha)
			{
				smoke.Alpha=0.1f;
			}
			smoke.Scale+=decreaseAlpha?0.01f:0.02f;
			// Rotation grows with frame time, so it turns at the same speed at any frame rate: an
			// interval of 0.02 s adds 2 degrees.
			smoke.Rotation+=(float)(Animator.Interval()/0.01);
			smoke.Alpha-=decreaseAlpha?0.001f:0.003f;

			me.Center=new CCPoint(me.Center.X+me.Vector_x,me.Center.Y+me.Vector_y);
			// The model's Z, times 200 and cut to an int, sets the draw order: Z 0.5 gives 100.
			smoke.Layer.ZPosition=(int)(me.Z*200);
			smoke.Center=me.Center;

		}


		// create a blackboard image to be drawn into
		public static void Blackboard_init(ObjectView board)
		{
			// Runs for i = 1 to 3 and stops the "chalk1" to "chalk3" sounds through the sound
			// objects PlaySoundMustFinish returns.
			for(int i=1;i<4;i++)
			{
				string chalk="chalk"+i;
				board.RoomView.PlaySoundMustFinish(chalk).Stop();
			}
			
			// Reuses the blackboard saved on the object under "board", so earlier drawing is kept.
			// Otherwise it makes one the size of the object and saves it for MPC_board_update to
			// read.
			DHBlackboard blackboard=(DHBlackboard)board.Object.ObjectValue("board").ToObject();
			if(blackboard==null)
			{
				blackboard=new DHBlackboard((int)board.Object.Width,(int)board.Object.Height);
				board.Object.ObjectValue("board",blackboard);
			}
			
			DHView view=new DHView(board.Bounds);
			board.AddSubview(view);
			view.ScaleY=-1;
			view.Layer.Contents=blackboard.CGImageRef();
			board.AnchorPoint=board.AnchorPoint;
			// This overwrites the -1 set above. The final ScaleY is -0.5 with ScaleX 0.5, so the
			// image shows flipped vertically at half size on both axes.
			view.ScaleY=-0.5f;
			view.ScaleX=0.5f;
			// Blending with ONE and ONE_MINUS_SRC_COLOR gives src + dst·(1 − src), so the chalk
			// image only lightens what lies under it.
			view.Layer.sprite.BlendFunc=new CCBlendFunc(CCOGLES.GL_ONE,CCOGLES.GL_ONE_MINUS_SRC_COLOR);

		}

		/// <summary>
		/// Does nothing on each frame; MPC_board_update refreshes the board image.
		/// </summary>
		public static void Board_update(ObjectView board)
		{
			
		}

			
		// update the board image to be drawn into
		public static void MPC_board_update(ObjectView board)
		{
			// Needs the "board" saved by Blackboard_init and takes Subviews[0] to be the view that
			// Blackboard_init added.
			DHBlackboard blackboard=(DHBlackboard)board.Object.ObjectValue("board").ToObject();

			// The image is rebuilt and reassigned only when the blackboard says it is Dirty, not
			// on every frame.
			if( blackboard.Dirty )
			{
				DHView view=board.Subviews[0];
				view.Layer.Contents=blackboard.CGImageRef();
			}
		}
		
		// oscilloscope
		public static void Init_oscilloscope(ObjectView view)
		{
			// Sets up the microphone on the shared house once, the first time MicData is still
			// null; Oscilloscope reads the samples from it.
			if(DHHouse.SharedDHHouse().MicData == null)
				DHHouse.SharedDHHouse().SetupMicDevice();
			DHBlackboard blackboard=(DHBlackboard)view.Object.ObjectValue("board").ToObject();
			if(blackboard==null)
			{
			// 250×200 fits the trace drawn in Oscilloscope: x runs from 0 to 247.5 in steps of
			// 2.5, and y is centred on 100.
			blackboard=new DHBlackboard(250,200);
			blackboard.NoMPC=true;
			view.Object.ObjectValue("board",blackboard);
			}
			
			DHView board=new DHView(CGRect.Make(0,0,250,200));
			view.AddSubview(board);
			// At scale 0.13 the 250×200 board shows as about 32.5×26 points.
			board.Scale=0.13f;
			board.Center=new CCPoint(43,37);
			board.Rotation=5;
			board.Alpha=0.5f;
			view.AnchorPoint=view.AnchorPoint;
			board.Layer.sprite.BlendFunc=new CCBlendFunc(CCOGLES.GL_ONE,CCOGLES.GL_ONE_MINUS_SRC_COLOR);

				
		}
		
		// oscilloscope
		public static void MPC_oscilloscope(ObjectView view)
		{
			// Same drawing as the per-frame handler.
			Oscilloscope(view);
		}

		// oscilloscope
		public static void Oscilloscope(ObjectView view)
		{

			// "now" is a countdown that skips three calls in every four. It is set to 3, then
			// counts down through 2, 1 and 0, and the trace is only redrawn on the call that finds
			// 0.
			int now=(int)view.Object.NumberValue("now");
			if(now>0)
			{
				view.Object.NumberValue("now",now-1);
				return;
			}
			view.Object.NumberValue("now",3);

			DHHouse house=DHHouse.SharedDHHouse();
			int skip=1;
			
			DHBlackboard board=(DHBlackboard)view.Object.ObjectValue("board");
			board.Clear();
			// The first segment runs from (0,100) to the first sample, because lastPoint takes
			// thisPoint before each DrawSimple.
			CCPoint lastPoint=new CCPoint(0,0);
			CCPoint thisPoint=new CCPoint(0,100);
			int phase=0;
			// While sound plays, the current millisecond times 0.025 (0 to 24) shifts the sine
			// wave, so it seems to move.
			if(view.SoundPlaying)
				phase=(int)(DateTime.Now.Millisecond*0.025);
			// arc4random%100 is 0–99, so this scale is 0 to 1.98 in steps of 0.02. It is picked
			// once for each redraw and sets the size of the noise.
			double sign=((Utils.arc4random()%100)/50.0);
			for(int i=0;i<100;i+=skip)
			{
				float y;
				if(view.SoundPlaying)
				{
					// A sine of i/2 radians with amplitude 30 around y = 100, so the points stay
					// between 70 and 130.
					y=(float)Math.Sin(i/2.0+phase);
					lastPoint=thisPoint;
					thisPoint=new CCPoint(i*2.5f,y*30+100);

				}
				else
				{
					if(house.MicData!=null)
						y=house.MicData[i*house.MicSamples*house.MicChannels/100];
					else
						y=(float)((((Utils.arc4random()%100)/1000.0-0.05))*sign);
					// A loud background level shrinks the trace: a level of 0.5 divides y by 5.
					// Levels of 0.1 or less leave it as it is.
					if(house.MicBackgroundLevel>0.1)
						y/=house.MicBackgroundLevel*10;

					lastPoint=thisPoint;
					// Mic or noise values are drawn at gain 200 around y = 100.
					thisPoint=new CCPoint(i*2.5f,y*200+100);
				}
				board.DrawSimple(lastPoint.X,lastPoint.Y,thisPoint.X,thisPoint.Y);
			}
			
			// re-apply the image
			view.Subviews[0].Layer.Contents=board.CGImageRef();
		}
		#endregion

		#region specific

		// simple background sound animation
		public static void Housemusic(ObjectView v)
		{
			// The "stereo" object's "playing" flag decides whether its mp3 is passed to the store
			// ambience or the stage's background sound is stopped.
			DHObject sound=DHHouse.GetObjectWithUID("stereo");
			if(sound.BoolValue("playing"))
			{
				DHObject  store=DHHouse.GetObjectWithUID("stores_ambience");
				Ps_stores_background(sound.StringValue("mp3"),store,(StageView)v.RoomView.superview);
			}
			else
				((StageView)v.RoomView.superview).StopBackgroundSound();
			
		}
		
		// simple background sound animation
		public static void Ps_stores_background(String bg, DHObject obj, StageView stage)
		{
			// Saves the track name on the store object and then plays it looped on the stage.
			obj.StringValue("mp3",bg);
			stage.PlayBackgroundSound(bg,true);
		}

		
		// set the sound the store is tuned to, quite hacky
		public static void Roomsound(ObjectView v)
		{
			// Does nothing when there is no "stores_ambience" object; otherwise it plays this
			// object's "roomsound".
			DHObject store=DHHouse.GetObjectWithUID("stores_ambience");
			if(store!=null)
				Ps_stores_background(v.Object.StringValue("roomsound"),store,(StageView)v.RoomView.superview);
		}

		// do something on load
		public static void Sinkinit(ObjectView view)
		{
			ObjectView fuc=view;
			// On device type 0 the sink never gets an emitter, so Sink later finds none and
			// returns.
			if(DHHouse.DeviceType()==0)
			{
                return;
			}

			ParticleEmitter em=null;
			// Looks for an existing emitter (the last one found wins), so calling init again adds
			// no second emitter.
			foreach(DHView sub in fuc.Subviews)
			{
				if(sub is ParticleEmitter)
					em=(ParticleEmitter)sub;
			}
			if(em==null)
			{
				// add emitter for sink
				em=new ParticleEmitter(CGRect.Make(26,23,50,view.Object.Height));

				// The emitter area starts at (26,23), is 50 wide and as tall as the object.
				fuc.AddSubview(em);
				if(DHHouse.DeviceType()==0)
					em.StartAtParticle(new CCPoint(10,10),typeof(SinkParticle),3,0.3f,"water.wav");
				else
                    em.StartAtParticle(new CCPoint(10, 10), typeof(SinkParticle), 10, 1.0f, "water.wav");


			}
			// Restores the "on" state that Sink saved.
			if(fuc.Object.BoolValue("on"))
				em.Start();
			else
				em.Stop();
			
		}

		public static void Sink(ObjectView view)
		{
			// Toggle for the sink; with no emitter (device type 0) it does nothing.
			ParticleEmitter em=null;
			ObjectView fuc=view;
			foreach(DHView sub in fuc.Subviews)
			{
				if(sub is ParticleEmitter)
					em=(ParticleEmitter)sub;
			}
			if(em==null)
				return;

			// Flips the emitter and saves the new state in "on" so Sinkinit can restore it. The
			// squeak plays only when the water is turned on.
			if(!em.Stopped())
			{
				em.Stop();
				fuc.Object.BoolValue("on",false);
			}
			else
			{
				fuc.Object.BoolValue("on",true);
				em.Start();
				view.RoomView.PlaySoundMustFinish("tap-squeak");

			}

		}
	
		//the earth
		public static void Globe_init(ObjectView objectView)
		{
			// Puts the named "map texture" view into a mask view the size of the globe, saves it
			// as the "texture" temp object for Globe and MPC_globe, sets "offset" to 0 and tilts
			// the mask by −20 degrees.
			DHObject obj=objectView.Object;
			
			DHView mask=new DHView(objectView.Bounds);
			objectView.AddSubview(mask);
			ObjectView texture=objectView.RoomView.FindObjectViewWithName("map texture");
			// Starts the texture half its width to the left of the mask's origin.
			texture.Center=new CCPoint(-texture.Object.Width/2,(texture.Object.Height/2));
			mask.AddSubview(texture);
			obj.TempObject("texture", texture);
			
			obj.ValueValue("offset",0);
			mask.Rotation=-20;
			
		}

		public static void MPC_globe(ObjectView objectView)
		{
			// With fewer than 3 subviews the globe is set up again before the texture is read.
			if( objectView.Subviews.Count < 3 )
				Globe_init( objectView );
			
			DHObject obj=objectView.Object;
			ObjectView texture=(ObjectView)obj.TempObject("texture");
			float offset=obj.Value("offset");
			float velocity=obj.Value("velocity");
			
			// C# % keeps the sign of the left value. With a 900-wide texture an offset of 310
			// becomes 10 and −310 becomes −10, so the offset stays within one third of the width
			// either way.
			offset%=texture.Object.Width/3;
			texture.Center=new CCPoint(offset,texture.Center.Y);
			
			AVAudioPlayer sound=objectView.BackgroundSound;
			if(sound==null)
				sound=objectView.PlayBackgroundSound("wheel.wav");
			// Wheel volume follows spin speed: a velocity of 3 gives 0.3.
			sound.Volume=(float)Math.Abs(velocity)/10;
		}	
		
		public static void Globe(ObjectView objectView)
		{
			// Frame time counted in 0.02-second steps, so the decay below does not depend on frame
			// rate.
			double interval=Animator.Interval()/0.02;
			DHObject obj=objectView.Object;
			ObjectView texture=(ObjectView)obj.TempObject("texture");
			float offset=obj.Value("offset");
			float velocity=obj.Value("velocity");
			
			// Speed falls by 5% per 0.02 s: an interval of 2 steps (0.04 s) multiplies it by
			// 0.9025.
			velocity*=(float)Math.Pow(0.95,interval);
			// Below 0.01 either way, a playing wheel sound is muted and the method returns without
			// saving velocity or offset. Velocity is only set to 0 and saved when there is no
			// sound.
			if(velocity>-0.01 && velocity<0.01)
			{
				AVAudioPlayer bs=objectView.BackgroundSound;
				if(bs!=null)
				{
					bs.Volume=0;
					return;
				}
				velocity=0;
			}
			obj.ValueValue("velocity",velocity);
			
			offset+=velocity;
			offset%=texture.Object.Width/3;
			
			texture.Center=new CCPoint(offset,texture.Center.Y);
			
			obj.ValueValue("offset",offset);

			AVAudioPlayer sound=objectView.BackgroundSound;
			if(sound==null)
				sound=objectView.PlayBackgroundSound("wheel.wav");
			sound.Volume=(float)Math.Abs(velocity)/10.0f;
		}
		
		// classroom darkness object affects the level with it's alpha
		public static void MPC_classroom_darkness(ObjectView objectView)
		{
			// Runs the light-source code with the alpha the darkness object already has.
			Do_light_source(objectView);
		}

		public static void Classroom_darkness(ObjectView view)
		{
			// 20 is the blind's top position. Each blind gives (centerY − 20) / (parent height −
			// 20), and the two values are averaged: with a height of 220, blinds at 120 and 220
			// give (0.5 + 1.0) / 2 = 0.75 as the darkness alpha.
			int blindsStartPos=20;
			ObjectView blinds=view.RoomView.FindObjectViewWithName("window blind");
			if(blinds==null)
				return;
			ObjectView blindsLeft=view.RoomView.FindObjectViewWithName("window blind left");
			if(blindsLeft==null)
				return;

			// calc blinds factor.
			float factor=(float)(blinds.Center.Y-blindsStartPos)/((blinds.Superview).Bounds.Size.Height-blindsStartPos);
			factor=(factor+(float)(blindsLeft.Center.Y-blindsStartPos)/((blindsLeft.Superview).Bounds.Size.Height-blindsStartPos))/2;
			// Alpha is only assigned when it has changed.
			if(factor!=view.Alpha)
			{
				view.Alpha=factor;
			}
			Do_light_source(view);

		}

		// less code on animation update, lets do it here
		public static void Init_blinds(ObjectView view)
		{
			int blindsStartPos=20;
			bool left=false;
			string blindsName="window blind";
			// An object named "left blinds" uses the "window blind left" view and shows its slats
			// mirrored.
			if(view.Object.Name.IsEqualToString("left blinds")) {
				left=true;
				blindsName="window blind left";
			}
			ObjectView blind=view.RoomView.FindObjectViewWithName(blindsName);
			// With no blind, or a blind that is being held, it only lays out the existing slats.
			if(blind==null || blind.Object.held)
			{
				Blinds(view);
				return;
			}
			// A blind that is not yet inside an ObjectView is held and moved into this view. It
			// goes to the horizontal middle at the "blind_closed" height, or 20 when that is 0.
			if(!(blind.Superview is ObjectView))
			{

				view.Object.HoldOn(blind.Object,"blinds");
				view.AddSubview(blind);
				if(blind.Object.Center.X!=view.Bounds.Size.Width/2)
				{
					int bp=(int)view.Object.Value("blind_closed");
					if(bp==0)
						bp=blindsStartPos;
					blind.Object.Center=new CCPoint(view.Bounds.Size.Width/2,bp);
				}
				blind.Center=blind.Object.Center;
				if(left)
					blind.ScaleX=-1.0f;

			}
			// ZPosition 0 marks the top blind; Blinds finds it by this value, and the copies get
			// 2.
			blind.Layer.ZPosition=0; // make sure one blind is on top

			// Adds eleven copies of the blind model as slats, each held under "blinds".
			for(int p=0;p<11;p++)
			{
				ObjectView b=new ObjectView(blind.Object.Copy());
				view.Object.HoldOn(b.Object,"blinds");
				view.AddSubview(b);
				if(left)
					b.ScaleX=-1.0f;
				b.Layer.ZPosition=2; // make sure one blind is on top

			}
			Blinds(view);

		}

		// animation for the blinds when the blinds move
		public static void Blinds(ObjectView blinds)
		{
			ObjectView top=null;
			foreach(ObjectView view in blinds.Subviews)
			{
				if(view.Layer.ZPosition==0)
				{
					top=view;
				}
			}
			if(top==null)
				return;
			// Slat height scale goes from 0.5, with the top blind at y = 0, up to 1.0 with it at
			// the object's full height.
			float blindsFactor=(top.Center.Y/(float)blinds.Object.Height)/2+0.5f;
			uint slatCount=(uint)(blinds.Subviews.Count-1);
			uint slatIndex=0;
			foreach(ObjectView view in blinds.Subviews)
			{
				if(view!=top)
				{
					// Slats are spread evenly from 0 up to the top blind: with 11 slats and the
					// top at 220 they sit at 0, 20, … 200.
					view.Center=new CCPoint(blinds.Bounds.Size.Width/2, (top.Center.Y/slatCount)*slatIndex);

					// Each slat's Z is 100 minus its index, so earlier slats are drawn above later
					// ones. The top blind keeps Z 0 and so is found again on the next call.
					view.Layer.ZPosition=100-(int)slatIndex;
					slatIndex++;
				}
				else
				{
					view.Center=new CCPoint(blinds.Bounds.Size.Width/2,view.Center.Y);
				}
				// The model centre follows the view, so the slat positions are kept with the
				// object.
				view.Object.Center=view.Center;
				view.ScaleY=blindsFactor;
			}
		}
		
		// animation for the tank
		public static void TankFish(DHView view)
		{
			// Only an empty tank gets an emitter, so it is made once. The fish count is 4 on
			// device type 0 and 7 on other types.
			if(view.Subviews.Count>0)
				return;

			ParticleEmitter em=null;
			em=new ParticleEmitter(CGRect.Make(0,0,110,50));
			view.AddSubview(em);
			if(DHHouse.DeviceType()==0)
				em.StartAtParticle(new CCPoint(0,15),typeof(Fish),4,10,null,(ObjectView)view);
			else
				em.StartAtParticle(new CCPoint(0,15),typeof(Fish),7,10,null,(ObjectView)view);
			em.Start();
			em.JumpFrames(50);
		}

			// animation for the tank
		public static void TankBubbles(DHView view)
		{
			// Device type 0 gets no bubbles, and a view that already has subviews gets no new
			// emitter.
			if(DHHouse.DeviceType()==0)
				return;
			if(view.Subviews.Count>0)
				return;

			ParticleEmitter em=null;
			em=new ParticleEmitter(CGRect.Make(0,0,140,100));
			view.AddSubview(em);
			em.StartAtParticle(new CCPoint(0,75),typeof(Bubbles),40,1);
			em.Start();
			em.JumpFrames(50);
		}

		// animation for the water of the shower
		public static void Showerinit(ObjectView view)
		{
			// Unlike Sinkinit, there is no device check here; the emitter size and count (10 or
			// 60) depend on the device type.
			ObjectView fuc=view;
			
			ParticleEmitter em=null;
			foreach(DHView sub in fuc.Subviews)
			{
				if(sub is ParticleEmitter)
					em=(ParticleEmitter)sub;
			}
			if(em==null)
			{
				// add emitter for water
				em=new ParticleEmitter(CGRect.Make(-90,-166,250,260));

				fuc.AddSubview(em);
				if(DHHouse.DeviceType()==0)
					em.StartAtParticle(new CCPoint(10,10),typeof(ParticleView),10,0.5f,"water.wav");
				else
					em.StartAtParticle(new CCPoint(10,10),typeof(ParticleView),60,3,"water.wav");

			}
			// Reads the "on" flag that Shower saves.
			if(fuc.Object.Bool("on"))
				em.Start();
			else
				em.Stop();
			
		}

		// animation for the drip or wipe tool
		public static void Drip(ObjectView view)
		{
			// Adds the drip and lather emitters together on the first call. After that the emitter
			// search finds one and nothing is added.
			ParticleEmitter em=null;
			ObjectView fuc=view;
			foreach(DHView sub in fuc.Subviews)
			{
				if(sub is ParticleEmitter)
					em=(ParticleEmitter)sub;
			}
			if(em==null)
			{
				em=new ParticleEmitter(CGRect.Make(0,0,view.Object.Width,view.Object.Height));
				fuc.AddSubview(em);

				em.StartAtParticle(new CCPoint(0,0),typeof(DripParticle),10,0.1f,null,view);
				em.Start();

				em=new ParticleEmitter(CGRect.Make(0,0,view.Object.Width,view.Object.Height));
				fuc.AddSubview(em);

				em.StartAtParticle(new CCPoint(0,0),typeof(LatherParticle),10,0.1f,null,view);
				em.Start();

			}
		}

		// animation for the swing chair
		public static void Swing(ObjectView objectView)
		{
			// A seat frame taller than 200 gets Z 1; any other seat gets 400000.
			ObjectView seat=objectView.FindObjectView(objectView.Object.GetObjectOn("seat"));
			if(seat!=null && !seat.Object.Moving)
			{
				if(seat.Frame.Size.Height>200)
					seat.Layer.ZPosition=1;
				else
					seat.Layer.ZPosition=400000;
			}
			// Frame time rounded to whole 0.02-s steps: 0.0167 s gives 1, and a frame under 0.01 s
			// gives 0 and no movement on that call.
			double interval=Math.Round(Animator.Interval()/0.02);
			DHObject me=objectView.Object;
			if(me.Moving)
			{
				return;
			}
			// Pendulum step: acceleration = −(g/h)·sin(angle + tilt) − f·velocity, where g/h =
			// 9.8/5000 = 0.00196.
			double g=9.8;
			const double h=5000;
			double f=0.004;
			double angle=me.Value("angle");
			double velocity=me.Value("angular_velocity");
			double acceleration=me.Value("angular_acceleration");

			
			// Damping is turned off near the rest angle.
			if(Math.Abs(angle)<0.01)
				f=0;
			
			// When almost still there is a 30% chance (arc4random%10 is 7, 8 or 9) of a small push
			// of −0.0004, so the swing keeps moving a little.
			if(Math.Abs(velocity)<0.002 && (Utils.arc4random()%10)>6)
			{
				velocity-=0.0004;
			}
			
			// Device tilt is clamped to ±1, and its arctangent (up to ±0.785 rad) moves the angle
			// the swing hangs at.
			double _y=DHHouse.SharedDHHouse().Accelerationy;
						if(_y>1.0)
							_y=1.0;
						if(_y<-1.0)
							_y=-1.0;
						
			double _t=Math.Atan(_y);
			
			double newAcceleration=-(g/h*Math.Sin(angle+_t))-f*velocity;
			// Velocity is updated first and the angle then uses the new velocity.
			velocity+=newAcceleration*interval;
			angle+=velocity*interval;
			me.ValueValue("angle",angle);
			me.ValueValue("angular_velocity",velocity);
			me.ValueValue("angular_acceleration",newAcceleration);
			// With the anchor at bottom centre, the position goes half the rect height below the
			// model centre, so the swing turns about that point.
			objectView.Layer.AnchorPoint=new CCPoint(0.5f,0.0f);
			objectView.Rotation=(float)(angle*180/Math.PI);
			objectView.Center=new CCPoint(me.Center.X,(me.Center.Y-CGRect.GetHeight(me.Rect)/2));
			// A sound plays when the acceleration changes sign, which is when the swing passes its
			// lowest point. The gain is |velocity|×10.
			if(acceleration<0 && newAcceleration>=0 || acceleration>0 && newAcceleration<=0)
			{
				FISound _sound=objectView.PlaySound();
				_sound.Gain=(float)(Math.Abs(velocity)*10);
				
			}
		}

		// animation for the shower water
		public static void Shower(ObjectView view)
		{
			ParticleEmitter em=null;
			ParticleEmitter emsub=null;
			
			// Toggle for the shower. It finds the "shower water" and "steam" views by name and
			// turns their emitters on or off together, saving "on" on the water object.
			ObjectView shower=view.RoomView.FindObjectViewWithName("shower water");
			ObjectView steam=view.RoomView.FindObjectViewWithName("steam");
			if(shower==null)
				return;
			
			foreach(DHView sub in shower.Subviews)
			{
				if(sub is ParticleEmitter)
					em=(ParticleEmitter)sub;
			}
			foreach(DHView sub in steam.Subviews)
			{
				if(sub is ParticleEmitter)
					emsub=(ParticleEmitter)sub;
			}
			if(!em.Stopped())
			{
				em.Stop();
				emsub.Stop();
				shower.Object.BoolValue("on",false);
			}
			else
			{
				shower.Object.BoolValue("on",true);
				em.Start();
				emsub.Start();
				view.RoomView.PlaySoundMustFinish("tap-squeak");

			}

		}

		// wet animation
		public static void Wet(ObjectView  shower)
		{
			// Other views count as wet only while the water is on.
			if(!shower.Object.Bool("on"))
				return;	// If the water is not on, shower does not do anything
			foreach(DHView v in shower.RoomView.Subviews)
			{
				if(v!=shower)
				{
					ObjectView ov=(ObjectView)v;
					ObjectView o=shower;
					// Movable objects that overlap the shower and have a lower Z get "wet" = 100
					// on every ObjectView in their subtree. Candles and their flames are switched
					// off, and dogs are passed to Bother_dog.
					if(ov.Object.Movable && CGRect.IntersectsRect(ov.Frame,o.Frame) && ov.Object.Z<shower.Object.Z)
					{
						foreach(DHView subview in ov.AllSubViews)
						{
							if(subview is ObjectView)
							{
								((ObjectView)subview).Object.ValueValue("wet",100);
								if(((ObjectView)subview).Object.Name.IsEqualToString("candle"))
								{
									((ObjectView)subview).Object.BoolValue("on",false);
									((ObjectView)subview).Object.GetObjectOn("flame").BoolValue("on",false);
								}
								if(((ObjectView)subview).Object.IsType("dog"))
								{
									Bother_dog((ObjectView)subview);
								}
							}
						}
					}
				}
			}
		}
		
		
		// scare fish away
		public static void Scare_fish(ObjectView objectView)
		{
			ObjectView fish=objectView.RoomView.FindObjectViewWithName("fish");
			// "scare" is set to 400 only when it is 0, so calling again does not reset a scare
			// that is already running.
			if(fish.Object.Value("scare")==0)
				fish.Object.ValueValue("scare",400);
		}
		
		// steam for the shower
		public static void Steam_init(ObjectView view)
		{
			// The emitter spans −1024…1024 by −768…1000 around the view, and its start point
			// (1024,768) in emitter space sits at the view's origin. Device types above 1 get 25
			// steam particles, others 15.
			ParticleEmitter em=new ParticleEmitter(CGRect.Make(-1024,-768,2048,1768));
			view.AddSubview(em);
			if(DHHouse.DeviceType()>1)
				em.StartAtParticle(new CCPoint(1024,768),typeof(SteamParticle),25,0.01f);
			else
				em.StartAtParticle(new CCPoint(1024,768),typeof(SteamParticle),15,0.01f);
			
			DHObject shower=view.RoomView.Room.FindObjectWithName("shower water");
			// Steam only starts at once if the shower water is already on.
			if(shower!=null && shower.Bool("on"))
				em.Start();
		}
		
		
		// animation for the car. lots of weird stuff, floats, ints, loops
		public static void Car_init(ObjectView car)
		{

			// First-time setup, before "seat1" is saved: "xpos" becomes a new 51-slot array or is
			// cleared. A car whose centre is above y = 500 is reset to scale 1.
			if(car.Object.TempObject("seat1")==null)
			{
				Claunia.PropertyList.NSObject xposObj=car.Object.ObjectValue("xpos");
				if(xposObj is Claunia.PropertyList.NSNull)
				{
					xposObj=new Claunia.PropertyList.NSArray(51);
					
					car.Object.ObjectValue("xpos",xposObj);
				}
				else
				{
					((Claunia.PropertyList.NSArray)xposObj).Clear();
				}
				
				if(car.Object.Center.Y>500)
				{
					car.Object.ValueValue("scale",1);
					car.Scale=1;
				}
			}
			
			// The looping car sound starts silent; MPC_carXX raises its gain.
			FISound _sound=car.RoomView.PlaySoundMustFinish("car",true);
			_sound.Gain=0;
			ObjectView carview=null;
			foreach(ObjectView view in car.Subviews)
			{
				// The "car view" is centred across the car, 10 above half its own height, and
				// clips its contents.
				if(view!=null && view.Object.Name.IsEqualToString("car view"))
				{
					view.Object.Center=new CCPoint(car.Object.Width/2,view.Object.Height/2+10);
					carview=view;
					view.Center=view.Object.Center;
					view.ClipsToBounds=true;
				}
			}
			// Goes through a copy of the list, because seats are moved into the car view while it
			// runs.
			foreach(DHView v in new List<DHView>(car.AllSubViews))
			{
				if(v is ObjectView)
				{
					ObjectView view=(ObjectView)v;
					
					if(view.Object.Name.IsEqualToString("car seat 1"))
					{
						// Each named part gets a fixed place in the car. Seats are moved into the
						// car view 10 points lower and saved as temp objects. Their Z sets the
						// layers: 190 for seats 1–2, 170 for seats 3–4, 180 for the baby and dog
						// seats and 181 for the bags.
						view.Object.Center=new CCPoint(275,195);
						view.Center=view.Object.Center;
						if(carview!=null)
						{
							carview.AddSubview(view);
							view.Center=new CCPoint(view.Center.X,view.Center.Y-10);
						}
						car.Object.TempObject("seat1",view);
						view.Scale=0.9f;
						view.Layer.ZPosition=190;
					}
					else if(view.Object.Name.IsEqualToString("car seat 2"))
					{
						view.Object.Center=new CCPoint(140,200);
						view.Center=view.Object.Center;
						if(carview!=null)
						{
							carview.AddSubview(view);
							view.Center=new CCPoint(view.Center.X,view.Center.Y-10);
						}
						car.Object.TempObject("seat2",view);
						view.Scale=0.9f;
						view.Layer.ZPosition=190;
					}
					else if(view.Object.Name.IsEqualToString("car seat 3"))
					{
						view.Object.Center=new CCPoint(315,165);
						view.Center=view.Object.Center;
						if(carview!=null)
						{
							carview.AddSubview(view);
							view.Center=new CCPoint(view.Center.X,view.Center.Y-10);
						}
						car.Object.TempObject("seat3",view);
						view.Scale=0.8f;
						view.Layer.ZPosition=170;
					}
					else if(view.Object.Name.IsEqualToString("car seat 4"))
					{
						view.Object.Center=new CCPoint(185,160);
						view.Center=view.Object.Center;
						if(carview!=null)
						{
							carview.AddSubview(view);
							view.Center=new CCPoint(view.Center.X,view.Center.Y-10);
						}
						car.Object.TempObject("seat4",view);
						view.Scale=0.8f;
						view.Layer.ZPosition=170;
					}
					else if(view.Object.Name.IsEqualToString("car seat baby"))
					{
						view.Object.Center=new CCPoint(170,160);
						view.Center=view.Object.Center;
						if(carview!=null)
						{
							carview.AddSubview(view);
							view.Center=new CCPoint(view.Center.X,view.Center.Y-10);
						}
						car.Object.TempObject("babyseat",view);
						view.Scale=0.85f;
						view.Layer.ZPosition=180;
					}
					else if(view.Object.Name.IsEqualToString("car seat dog"))
					{
						view.Object.Center=new CCPoint(170,160);
						view.Center=view.Object.Center;
						if(carview!=null)
						{
							carview.AddSubview(view);
							view.Center=new CCPoint(view.Center.X,view.Center.Y-10);
						}
						car.Object.TempObject("dogseat",view);
						view.Scale=0.85f;
						view.Layer.ZPosition=180;
					}
					else if(view.Object.Name.IsEqualToString("car bags"))
					{
						view.Object.Center=new CCPoint(170,100);
						view.Center=view.Object.Center;
						if(carview!=null)
						{
							carview.AddSubview(view);
							view.Center=new CCPoint(view.Center.X,view.Center.Y-10);
						}
						car.Object.TempObject("carbags",view);
						view.Scale=0.85f;
						view.Layer.ZPosition=181;
					}
					else if(view.Object.Name.IsEqualToString("car wheel 1"))
					{
						// Wheels, the fuel tank and the brake light get Z 800000 and stay children
						// of the car itself.
						view.Object.Center=new CCPoint(90,228);
						view.Center=view.Object.Center;
						car.Object.TempObject("wheel1",view);
						view.Layer.ZPosition=800000;
					}
					else if(view.Object.Name.IsEqualToString("car wheel 2"))
					{
						view.Object.Center=new CCPoint(481,227);
						view.Center=view.Object.Center;
						car.Object.TempObject("wheel2",view);
						view.Layer.ZPosition=800000;
					}
					else if(view.Object.Name.IsEqualToString("fuel tank"))
					{
						view.Object.Center=new CCPoint(65,127);
						view.Center=view.Object.Center;
						
						view.Layer.ZPosition=800000;
					}
					else if(view.Object.Name.IsEqualToString("car horn"))
					{
						view.Object.Center=new CCPoint(375,120);
						view.Center=view.Object.Center;
					}
					else if(view.Object.Name.IsEqualToString("brake light"))
					{
						view.Object.Center=new CCPoint(34,110);
						view.Center=view.Object.Center;
						view.Layer.ZPosition=800000;
						car.Object.TempObject("brakelight",view);
					}
					
				}
			}
			// A car facing "left" swaps centre, scale and Z between seats 1 and 3 and between
			// seats 2 and 4, and moves the baby and dog seats 20 to the left. All six seat temp
			// objects are needed here.
			if(car.Object.Bool("left"))
			{
				
				ObjectView seat1=car.Object.TempObject("seat1") as ObjectView;
				ObjectView seat2=car.Object.TempObject("seat2") as ObjectView;
				ObjectView seat3=car.Object.TempObject("seat3") as ObjectView;
				ObjectView seat4=car.Object.TempObject("seat4") as ObjectView;
				ObjectView seat5=car.Object.TempObject("babyseat") as ObjectView;
				ObjectView seat6=car.Object.TempObject("dogseat") as ObjectView;
				int ztemp=seat1.Layer.ZPosition;
				CCPoint ctemp=seat1.Center;
				float stemp=seat1.Scale;
				seat1.Center=seat3.Center;
				seat1.Scale=seat3.Scale;
				seat1.Layer.ZPosition=seat3.Layer.ZPosition;
				seat3.Center=ctemp;
				seat3.Layer.ZPosition=ztemp;
				seat3.Scale=stemp;
				
				ztemp=seat2.Layer.ZPosition;
				ctemp=seat2.Center;
				stemp=seat2.Scale;
				seat2.Center=seat4.Center;
				seat2.Layer.ZPosition=seat4.Layer.ZPosition;
				seat2.Scale=seat4.Scale;
				seat4.Center=ctemp;
				seat4.Layer.ZPosition=ztemp;
				seat4.Scale=stemp;
				
				seat5.Center=new CCPoint(seat5.Center.X-20,seat5.Center.Y);
				seat6.Center=new CCPoint(seat6.Center.X-20,seat6.Center.Y);
				
			}
		}


		// move the tank gas connector
		public static void Fuel_intake(ObjectView tank)
		{
			// Only runs while something is in the tank (a non-empty "tank" string) and a mouse
			// joint is saved.
			if(tank.Object.String("tank").Length<1)
				return;
			b2MouseJoint mousejoint=(b2MouseJoint)tank.Object.TempObject("mousejoint");
			// we are done with one of these
			if(mousejoint==null)
				return;
			// Body B of the joint is the object being pulled; its UserData is the ObjectView.
			ObjectView body=(ObjectView)mousejoint.GetBodyB().UserData;
			CCPoint point=tank.ConvertPointFromView(body.Center,body.Superview);
			
			// The joint is let go when the object is dragged or is more than about 31.6 points
			// away (a squared distance over 1000). Then the joint, the "tank" string and the
			// object's "intank" flag are all cleared.
			if(body.Object.Moving || (point.X*point.X+point.Y*point.Y)>1000)
			{
				body.B2Body.World.DestroyJoint(mousejoint);
				tank.Object.TempObject("mousejoint",null);
				tank.Object.StringValue("tank",null);
				body.Object.BoolValue("intank",false);
				return;
			}
			
			CCPoint o=tank.Superview.ConvertPointToView(tank.Center, tank.RoomView);
			// The target is turned into physics units: x divided by PointsPerMetre, and y flipped
			// against the room height and then scaled.
			Box2D.Common.b2Vec2 target=new Box2D.Common.b2Vec2(o.X/RoomView.PointsPerMetre,(tank.Object.Room.Height-o.Y)/RoomView.PointsPerMetre);
			mousejoint.SetTarget(target);

		}

		// handle gas ball sound
		public static void MPC_carXX(ObjectView car)
		{
			// Engine sound follows "pitch". When on, the gain moves toward pitch − 0.5 but rises
			// by at most 0.05 per call: gain 0.2 with pitch 1.2 gives 0.25. A lower target is
			// taken straight away.
			FISound sound=car.RoomView.PlaySoundMustFinish("car",true);

			sound.Pitch=(float)car.Object.Value("pitch");
			sound.Loop=true;
			float g=sound.Gain;

			if(car.Object.Bool("on"))
			{
				g=(float)(sound.Pitch-0.5/1.0);
				if(g>sound.Gain)
					g=(float)(sound.Gain+0.05);
			}
			else
			{
				// When off, the gain falls by 0.01 per call and the pitch follows as gain + 0.5.
				g=(float)(g-0.01);
				sound.Pitch=(float)(g+0.5/1.0);
			}

			// The final gain is clamped to 0–1.
			g=Math.Min(g,1.0f);
			g=Math.Max(g,0.0f);
			sound.Gain=g;
		}
		#endregion
	}
}
