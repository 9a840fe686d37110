/*
 * Provides the base sprite for a single particle. It holds a velocity and an emitter link, and
 * adds Alpha, Bounds, Contents and ZPosition wrappers over CocosSharp properties. Reset places the
 * particle at the emitter's Point, or at start if there is no emitter, with a random velocity,
 * then runs one Update. The constructor calls the virtual Reset, so subclass overrides run before
 * their own constructor bodies.
 */
using System;
using CocosSharp;
namespace BriroVia
{
	public class ParticleView : CCSprite3D
	{

		protected float vector_x;
		protected float vector_y;

		protected CCPoint start;
		protected ParticleEmitter emitter;

		public float Vector_x
		{
			get{ return vector_x; }
			set{ vector_x=value; }
		}

		public float Vector_y
		{
			get{ return vector_y; }
			set{ vector_y=value; }
		}

		public ParticleEmitter Emitter
		{
			get{ return emitter; }
			set{ emitter=value; }
		}

		public float Alpha { 
			// The setter clamps to the 0 to 1 range before scaling, so 0.5 becomes 127 and 1.4
			// becomes 255.
			get{return Opacity / 255.0f;} 
			set{
				if (value > 1)
					value = 1;
				else if (value < 0)
					value = 0;

				Opacity = (byte)(value * 255);
			} 
		}
		public int ZPosition { 
			get{return ZOrder;} 
			set{ ZOrder = value;} 
		}
		public CGRect Bounds { 
			get{ return new CGRect (0, 0, this.ContentSize.Width, this.ContentSize.Height);} 
			set{
				this.ContentSize = new CCSize (value.Size.Width, value.Size.Height); 
			} 
		}
		public object Contents{
			get{ return this; }
			set{ 
				// Copies only the SpriteFrame. Any value that is not a CCSprite throws an
				// InvalidCastException at the cast.
				this.SpriteFrame = ((CCSprite)value).SpriteFrame; 
			}
		}
		public CCNode Superlayer {get{ return this.Parent;}}

		public ParticleView(CCPoint point, ParticleEmitter parent, String file):base(file)
		{
			this.start = point;
			this.Emitter = parent;
			// Gives a random starting alpha from 0.2 upward. The setter clamps values above 1.
			this.Alpha = ((Utils.arc4random () % 80) / 80.0f)+0.2f;
			this.IsAntialiased=true;
			this.FlipY = true;
			this.IsOpacityCascaded = true;
			this.Reset ();
		}
		public ParticleView(CCPoint point, ParticleEmitter parent):this(point,parent,"drop.png")
		{
		}
		public virtual void Reset()
		{
			Vector_x = Utils.arc4random () % 30/2+10;
			Vector_y=Utils.arc4random () % 4+4;
			if (DHHouse.DeviceType () > 0) {
				Bounds = new CGRect (0, 0, 15, 15);
			}
			if (emitter != null) {
				this.Position = emitter.Point;
			} else {
				this.Position = start;
			}
			this.Update ();
		}
		public virtual void Update()
		{
			this.vector_x = 0.9f * this.vector_x;
			this.vector_y = this.vector_y + 1 + Utils.arc4random () % 4 / 8;
			// The size follows vertical speed: a speed of 6 gives a 10x10 particle.
			this.Bounds = new CGRect (0, 0, Math.Abs (this.vector_y)+4, Math.Abs (this.vector_y)+4);
			this.Position = new CCPoint (this.Position.X + this.vector_x, this.Position.Y + this.vector_y);
		}
		~ParticleView()
		{
		}
	}
}
