// Stand-in for Box2D as CocosSharp ships it: a world of bodies, fixtures and the joints the game
// makes, stepped simply. Bodies fall with gravity and forces, joints hold their anchors together,
// mouse joints pull toward their target, and boxes and circles that meet are pushed apart and
// reported to the contact listener. Bodies do not turn by themselves.
using System;
using System.Collections.Generic;
using System.Linq;
using Box2D.Collision;
using Box2D.Collision.Shapes;
using Box2D.Common;
using Box2D.Dynamics.Contacts;
using Box2D.Dynamics.Joints;

namespace Box2D.Common
{
	public struct b2Vec2
	{
		public float x;
		public float y;

		public b2Vec2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public void Set(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public float LengthSquared => x * x + y * y;

		public float Length => (float)Math.Sqrt(LengthSquared);

		public static b2Vec2 operator +(b2Vec2 a, b2Vec2 b) => new b2Vec2(a.x + b.x, a.y + b.y);
		public static b2Vec2 operator -(b2Vec2 a, b2Vec2 b) => new b2Vec2(a.x - b.x, a.y - b.y);
		public static b2Vec2 operator *(float f, b2Vec2 a) => new b2Vec2(a.x * f, a.y * f);

		internal b2Vec2 Rotate(float angle)
		{
			float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
			return new b2Vec2(c * x - s * y, s * x + c * y);
		}
	}
}

namespace Box2D.Collision
{
	public class b2Manifold
	{
		public int pointCount;
	}
}

namespace Box2D.Collision.Shapes
{
	public abstract class b2Shape
	{
		internal abstract b2Vec2 HalfExtents { get; }
	}

	public class b2CircleShape : b2Shape
	{
		public float Radius { get; set; }

		internal override b2Vec2 HalfExtents => new b2Vec2(Radius, Radius);
	}

	public class b2PolygonShape : b2Shape
	{
		b2Vec2 half;

		public void SetAsBox(float hx, float hy)
		{
			half = new b2Vec2(hx, hy);
		}

		internal override b2Vec2 HalfExtents => half;
	}
}

namespace Box2D.Dynamics
{
	public enum b2BodyType
	{
		b2_staticBody,
		b2_dynamicBody
	}

	public class b2BodyDef
	{
		public b2BodyType type = b2BodyType.b2_staticBody;
		public b2Vec2 position;
		public float angle;
		public object userData;
	}

	public struct b2Filter
	{
		public ushort categoryBits;
		public ushort maskBits;
	}

	public class b2FixtureDef
	{
		public b2Shape shape;
		public float density;
		public float friction = 0.2f;
		public float restitution;
		public b2Filter filter = new b2Filter { categoryBits = 1, maskBits = 0xFFFF };
	}

	public class b2Fixture
	{
		internal b2Fixture(b2Body body, b2FixtureDef def)
		{
			Body = body;
			Shape = def.shape;
			Density = def.density;
			Friction = def.friction;
			Restitution = def.restitution;
			FilterData = def.filter;
		}

		public b2Body Body { get; }
		public b2Shape Shape { get; }
		public float Density { get; }
		public float Friction { get; set; }
		public float Restitution { get; set; }
		public bool IsSensor { get; set; }
		public b2Filter FilterData { get; private set; }
		public b2Fixture Next { get; internal set; }

		public void SetFilterData(b2Filter filter)
		{
			FilterData = filter;
		}

		internal bool CollidesWith(b2Fixture other)
		{
			// A sensor here meets nothing, so it gets no BeginContact or EndContact, where Box2D
			// reports a sensor's overlaps without pushing the bodies apart.
			return !IsSensor && !other.IsSensor
				&& (FilterData.categoryBits & other.FilterData.maskBits) != 0
				&& (other.FilterData.categoryBits & FilterData.maskBits) != 0;
		}
	}

	public class b2JointEdge
	{
		public b2Joint Joint;
		public b2Body Other;
		public b2JointEdge Next;
	}

	public struct b2ContactImpulse
	{
		public float[] normalImpulses;
	}

	public abstract class b2ContactListener
	{
		public virtual void BeginContact(b2Contact contact)
		{
		}

		public virtual void EndContact(b2Contact contact)
		{
		}

		public virtual void PreSolve(b2Contact contact, b2Manifold oldManifold)
		{
		}

		public virtual void PostSolve(b2Contact contact, ref b2ContactImpulse impulse)
		{
		}
	}

	public class b2Body
	{
		internal b2Vec2 previous;
		internal b2Vec2 force;
		internal readonly List<b2Joint> joints = new List<b2Joint>();

