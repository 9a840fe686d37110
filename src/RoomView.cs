using System;
using System.Collections.Generic;
using System.Linq;
using Box2D.Collision.Shapes;
using Box2D.Common;
using Box2D.Dynamics;
using CocosSharp;
using ExtensionMethods;

namespace BriroVia
{
	/// <summary>
	/// Shows one room: its picture, and a view for each object standing in it (held objects are
	/// drawn by their holders). While on screen it steps the room's physics and the continuous
	/// interactions each frame.
	/// </summary>
	public class RoomView : DHView
	{
		/// <summary>
		/// Box2D works in metres; the room has 90 points to the metre, and y grows upward there.
		/// </summary>
		internal const float PointsPerMetre = 90;

		readonly Dictionary<string, FISound> sounds = new Dictionary<string, FISound>();
		readonly List<ObjectView> interacting = new List<ObjectView>();
		readonly HashSet<ObjectView> initialised = new HashSet<ObjectView>();
		Dictionary<DHObject, ObjectView> viewCache;
		b2World world;
		AVAudioPlayer backgroundSound;

		public RoomView(DHRoom room) : base(CGRect.Make(0, 0, room.Width, room.Height))
		{
			Room = room;
			AnchorPoint = new CCPoint(0, 0);
			var image = DHImage.ImageNamed(room.Image);
			if (image != null)
				Layer.Contents = image.CGImage;
			Schedule(Update);
		}

		public DHRoom Room { get; }

		/// <summary>
		/// True while the room is on show and its objects move.
		/// </summary>
		public bool Animating { get; set; }

		public void ContentsNeedLayout()
		{
			SetNeedsLayout();
		}

		public override void LayoutSubviews()
		{
			LayoutContents();
		}

		/// <summary>
		/// Makes the object views match the room: a view for each object in it, none for those
		/// gone, each at its object's place and depth.
		/// </summary>
		public void LayoutContents()
		{
			var objects = Room.Objects.Where(o => !o.Destroyed).ToList();
			foreach (var v in Subviews.OfType<ObjectView>().ToList())
			{
				if (v.GhostOf == null && !objects.Contains(v.Object))
					v.RemoveFromSuperview();
			}
			ClearObjectViewCache();
			var added = new List<ObjectView>();
			foreach (var o in objects)
			{
				var v = Subviews.OfType<ObjectView>().FirstOrDefault(s => s.Object == o && s.GhostOf == null);
				if (v == null)
				{
					v = new ObjectView(o);
					AddSubview(v);
					added.Add(v);
				}
				// A door stands on its hinge, open or shut, as a tap leaves it.
				if (o.door)
					v.DoCocosDoorTransform();
				else
					v.Center = o.Center;
				v.Layer.ZPosition = (int)(o.Z * 200);
			}
			foreach (var v in added)
			{
				v.DrawRect();
				InitialiseAnimations(v);
			}
		}

		/// <summary>
		/// The object's "animation" runs once; its animator and "always" interactions from now on.
		/// </summary>
		void InitialiseAnimations(ObjectView v)
		{
			if (v.AnimationsDisabled || !initialised.Add(v))
				return;
			var action = v.Object.animation_name == null ? null : Animations.GetAction(v.Object.animation_name);
			try
			{
				action?.Invoke(v);
			}
			catch (Exception e)
			{
				Utils.Log("animation " + v.Object.animation_name + " of " + v.Object.Name + " failed: " + e);
			}
			if (v.Object.Animator_method != null)
				Animator.SharedAnimator.Animate(v, v.Object.Animator_method);
			foreach (var interaction in v.Object.Interactions)
			{
				if (interaction.Always)
					Animator.SharedAnimator.AnimateInteraction(v, interaction);
			}
		}

		public void ClearObjectViewCache()
		{
			viewCache = null;
		}

		public ObjectView FindObjectView(DHObject ob)
		{
			if (ob == null)
				return null;
			if (viewCache == null)
			{
				viewCache = new Dictionary<DHObject, ObjectView>();
				foreach (var v in AllSubViews.OfType<ObjectView>())
				{
					if (v.GhostOf == null && !viewCache.ContainsKey(v.Object))
						viewCache[v.Object] = v;
				}
			}
			viewCache.TryGetValue(ob, out var view);
			return view;
		}

		public ObjectView FindObjectViewWithName(string name)
		{
			return AllSubViews.OfType<ObjectView>().FirstOrDefault(v => v.Object.Name.IsEqualToString(name));
		}

		public ObjectView FindObjectViewWithNameNotHeld(string name)
		{
			return AllSubViews.OfType<ObjectView>().FirstOrDefault(v => v.Object.Name.IsEqualToString(name) && !v.Object.held);
		}

		public List<ObjectView> GetAllObjectViewsForInteraction()
		{
			return AllSubViews.OfType<ObjectView>().Where(v => !v.Hidden).ToList();
		}

