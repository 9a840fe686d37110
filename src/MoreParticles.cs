/*
 * Defines a family of ParticleView subclasses. Each one may set its sprite in the constructor and
 * overrides Reset (starting velocity, size and position) and Update (per-frame motion and fading).
 * ParticleEmitter creates them by reflection with a (CCPoint, ParticleEmitter) pair. It calls
 * Reset on each new particle and on each particle that leaves its bounds. Because the ParticleView
 * constructor calls the virtual Reset, these overrides run before the subclass constructor bodies.
 * The smoke and steam types move a fully faded particle to (50000, 50000), which puts it outside
 * the emitter's bounds.
 */
using System;
using CocosSharp;

namespace BriroVia
{
	public class FishfoodParticle:ParticleView
	{
		public FishfoodParticle (CCPoint point, ParticleEmitter parent):base(point,parent)
		{
			this.Contents = DHImage.ImageNamed ("fishflake.png").CGImage;
		}
		public override void Update ()
		{
			this.vector_x = 0.9f * this.vector_x;
			this.vector_y = this.vector_y + 0.5f + Utils.arc4random () % 4 / 8;
			this.Position = new CCPoint (this.Position.X + this.vector_x, this.Position.Y + this.vector_y);
		}
		public override void Reset()
		{
			// base.Reset has already run this class's Update once, before the velocity is reversed
			// and the vertical speed is zeroed. For example, a base speed of 18 becomes -10.
			base.Reset ();
			this.Vector_x= -this.Vector_x / 1.8f;
			Vector_y = 0;
			this.Bounds = new CGRect(0, 0, 5, 5);
		}
	}
	public class WateringCanParticle:ParticleView
	{
		public WateringCanParticle (CCPoint point, ParticleEmitter parent):base(point,parent)
		{
		}
		public override void Reset()
		{
			base.Reset ();
			this.Vector_x= -this.Vector_x / 1.8f;
			Vector_y = 0;
		}
	}
	public class HydrantParticle:ParticleView
	{
		public HydrantParticle (CCPoint point, ParticleEmitter parent):base(point,parent)
		{
		}
		public override void Reset()
		{
			base.Reset ();
			// The speed starts strongly negative on both axes, and Update then adds at least 1 per
			// frame to vector_y.
			this.Vector_x = -13 - Utils.arc4random () % 3000 / 200.0f;
			Vector_y = -15 - Utils.arc4random () % 80 / 15.0f;
		}
		public override void Update ()
		{
			this.vector_x = 0.99f * this.vector_x;
			this.vector_y = this.vector_y + 1 + Utils.arc4random () % 4 / 8;
			// Size follows horizontal speed: -20 gives a 40x40 particle, and after one 0.99
			// damping step it is 39.6x39.6.
			this.Bounds = new CGRect (0, 0, Math.Abs (this.vector_x*2), Math.Abs (this.vector_x*2));
			this.Position = new CCPoint (this.Position.X + this.vector_x, this.Position.Y + this.vector_y);
		}
	}
	public class PopcornParticle:ParticleView
	{
		public PopcornParticle (CCPoint point, ParticleEmitter parent):base(point,parent)
		{
			this.Contents = DHImage.ImageNamed ("popcorn-kernel.png").CGImage;
		}
		public override void Reset()
		{
			base.Reset ();
			this.Bounds = new CGRect(0, 0, 8, 8);
			this.Vector_x = (3- Utils.arc4random() % 1200 / 400.0f) / 3;
			// Remainders 5 through 9 reverse the direction and shift the start 22 to the left.
			// Remainders 0 through 4 shift it 17 to the right.
			if (Utils.arc4random () % 10 > 4) {
				this.Vector_x = -Vector_x;
				this.Position = new CCPoint (Position.X - 22, Position.Y);
			} else {
				this.Position = new CCPoint (Position.X + 17, Position.Y);
			}
			Vector_y = -1 - Utils.arc4random () % 80 / 85.0f;
		}
		public override void Update ()
		{
			this.vector_y = this.vector_y + 0.3f + Utils.arc4random () % 4 / 8;
			this.Position = new CCPoint (this.Position.X + this.vector_x, this.Position.Y + this.vector_y);
		}
	}

	public class FountainParticle:ParticleView
	{
		public FountainParticle (CCPoint point, ParticleEmitter parent):base(point,parent)
		{
			this.Contents = DHImage.ImageNamed ("fountain-particle.png").CGImage;
		}
		public override void Reset()
		{
			base.Reset ();
			this.Bounds = new CGRect(0, 0, 8, 8);
			// Unlike PopcornParticle, this does not divide by 3, so horizontal speed spans roughly
			// 3 down to just above -3.
			this.Vector_x = (3- Utils.arc4random() % 1200 / 200.0f);
			Vector_y = -13 - Utils.arc4random () % 80 / 45.0f;
		}
		public override void Update ()
		{
			this.vector_y = this.vector_y + 0.7f + Utils.arc4random () % 4 / 8;
			this.Position = new CCPoint (this.Position.X + this.vector_x, this.Position.Y + this.vector_y);
		}
	}