		internal b2Body(b2World world, b2BodyDef def)
		{
			World = world;
			BodyType = def.type;
			Position = previous = def.position;
			Angle = def.angle;
			UserData = def.userData;
		}

		public b2World World { get; }
		public b2BodyType BodyType { get; private set; }
		public b2Vec2 Position { get; private set; }
		public float Angle { get; private set; }
		public object UserData { get; set; }
		public float LinearDamping { get; set; }
		public b2Vec2 LinearVelocity { get; set; }
		public b2Fixture FixtureList { get; private set; }

		/// <summary>
		/// This is the body's origin, not the centre of mass of its fixtures as in Box2D.
		/// </summary>
		public b2Vec2 WorldCenter => Position;

		/// <summary>
		/// The fixtures' area times density; 1 for a body without area.
		/// </summary>
		public float Mass
		{
			get
			{
				float mass = 0;
				for (var f = FixtureList; f != null; f = f.Next)
				{
					var h = f.Shape.HalfExtents;
					mass += f.Density * (f.Shape is b2CircleShape ? (float)Math.PI * h.x * h.x : 4 * h.x * h.y);
				}
				return mass > 0 ? mass : 1;
			}
		}

		/// <summary>
		/// The body's joints, newest first, as Box2D keeps them.
		/// </summary>
		public b2JointEdge JointList
		{
			get
			{
				b2JointEdge edge = null;
				for (int i = 0; i < joints.Count; i++)
					edge = new b2JointEdge { Joint = joints[i], Other = joints[i].GetBodyA() == this ? joints[i].GetBodyB() : joints[i].GetBodyA(), Next = edge };
				return edge ?? new b2JointEdge();
			}
		}

		public b2Fixture CreateFixture(b2FixtureDef def)
		{
			var fixture = new b2Fixture(this, def) { Next = FixtureList };
			FixtureList = fixture;
			return fixture;
		}

		public void SetType(b2BodyType type)
		{
			BodyType = type;
			if (type == b2BodyType.b2_staticBody)
				LinearVelocity = new b2Vec2();
			previous = Position - World.LastStep * LinearVelocity;
		}

		public void SetTransform(b2Vec2 position, float angle)
		{
			Position = previous = position;
			Angle = angle;
		}

		/// <summary>
		/// Bodies do not turn by themselves here, so every body keeps its rotation.
		/// </summary>
		public void SetFixedRotation(bool flag)
		{
		}

		public void ApplyForce(b2Vec2 f, b2Vec2 point)
		{
			// The point is ignored, so a force off the centre gives no torque, as it would in
			// Box2D.
			force = force + f;
		}

		internal b2Vec2 WorldPoint(b2Vec2 local)
		{
			return Position + local.Rotate(Angle);
		}

		internal float InverseMass => BodyType == b2BodyType.b2_dynamicBody ? 1 / Mass : 0;

		internal void MoveBy(b2Vec2 delta)
		{
			Position = Position + delta;
		}
	}

	public class b2World
	{
		readonly List<b2Body> bodies = new List<b2Body>();
		readonly List<b2Joint> joints = new List<b2Joint>();
		readonly HashSet<(b2Fixture, b2Fixture)> touching = new HashSet<(b2Fixture, b2Fixture)>();
		b2ContactListener listener;

		public b2World(b2Vec2 gravity)
		{
			Gravity = gravity;
		}

		public b2Vec2 Gravity { get; set; }

		internal float LastStep { get; private set; } = 1 / 60f;

		public IReadOnlyList<b2Body> Bodies => bodies;

		public void SetContactListener(b2ContactListener l)
		{
			listener = l;
		}

		public b2Body CreateBody(b2BodyDef def)
		{
			var body = new b2Body(this, def);
			bodies.Add(body);
			return body;
		}

		public void DestroyBody(b2Body body)
		{
			foreach (var joint in body.joints.ToList())
				DestroyJoint(joint);
			bodies.Remove(body);
			// The body's contacts are dropped without an EndContact call, where Box2D calls
			// EndContact for those still touching.
			touching.RemoveWhere(p => p.Item1.Body == body || p.Item2.Body == body);
		}

		public b2Joint CreateJoint(b2JointDef def)
		{
			b2Joint joint = def switch
			{
				b2MouseJointDef m => new b2MouseJoint(m),
				b2RevoluteJointDef r => new b2RevoluteJoint(r),
				b2WeldJointDef w => new b2WeldJoint(w),
				_ => throw new ArgumentException("joint type not supported: " + def.GetType().Name)
			};
			joints.Add(joint);
			def.BodyA.joints.Add(joint);
			def.BodyB.joints.Add(joint);
			return joint;
		}