		public void AddInteractingObjectView(ObjectView view)
		{
			if (!interacting.Contains(view))
				interacting.Add(view);
		}

		public void RemoveInteractingObjectView(ObjectView view)
		{
			interacting.Remove(view);
		}

		/// <summary>
		/// How deep the wall behind the point stands: the front of the walls there, or 0.
		/// </summary>
		public float GetWallZatPoint(CCPoint point)
		{
			float z = 0;
			foreach (var o in Room.Objects)
			{
				if (o.IsType("wall") && point.X >= CGRect.GetMinX(o.Rect) && point.X <= CGRect.GetMaxX(o.Rect))
					z = Math.Max(z, o.Z);
			}
			return z;
		}

		/// <summary>
		/// Whether a part of the person, as a rectangle in the room, shows: no object in front of
		/// the person covers it, but the one left out.
		/// </summary>
		public bool IsPartVisibleRectExclude(ObjectView person, CGRect rect, ObjectView exclude)
		{
			var top = person;
			while (top.superview is ObjectView holder)
				top = holder;
			foreach (var v in Subviews.OfType<ObjectView>())
			{
				if (v == top || v == exclude || v.Hidden || v.Alpha <= 0 || v.Layer.ZPosition <= top.Layer.ZPosition)
					continue;
				var f = v.Frame;
				if (CGRect.GetMinX(f) <= CGRect.GetMinX(rect) && CGRect.GetMaxX(f) >= CGRect.GetMaxX(rect) && CGRect.GetMinY(f) <= CGRect.GetMinY(rect) && CGRect.GetMaxY(f) >= CGRect.GetMaxY(rect))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Plays a sound of the room that is kept until it ends, whatever happens to the object
		/// that made it.
		/// </summary>
		public FISound PlaySoundMustFinish(string name, bool polyphonic = true)
		{
			if (!sounds.TryGetValue(name, out var sound))
			{
				sound = FISound.LoadSoundNamed(name, polyphonic);
				sounds[name] = sound;
			}
			sound.Play();
			return sound;
		}

		public void StopSound(string name)
		{
			if (sounds.TryGetValue(name, out var sound))
				sound.Stop();
		}

		public AVAudioPlayer PlayBackgroundSound(string file)
		{
			StopBackgroundSound();
			backgroundSound = new AVAudioPlayer();
			backgroundSound.LoadFile(file);
			backgroundSound.Play();
			return backgroundSound;
		}

		public void StopBackgroundSound()
		{
			backgroundSound?.Stop();
		}

		/// <summary>
		/// Gives the view's object a body in the room's physics, as big as the object, placed
		/// where it is.
		/// </summary>
		public void AddPhysicalBodyForView(ObjectView view)
		{
			if (view.B2Body != null)
				return;
			if (world == null)
			{
				world = new b2World(new b2Vec2(0, -9.8f));
				world.SetContactListener(new Box2DContactListener());
			}
			var center = ConvertPointFromView(view.Center, view.superview);
			var def = new b2BodyDef();
			def.type = b2BodyType.b2_dynamicBody;
			def.position.Set(center.X / PointsPerMetre, (Room.Height - center.Y) / PointsPerMetre);
			def.userData = view;
			var body = world.CreateBody(def);
			var shape = new b2PolygonShape();
			shape.SetAsBox(view.Object.Width / 2 / PointsPerMetre, view.Object.Height / 2 / PointsPerMetre);
			var fixture = new b2FixtureDef();
			fixture.shape = shape;
			fixture.density = 1;
			body.CreateFixture(fixture);
			view.B2Body = body;
		}

		void Update(float dt)
		{
			if (!Animating)
				return;
			if (world != null)
			{
				world.Step(dt, 8, 3);
				foreach (var body in world.Bodies)
				{
					if (body.UserData is not ObjectView v || v.superview == null)
						continue;
					if (v.Object.Moving)
					{
						// A body that a finger drags follows its view.
						var c = ConvertPointFromView(v.Center, v.superview);
						body.SetTransform(new b2Vec2(c.X / PointsPerMetre, (Room.Height - c.Y) / PointsPerMetre), body.Angle);
						body.LinearVelocity = new b2Vec2();
					}
					else if (body.BodyType == b2BodyType.b2_dynamicBody)
					{
						v.Center = v.superview.ConvertPointFromView(new CCPoint(body.Position.x * PointsPerMetre, Room.Height - body.Position.y * PointsPerMetre), this);
						v.Rotation = -body.Angle * 180 / (float)Math.PI;
						v.Object.Center = v.Center;
					}
				}
			}
			foreach (var v in interacting.ToList())
			{
				if (v.InteractingWith != null && v.InteractingWithAction != null && !Interactions.Invoke(v.InteractingWithAction.Action, v.InteractingWith, v))
					v.InteractingWith = null;
			}
		}
	}
}