	public class WateringCanParticleRight:WateringCanParticle
	{
		public WateringCanParticleRight(CCPoint point, ParticleEmitter parent):base(point,parent)
		{
		}
		public override void Reset()
		{
			base.Reset ();
			// Mirrors the parent's horizontal direction after the parent's Reset has finished.
			Vector_x = -Vector_x;
		}
	}
	public class SinkParticle:ParticleView
	{
		public SinkParticle (CCPoint point, ParticleEmitter parent):base(point,parent)
		{
		}

		public override void Reset()
		{
			// This does not call base.Reset, so there is no horizontal motion and the start gets
			// up to 9 units of horizontal jitter.
			Vector_x = 0;
			Vector_y = Utils.arc4random()%4 + 1;
			this.Position = new CCPoint(start.X + Utils.arc4random()%10, start.Y);
			if(DHHouse.DeviceType() > 0)
			{
				// The height is stretched by the starting speed, so a speed of 3 gives a 14x17
				// drop.
				this.Bounds = new CGRect(0, 0, 14, vector_y + 14);
			}
			Update();
		}
		public override void Update()
		{
			vector_y = vector_y + 1 + Utils.arc4random()%4/4;
			this.Position = new CCPoint(this.Position.X + this.vector_x, this.Position.Y + this.vector_y);
			// Each frame marks the emitter's mask dirty, because the drop moves every frame.
			emitter.SetMaskDirty();
		}
	}
	public class CoffeeParticle:SinkParticle
	{
		public CoffeeParticle(CCPoint point, ParticleEmitter parent):base(point,parent)
		{
			this.Contents = DHImage.ImageNamed("drop-coffee.png").CGImage;
			// These repeat what the base constructor already set. Reset then runs again after the
			// sprite and size are set. When DeviceType is 0, SinkParticle.Reset leaves Bounds
			// alone, so the 32x32 size stays.
			start = point;
			Emitter = parent;
			if(DHHouse.DeviceType() > 0)
			{
				Alpha = 0.6f;
			}
			else
			{
				Bounds = new CGRect(0, 0, 32, 32);
			}
			Reset();
		}

	}
	public class DrinkingFountainParticle:ParticleView
	{
		public DrinkingFountainParticle (CCPoint point, ParticleEmitter parent):base(point,parent)
		{
		}

		public override void Reset()
		{
			Vector_x = 6.0f-Utils.arc4random()%4/4.0f;
			// The vertical speed starts near -11 and shrinks toward zero, since Update adds at
			// least 1 per frame.
			Vector_y = ((-Utils.arc4random()%4)/4-11);
			this.Position = new CCPoint(start.X, start.Y);
			Update();
		   }
		public override void Update()
		{
			Bounds = new CGRect(0, 0, 16, 16);
			vector_y = vector_y + 1 + Utils.arc4random()%4/4.0f;
			vector_x = vector_x * 0.97f;
			this.Position = new CCPoint(this.Position.X + this.vector_x, this.Position.Y + this.vector_y);
		}
	}

	public class SlurpeeParticle:ParticleView
	{
		public SlurpeeParticle (CCPoint point, ParticleEmitter parent):base(point,parent)
		{
			// The sprite name comes from the parent object's "slurpee" string value.
			Contents = DHImage.ImageNamed("ic-drop-"+parent.ParentObjectView.Object.StringValue("slurpee")+".png").CGImage;
		}

		public override void Reset()
		{
			Vector_x = 0;
			Vector_y = 0;
			this.Position = new CCPoint(start.X + Utils.arc4random()%5, start.Y);
			if(DHHouse.DeviceType() > 0)
			{
				this.Bounds = new CGRect(0, 0, 14, vector_y + 14);
			}
			Update();
		}
		public override void Update()
		{
			// Until Position.Y passes 10, only the random part is added, so the drop speeds up
			// slowly near its start.
			vector_y = vector_y + ((this.Position.Y > 10) ? 1 : 0) + Utils.arc4random()%4/4.0f;
			this.Position = new CCPoint(this.Position.X + this.vector_x, this.Position.Y + this.vector_y);
		}
	}

	public class SmokeParticle:ParticleView
	{
		protected float rotation;
		protected float size;
		public SmokeParticle (CCPoint point, ParticleEmitter parent):base(point,parent)
		{
			this.Contents = DHImage.ImageNamed ("smoke.png").CGImage;
		}