		public void DestroyJoint(b2Joint joint)
		{
			joints.Remove(joint);
			joint.GetBodyA().joints.Remove(joint);
			joint.GetBodyB().joints.Remove(joint);
		}

		/// <summary>
		/// Moves the dynamic bodies on by dt: forces and gravity, then the joints and contacts
		/// put right in turns; velocities follow from where the bodies end up.
		/// </summary>
		public void Step(float dt, int velocityIterations, int positionIterations)
		{
			if (dt <= 0)
				return;
			LastStep = dt;
			// velocityIterations is ignored here; positionIterations sets how many times the
			// joints are put right, at least once.
			foreach (var b in bodies)
			{
				b.previous = b.Position;
				if (b.BodyType != b2BodyType.b2_dynamicBody)
					continue;
				var v = b.LinearVelocity + dt * (Gravity + (1 / b.Mass) * b.force);
				foreach (var j in b.joints.OfType<b2MouseJoint>())
					v = v + dt * j.Pull(b);
				v = (1 / (1 + dt * b.LinearDamping)) * v;
				b.MoveBy(dt * v);
			}
			for (int i = 0; i < Math.Max(1, positionIterations); i++)
			{
				foreach (var j in joints)
					j.Solve();
			}
			var impulses = Collide();
			foreach (var b in bodies)
			{
				b.force = new b2Vec2();
				if (b.BodyType == b2BodyType.b2_dynamicBody)
					b.LinearVelocity = (1 / dt) * (b.Position - b.previous);
			}
			foreach (var (contact, impulse) in impulses)
			{
				var ci = new b2ContactImpulse { normalImpulses = new[] { impulse } };
				listener?.PostSolve(contact, ref ci);
			}
		}

		List<(b2Contact, float)> Collide()
		{
			var impulses = new List<(b2Contact, float)>();
			var now = new HashSet<(b2Fixture, b2Fixture)>();
			for (int i = 0; i < bodies.Count; i++)
			{
				for (int k = i + 1; k < bodies.Count; k++)
				{
					var a = bodies[i];
					var b = bodies[k];
					if (a.InverseMass + b.InverseMass == 0 || a.joints.Any(j => !j.CollideConnected && (j.GetBodyA() == b || j.GetBodyB() == b)))
						continue;
					for (var fa = a.FixtureList; fa != null; fa = fa.Next)
					{
						for (var fb = b.FixtureList; fb != null; fb = fb.Next)
						{
							if (!fa.CollidesWith(fb) || !Overlap(fa, fb, out var push))
								continue;
							now.Add((fa, fb));
							var contact = new b2Contact(fa, fb);
							if (!touching.Contains((fa, fb)))
								listener?.BeginContact(contact);
							listener?.PreSolve(contact, contact.GetManifold());
							float share = a.InverseMass / (a.InverseMass + b.InverseMass);
							var speed = (a.Position - a.previous) - (b.Position - b.previous);
							a.MoveBy(share * push);
							b.MoveBy((share - 1) * push);
							float n = push.Length;
							float closing = n > 0 ? Math.Abs((speed.x * push.x + speed.y * push.y) / n) / LastStep : 0;
							impulses.Add((contact, closing / (a.InverseMass + b.InverseMass)));
						}
					}
				}
			}
			foreach (var pair in touching.Where(p => !now.Contains(p)).ToList())
				listener?.EndContact(new b2Contact(pair.Item1, pair.Item2));
			touching.Clear();
			touching.UnionWith(now);
			return impulses;
		}

		/// <summary>
		/// Whether the two fixtures' boxes overlap, and how far to move the first out of the
		/// second along the shorter way.
		/// </summary>
		static bool Overlap(b2Fixture fa, b2Fixture fb, out b2Vec2 push)
		{
			// Every shape is tested as an unrotated box, and a circle as the square around it,
			// unlike Box2D's exact tests of rotated shapes and circles.
			var ha = fa.Shape.HalfExtents;
			var hb = fb.Shape.HalfExtents;
			var d = fa.Body.Position - fb.Body.Position;
			float ox = ha.x + hb.x - Math.Abs(d.x);
			float oy = ha.y + hb.y - Math.Abs(d.y);
			push = ox < oy ? new b2Vec2(d.x < 0 ? -ox : ox, 0) : new b2Vec2(0, d.y < 0 ? -oy : oy);
			return ox > 0 && oy > 0;
		}
	}
}

namespace Box2D.Dynamics.Contacts
{
	public class b2Contact
	{
		readonly b2Fixture a;
		readonly b2Fixture b;
		/// <summary>
		/// Every contact claims one point, where Box2D's manifolds hold one or two.
		/// </summary>
		readonly b2Manifold manifold = new b2Manifold { pointCount = 1 };

