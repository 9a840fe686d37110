using System;
using CocosSharp;

namespace BriroVia
{
	/// <summary>
	/// Fish swim to and fro across the tank, turning at its sides; they stay in it.
	/// </summary>
	public class Fish:ParticleView
	{
		public Fish (CCPoint point, ParticleEmitter parent):base(point,parent,"fish.png")
		{
		}
		public override void Reset()
		{
			var bounds = emitter.Bounds;
			// Speed 0.3 to 1.2 either way, anywhere across the tank and up to 30 below the start.
			Vector_x = (0.3f + Utils.arc4random() % 10 / 10.0f) * (Utils.arc4random() % 2 == 0 ? 1 : -1);
			Vector_y = 0;
			this.Position = new CCPoint(Utils.arc4random() % Math.Max(1, (int)bounds.Size.Width), start.Y + Utils.arc4random() % 30);
			this.Bounds = new CGRect(0, 0, 12, 8);
			Update();
		}
		public override void Update()
		{
			var width = emitter.Bounds.Size.Width;
			if (this.Position.X + this.vector_x < 2 || this.Position.X + this.vector_x > width - 2)
			{
				this.vector_x = -this.vector_x;
			}
			this.FlipX = this.vector_x > 0;
			this.Position = new CCPoint(this.Position.X + this.vector_x, this.Position.Y);
		}
	}

	/// <summary>
	/// Bubbles rise from the start, wobbling, until they leave the top.
	/// </summary>
	public class Bubbles:ParticleView
	{
		public Bubbles (CCPoint point, ParticleEmitter parent):base(point,parent,"bubble.png")
		{
		}
		public override void Reset()
		{
			Vector_x = 0;
			Vector_y = -1 - Utils.arc4random() % 10 / 10.0f;
			this.Position = new CCPoint(start.X + Utils.arc4random() % 20 - 10, start.Y);
			var size = 3 + Utils.arc4random() % 5;
			this.Bounds = new CGRect(0, 0, size, size);
			Update();
		}
		public override void Update()
		{
			vector_x = (Utils.arc4random() % 3 - 1) * 0.5f;
			this.Position = new CCPoint(this.Position.X + this.vector_x, this.Position.Y + this.vector_y);
		}
	}

	/// <summary>
	/// Drops fall from the tap, slowly at first.
	/// </summary>
	public class DripParticle:ParticleView
	{
		public DripParticle (CCPoint point, ParticleEmitter parent):base(point,parent)
		{
		}
		public override void Reset()
		{
			Vector_x = 0;
			Vector_y = 0.5f;
			this.Position = new CCPoint(start.X + Utils.arc4random() % 3, start.Y);
			this.Bounds = new CGRect(0, 0, 6, 8);
			Update();
		}
		public override void Update()
		{
			vector_y = vector_y + 0.5f;
			this.Position = new CCPoint(this.Position.X, this.Position.Y + this.vector_y);
		}
	}

	/// <summary>
	/// Soap lather drifts up and aside from the start and fades; faded out it leaves the bounds.
	/// </summary>
	public class LatherParticle:ParticleView
	{
		public LatherParticle (CCPoint point, ParticleEmitter parent):base(point,parent,"lather.png")
		{
		}
		public override void Reset()
		{
			Vector_x = (Utils.arc4random() % 20 - 10) / 10.0f;
			Vector_y = -0.2f - Utils.arc4random() % 5 / 10.0f;
			this.Position = new CCPoint(start.X + Utils.arc4random() % 30 - 15, start.Y);
			this.Bounds = new CGRect(0, 0, 10, 10);
			Alpha = 1;
			Update();
		}
		public override void Update()
		{
			Alpha -= 0.02f;
			if (Alpha <= 0)
			{
				this.Position = new CCPoint(50000, 50000);
				return;
			}
			this.Position = new CCPoint(this.Position.X + this.vector_x, this.Position.Y + this.vector_y);
		}
	}

	/// <summary>
	/// The flames of a gas ring: short tongues along the burner that flicker up and go out.
	/// </summary>
	public class Stove:ParticleView
	{
		public Stove (CCPoint point, ParticleEmitter parent):base(point,parent,"flame.png")
		{
		}
		public override void Reset()
		{
			Vector_x = 0;
			Vector_y = -0.5f - Utils.arc4random() % 5 / 10.0f;
			this.Position = new CCPoint(start.X + Utils.arc4random() % 40 - 20, start.Y);
			this.Bounds = new CGRect(0, 0, 8, 12);
			Alpha = 1;
			Update();
		}
		public override void Update()
		{
			Alpha -= 0.1f;
			if (Alpha <= 0)
			{
				this.Position = new CCPoint(50000, 50000);
				return;
			}
			this.Position = new CCPoint(this.Position.X, this.Position.Y + this.vector_y);
		}
	}

	/// <summary>
	/// Water swirling down the bowl: drops circle the start, closing in as they sink.
	/// </summary>
	public class FlushParticle:ParticleView
	{
		float angle;
		float radius;
		public FlushParticle (CCPoint point, ParticleEmitter parent):base(point,parent)
		{
		}
		public override void Reset()
		{
			angle = Utils.arc4random() % 360;
			radius = 20;
			Vector_y = 0;
			this.Bounds = new CGRect(0, 0, 6, 6);
			Update();
		}
		public override void Update()
		{
			angle += 20;
			radius -= 0.5f;
			vector_y += 0.2f;
			if (radius <= 0)
			{
				this.Position = new CCPoint(50000, 50000);
				return;
			}
			this.Position = new CCPoint(start.X + radius * (float)Math.Cos(angle * Math.PI / 180), start.Y + vector_y + radius / 3 * (float)Math.Sin(angle * Math.PI / 180));
		}
	}

	/// <summary>
	/// The flames of the barbecue: bigger tongues than a stove's, licking up and out.
	/// </summary>
	public class BBQ:ParticleView
	{
		public BBQ (CCPoint point, ParticleEmitter parent):base(point,parent,"flame.png")
		{
		}
		public override void Reset()
		{
			Vector_x = (Utils.arc4random() % 10 - 5) / 10.0f;
			Vector_y = -1 - Utils.arc4random() % 10 / 10.0f;
			this.Position = new CCPoint(start.X + Utils.arc4random() % 60 - 30, start.Y);
			this.Bounds = new CGRect(0, 0, 14, 20);
			Alpha = 1;
			Update();
		}
		public override void Update()
		{
			Alpha -= 0.06f;
			if (Alpha <= 0)
			{
				this.Position = new CCPoint(50000, 50000);
				return;
			}
			this.Position = new CCPoint(this.Position.X + this.vector_x, this.Position.Y + this.vector_y);
		}
	}
}