		/// <summary>
		/// Position comes from start, which is fixed at construction, not from the emitter's
		/// current Point.
		/// </summary>
		public override void Reset()
		{
			Vector_x = 0.1f + Utils.arc4random()%40/100.0f;
			Vector_y = -0.07f + Utils.arc4random() % 50 / 1000.0f;
			this.Bounds = new CGRect(0, 0, 66, 66);
			this.Position = start;
			this.Rotation = 0;
			size = 50;
			Alpha = 0.0f;
			Update();
		}
		public override void Update()
		{
			// The particle fades in by 0.025 per frame while size grows from 50 by 0.1 per frame,
			// so the fade-out begins after 400 frames. At -0.003 per frame, a full fade from 1
			// takes about 334 more frames.
			if(size < 90)
			{
				if (Alpha < 1.0)
				{
					Alpha += 0.025f;
				}
			}
			else
			{
				Alpha -= 0.003f;
				if(Alpha <= 0)
				{
					// Parking the particle far outside the emitter lets the emitter's bounds check
					// recycle or remove it.
					this.Position = new CCPoint(50000, 50000);
					return;
				}
			}
			size += 0.1f;
			rotation +=  1;
			this.Bounds = new CGRect(0, 0, size, size);
			this.Rotation = rotation;
			this.Position = new CCPoint(this.Position.X + this.vector_x, this.Position.Y + this.vector_y);
		}
	}

	public class BeakerSmokeParticle : SmokeParticle
	{
		public BeakerSmokeParticle (CCPoint point, ParticleEmitter parent):base(point,parent)
		{
		    this.Contents = DHImage.ImageNamed ("smoke-green.png").CGImage;
		}

		public override void Reset()
		{
			Vector_x = Utils.arc4random()%40/100.0f;
      Vector_y = -3+(Utils.arc4random() % 50) / 100.0f;
			this.Bounds = new CGRect(0, 0, 66, 66);
			// Uses emitter.Point, so new puffs follow any Source move.
			this.Position = emitter.Point;
			this.Rotation = 0;
			size = 50;
			Alpha = 0.0f;
			Update();
		}
		public override void Update()
		{
			if(size < 90)
			{
				if (Alpha < 0.4)
				{
					Alpha += 0.05f;
				}
			}
			else
			{
				Alpha -= 0.005f;
				// Below 0.1 the net change is -0.0005 per frame instead of -0.005, so the last
				// tenth takes about 200 frames instead of 20.
				if (Alpha < 0.1)   //improve fading
				{
					Alpha += 0.0045f;
				}
				if (Alpha <= 0)
				{
					this.Position = new CCPoint (50000, 50000);
					return;
				}
			}
			// Growth of 2 per frame reaches size 90 after 20 frames, which is when the fade-out
			// starts.
			size += 2;
			rotation += 2;
			this.Bounds = new CGRect(0, 0, size, size);
			this.Rotation = rotation;
			this.Position = new CCPoint(this.Position.X + this.vector_x, this.Position.Y + this.vector_y);
		}
	}

	public class BeakerSmokeParticle2 : SmokeParticle
	{
		private BeakerSmokeParticle2 (CCPoint point, ParticleEmitter parent):base(point,parent)
		{
		}

		public override void Reset()
		{
			Vector_x = -2+(Utils.arc4random()%200/50.0f);
			Vector_y = -5+(Utils.arc4random() % 50) / 100.0f;
			this.Bounds = new CGRect(0, 0, 66, 66);
			this.Position = emitter.Point;
			this.Rotation = 0;
			size = 50;
			Alpha = 0.0f;
			Update();
		}
		public override void Update()
		{
			if(size < 90)
			{
				if (Alpha < 0.1)
				{
					Alpha += 0.05f;
				}
			}
			else
			{
				Alpha -= 0.001f;
				if (Alpha <= 0)
				{
					this.Position = new CCPoint (50000, 50000);
					return;
				}
			}
			size += 2;
			rotation += 2;
			// Vertical speed rises by 0.3 each frame, so the puff slows and then reverses along Y.
			Vector_y += 0.3f;
			this.Bounds = new CGRect(0, 0, size, size);
			this.Rotation = rotation;
			this.Position = new CCPoint(this.Position.X + this.vector_x, this.Position.Y + this.vector_y);
		}
	}

	public class SteamParticle:ParticleView
	{
		protected float rotation;
		protected float size;
		public SteamParticle (CCPoint point, ParticleEmitter parent):base(point,parent)
		{
			this.Contents = DHImage.ImageNamed ("smoke.png").CGImage;
		}