		internal b2Contact(b2Fixture a, b2Fixture b)
		{
			this.a = a;
			this.b = b;
		}

		public b2Fixture GetFixtureA() => a;

		public b2Fixture GetFixtureB() => b;

		public b2Manifold GetManifold() => manifold;
	}
}

namespace Box2D.Dynamics.Joints
{
	public abstract class b2JointDef
	{
		public b2Body BodyA;
		public b2Body BodyB;
		public bool CollideConnected;
	}

	public class b2MouseJointDef : b2JointDef
	{
		public b2Vec2 target;
		public float maxForce;
		public float frequencyHz = 5;
	}

	public class b2RevoluteJointDef : b2JointDef
	{
		public b2Vec2 localAnchorA;
		public b2Vec2 localAnchorB;
		public bool enableLimit;
		public float lowerAngle;
		public float upperAngle;
		public bool enableMotor;
		public float maxMotorTorque;
	}

	public class b2WeldJointDef : b2JointDef
	{
		public b2Vec2 localAnchorA;
		public b2Vec2 localAnchorB;
	}

	public abstract class b2Joint
	{
		readonly b2Body bodyA;
		readonly b2Body bodyB;

		protected b2Joint(b2JointDef def)
		{
			bodyA = def.BodyA;
			bodyB = def.BodyB;
			CollideConnected = def.CollideConnected;
		}

		public bool CollideConnected { get; }

		public b2Body GetBodyA() => bodyA;

		public b2Body GetBodyB() => bodyB;

		internal virtual void Solve()
		{
		}
	}

	public class b2MouseJoint : b2Joint
	{
		b2Vec2 target;
		float maxForce;
		readonly float frequencyHz;

		public b2MouseJoint(b2MouseJointDef def) : base(def)
		{
			target = def.target;
			maxForce = def.maxForce;
			frequencyHz = def.frequencyHz;
		}

		public void SetTarget(b2Vec2 t) => target = t;

		public float GetMaxForce() => maxForce;

		public void SetMaxForce(float force) => maxForce = force;

		/// <summary>
		/// The acceleration a spring of the joint's frequency gives the body toward the target,
		/// held to the joint's greatest force.
		/// </summary>
		internal b2Vec2 Pull(b2Body body)
		{
			if (body != GetBodyB())
				return new b2Vec2();
			float k = (float)(2 * Math.PI * frequencyHz);
			var accel = k * k * (target - body.Position) - (2 * k) * body.LinearVelocity;
			float limit = maxForce / body.Mass;
			float length = accel.Length;
			return length > limit ? (length > 0 ? (limit / length) * accel : accel) : accel;
		}
	}

	/// <summary>
	/// Holds an anchor of each body at the same point.
	/// </summary>
	public class b2AnchorJoint : b2Joint
	{
		readonly b2Vec2 localA;
		readonly b2Vec2 localB;

		protected b2AnchorJoint(b2JointDef def, b2Vec2 localA, b2Vec2 localB) : base(def)
		{
			this.localA = localA;
			this.localB = localB;
		}

		/// <summary>
		/// The last correction divided by the step, as the force that held the bodies together.
		/// </summary>
		public b2Vec2 GetReactionForce(float inv_dt)
		{
			// Here this is inv_dt times the last position gap, where Box2D multiplies the joint's
			// impulse.
			return inv_dt * correction;
		}

		b2Vec2 correction;

		internal override void Solve()
		{
			var a = GetBodyA();
			var b = GetBodyB();
			float total = a.InverseMass + b.InverseMass;
			if (total == 0)
				return;
			var gap = b.WorldPoint(localB) - a.WorldPoint(localA);
			correction = gap;
			a.MoveBy((a.InverseMass / total) * gap);
			b.MoveBy((-b.InverseMass / total) * gap);
		}
	}

	public class b2RevoluteJoint : b2AnchorJoint
	{
		/// <summary>
		/// The limit and motor settings are ignored: the joint only holds the anchors together.
		/// </summary>
		public b2RevoluteJoint(b2RevoluteJointDef def) : base(def, def.localAnchorA, def.localAnchorB)
		{
		}
	}

	public class b2WeldJoint : b2AnchorJoint
	{
		/// <summary>
		/// Unlike Box2D's weld, this keeps no angle between the bodies; only the anchors are held.
		/// </summary>
		public b2WeldJoint(b2WeldJointDef def) : base(def, def.localAnchorA, def.localAnchorB)
		{
		}
	}
}