		public override void Reset()
		{
			// Nothing here assigns Vector_x, so it keeps its default of 0 and the particle moves
			// only vertically. The start gets up to 199 units of horizontal spread.
			Vector_y = -1-Utils.arc4random() % 50 / 50.0f;
			this.Position = new CCPoint(start.X + Utils.arc4random()%200, start.Y);
			this.Rotation = 0;
			size = 180;
			Alpha = 0.0f;
			Update();
		}
		public override void Update()
		{
			// The particle starts at size 180 and grows 0.1 per frame, so it fades in for 400
			// frames, with alpha capped near 0.225.
			if(size < 220)
			{
				if (Alpha < 0.225)
				{
					Alpha += 0.01f;
				}
			}
			else
			{
				Alpha -= 0.003f;
				if(Alpha <= 0)
				{
					this.Position = new CCPoint(50000, 50000);
					return;
				}
			}
			size += 0.1f;
			Rotation +=  2;
			this.Bounds = new CGRect(0, 0, size, size);
			this.Position = new CCPoint(this.Position.X + this.vector_x, this.Position.Y + this.vector_y);
		}
	}

	public class BBQSmokeParticle:ParticleView
	{
		protected float rotation;
		protected float size;
		public BBQSmokeParticle (CCPoint point, ParticleEmitter parent):base(point,parent)
		{
			this.Contents = DHImage.ImageNamed ("smoke.png").CGImage;
		}

		public override void Reset()
		{
			Vector_y = -1- Utils.arc4random() % 50 / 50.0f;
			// This type differs from SteamParticle by a horizontal drift between 0 and about -1
			// and a narrower start spread.
			Vector_x = -(Utils.arc4random() % 50) / 50.0f;
			this.Position = new CCPoint(start.X + Utils.arc4random()%50, start.Y);
			this.Rotation = 0;
			size = 180;
			Alpha = 0.0f;
			Update();
		}
		public override void Update()
		{
			if(size < 220)
			{
				if (Alpha < 0.225)
				{
					Alpha += 0.01f;
				}
			}
			else
			{
				Alpha -= 0.003f;
				if(Alpha <= 0)
				{
					this.Position = new CCPoint(50000, 50000);
					return;
				}
			}
			size += 0.1f;
			Rotation +=  2;
			this.Bounds = new CGRect(0, 0, size, size);
			this.Position = new CCPoint(this.Position.X + this.vector_x, this.Position.Y + this.vector_y);
		}
	}

	public class ExhaustSmokeParticle:SmokeParticle
	{
		public ExhaustSmokeParticle (CCPoint point, ParticleEmitter parent):base(point,parent)
		{
			this.Contents = DHImage.ImageNamed ("smoke.png").CGImage;
		}

		public override void Reset()
		{
			Vector_x = -2-Utils.arc4random()%50/50.0f;
			Vector_y = -(Utils.arc4random() % 50) / 50.0f;
			this.Position = emitter.Point;
			this.Rotation = 0;
			// The puff starts small and half visible. It loses 0.03 alpha per frame, so it lasts
			// about 17 frames.
			size = 10;
			Alpha = 0.5f;
			Update();
		}
		public override void Update()
		{
			Alpha -= 0.03f;
			if (Alpha <= 0)
			{
				this.Position = new CCPoint (50000, 50000);
				return;
			}
			size += 1.5f;
			Rotation += 6;
			this.Bounds = new CGRect(0, 0, size, size);
			// The object's "left" flag mirrors the horizontal motion.
			if(emitter.ParentObjectView.Object.BoolValue("left"))
			{
				this.Position = new CCPoint(this.Position.X - this.vector_x, this.Position.Y + this.vector_y);
			}
			else
			{
				this.Position = new CCPoint(this.Position.X + this.vector_x, this.Position.Y + this.vector_y);
			}
		}
	}


	public class JuiceParticle:ParticleView{
		public JuiceParticle (CCPoint point, ParticleEmitter parent):base(point,parent)
		{
			// The sprite comes from the parent object's "juice" value. This Alpha assignment
			// replaces the random alpha set by the base constructor.
			Contents = DHImage.ImageNamed("fs-drop-" + parent.ParentObjectView.Object.StringValue("juice") + ".png").CGImage;
			Alpha = 0.5f;
		}
		public override void Reset()
		{
			Vector_x = 2;
			Vector_y = 0;
			this.Position = new CCPoint(start.X, start.Y);
			// vector_y is 0 at this point, so the size is 7x7.
			this.Bounds = new CGRect(0, 0, 7, vector_y + 7);
			Update();
		}
		public override void Update()
		{
			vector_x = vector_x * 0.99f;
			vector_y = vector_y + ((this.Position.Y > 10) ? 1 : 0) + Utils.arc4random()%4/4.0f;
			this.Position = new CCPoint(this.Position.X + this.vector_x, this.Position.Y + this.vector_y);
		}
	}
}
