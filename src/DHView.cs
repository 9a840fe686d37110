using System;
using System.Collections.Generic;
using System.Linq;
using CocosSharp;

namespace BriroVia
{
	/// <summary>
	/// A UIKit-like view on a CocosSharp node. Geometry is UIKit's: Frame and Center are in the
	/// superview's bounds, whose origin is its top left corner, with y growing downward (the root
	/// of the views is flipped once, so sprites show with FlipY). The node sits where the anchor
	/// point is, so a child's Position is its Center less its superview's anchor offset.
	/// </summary>
	public class DHView : CCNode, IDisposable
	{
		readonly List<DHView> subviewList = new List<DHView>();
		readonly List<DHAnimationState> animations = new List<DHAnimationState>();
		DHView parentView;
		CCPoint center;
		CGRect bounds = CGRect.Make(0, 0, 0, 0);
		CCPoint anchor = new CCPoint(0.5f, 0.5f);
		float alpha = 1;
		bool hidden;
		bool visible = true;
		CCColor4B backgroundColor;
		DHLayer layer;
		CCSprite3D sprite;

		static readonly HashSet<DHView> needsLayout = new HashSet<DHView>();
		static readonly HashSet<DHView> needsDisplay = new HashSet<DHView>();
		static readonly object displayCycle = new object();
		static List<DHAnimationTrack> recording;
		static float recordingRepeatCount;

		static DHView()
		{
			CCScheduler.Shared.Schedule(RunDisplayCycle, displayCycle, 0);
		}

		public DHView() : this(CGRect.Make(0, 0, 0, 0))
		{
		}

		public DHView(CGRect frame)
		{
			IsOpacityCascaded = true;
			Frame = frame;
		}

		public DHLayer Layer => layer ??= new DHLayer(this);

		/// <summary>
		/// The view's picture, centred in its bounds whatever the anchor.
		/// </summary>
		public CCSprite3D Sprite
		{
			get => sprite;
			set
			{
				sprite = value;
				if (value != null)
					value.Position = PictureCentre;
			}
		}

		public string Uuid { get; set; }

		public bool MPCignore { get; set; }

		public bool UserInteractionEnabled { get; set; } = true;

		public bool ClipsToBounds { get; set; }

		public float Rotate3DangleX { get; set; }

		public float Rotate3DangleY { get; set; }

		public DHView Superview => parentView;

		public DHView superview => parentView;

		/// <summary>
		/// The subviews, back to front: a copy, as in UIKit, so they can be restacked while walked.
		/// </summary>
		public List<DHView> Subviews => new List<DHView>(subviewList);

		public List<DHView> subviews => Subviews;

		/// <summary>
		/// Every view below this one, depth first.
		/// </summary>
		public List<DHView> AllSubViews
		{
			get
			{
				var all = new List<DHView>();
				foreach (var v in subviewList)
				{
					all.Add(v);
					all.AddRange(v.AllSubViews);
				}
				return all;
			}
		}

		/// <summary>
		/// The centre of the bounds, from the anchor.
		/// </summary>
		CCPoint PictureCentre => new CCPoint((0.5f - anchor.X) * bounds.size.Width, (0.5f - anchor.Y) * bounds.size.Height);

		CCPoint AnchorOffset => new CCPoint(anchor.X * bounds.size.Width, anchor.Y * bounds.size.Height);

		public CCPoint Center
		{
			get => center;
			set
			{
				Record(DHAnimationProperty.Center, center.X, center.Y);
				center = value;
				Position = parentView == null ? value : value - parentView.AnchorOffset;
			}
		}

		public CGRect Bounds
		{
			get => bounds;
			set
			{
				Record(DHAnimationProperty.Bounds, bounds.origin.X, bounds.origin.Y, bounds.size.Width, bounds.size.Height);
				bounds = value;
				ContentsMoved();
				SetNeedsLayout();
			}
		}

		/// <summary>
		/// The box the view covers in its superview, scale included.
		/// </summary>
		public CGRect Frame
		{
			get
			{
				float w = bounds.size.Width * Math.Abs(ScaleX), h = bounds.size.Height * Math.Abs(ScaleY);
				return CGRect.Make(center.X - anchor.X * w, center.Y - anchor.Y * h, w, h);
			}
			set
			{
				Bounds = CGRect.Make(bounds.origin.X, bounds.origin.Y, value.size.Width, value.size.Height);
				Center = new CCPoint(value.origin.X + anchor.X * value.size.Width, value.origin.Y + anchor.Y * value.size.Height);
			}
		}

		/// <summary>
		/// The point, 0 to 1 of the bounds from the top left, that Center names and the view turns
		/// and scales about.
		/// </summary>
		public override CCPoint AnchorPoint
		{
			get => anchor;
			set
			{
				anchor = value;
				ContentsMoved();
			}
		}

		/// <summary>
		/// Puts the subviews and the sprite back where their centers say, after the anchor or the
		/// size has changed.
		/// </summary>
		void ContentsMoved()
		{
			foreach (var v in subviewList)
				v.Center = v.center;
			if (Sprite != null && Sprite.Parent == this)
				Sprite.Position = PictureCentre;
			layer?.Relayout();
		}

		public float Alpha
		{
			get => alpha;
			set
			{
				Record(DHAnimationProperty.Alpha, alpha);
				alpha = value;
				Opacity = (byte)(Math.Clamp(value, 0, 1) * 255);
				UpdateColor();
			}
		}

		public bool Hidden
		{
			get => hidden;
			set
			{
				hidden = value;
				base.Visible = visible && !hidden;
			}
		}

		/// <summary>
		/// Shown or not, apart from Hidden: the view shows when it is visible and not hidden.
		/// </summary>
		public override bool Visible
		{
			get => visible;
			set
			{
				visible = value;
				base.Visible = visible && !hidden;
			}
		}

		public CCColor4B BackgroundColor
		{
			get => backgroundColor;
			set
			{
				backgroundColor = value;
				UpdateColor();
			}
		}

		public virtual void UpdateColor()
		{
		}

		public override float ScaleX
		{
			get => base.ScaleX;
			set
			{
				Record(DHAnimationProperty.ScaleX, base.ScaleX);
				base.ScaleX = value;
			}
		}

		public override float ScaleY
		{
			get => base.ScaleY;
			set
			{
				Record(DHAnimationProperty.ScaleY, base.ScaleY);
				base.ScaleY = value;
			}
		}

		/// <summary>
		/// UIKit's: positive turns clockwise on screen, where y grows downward (the node's own
		/// rotation, inside the flipped root, turns the other way).
		/// </summary>
		public override float Rotation
		{
			get => -base.Rotation;
			set
			{
				Record(DHAnimationProperty.Rotation, Rotation);
				base.Rotation = -value;
			}
		}

		public void SetIdentityTransform()
		{
			Rotation = 0;
			Scale = 1;
			SkewX = 0;
			SkewY = 0;
		}

		public virtual void AddSubview(DHView view)
		{
			view.parentView?.subviewList.Remove(view);
			view.RemoveFromParent(false);
			subviewList.Add(view);
			view.parentView = this;
			AddChild(view);
			view.Center = view.center;
		}

		public void InsertSubviewAtIndex(DHView view, int index)
		{
			AddSubview(view);
			subviewList.Remove(view);
			subviewList.Insert(Math.Min(index, subviewList.Count), view);
			RestackSubviews();
		}

		public void BringSubviewToFront(DHView view)
		{
			if (subviewList.Remove(view))
			{
				subviewList.Add(view);
				RestackSubviews();
			}
		}

		public void SendSubviewToBack(DHView view)
		{
			if (subviewList.Remove(view))
			{
				subviewList.Insert(0, view);
				RestackSubviews();
			}
		}

		/// <summary>
		/// Among subviews of one z-order, the later in the list is drawn on top.
		/// </summary>
		void RestackSubviews()
		{
			foreach (var v in subviewList)
				v.ZOrder = v.ZOrder;
		}

		public virtual void RemoveFromSuperview()
		{
			if (parentView != null)
			{
				parentView.subviewList.Remove(this);
				parentView = null;
			}
			RemoveFromParent(false);
		}

		/// <summary>
		/// A point in this view's bounds, in world space.
		/// </summary>
		CCPoint ToWorld(CCPoint p)
		{
			return AffineWorldTransform.Transform(p - AnchorOffset);
		}

		CCPoint FromWorld(CCPoint world)
		{
			return AffineWorldTransform.Inverse.Transform(world) + AnchorOffset;
		}

		/// <summary>
		/// A null view stands for the window: world space, with y growing downward.
		/// </summary>
		static CCPoint WindowToWorld(CCPoint p) => new CCPoint(p.X, WindowHeight - p.Y);

		static float WindowHeight => CCApplication.Current?.MainWindow?.WindowSizeInPixels.Height ?? 0;

		public CCPoint ConvertPointToView(CCPoint point, DHView view)
		{
			var world = ToWorld(point);
			return view == null ? WindowToWorld(world) : view.FromWorld(world);
		}

		public CCPoint ConvertPointFromView(CCPoint point, DHView view)
		{
			return FromWorld(view == null ? WindowToWorld(point) : view.ToWorld(point));
		}

		/// <summary>
		/// A point in the superview's bounds, in this view's.
		/// </summary>
		public CCPoint ConvertPointFromParentView(CCPoint point)
		{
			return ConvertPointFromView(point, parentView);
		}

		public CGRect ConvertRectToView(CGRect rect, DHView view)
		{
			return Box(Corners(rect).Select(c => ConvertPointToView(c, view)));
		}

		public CGRect ConvertRectFromView(CGRect rect, DHView view)
		{
			return Box(Corners(rect).Select(c => ConvertPointFromView(c, view)));
		}

		static IEnumerable<CCPoint> Corners(CGRect r)
		{
			yield return new CCPoint(CGRect.GetMinX(r), CGRect.GetMinY(r));
			yield return new CCPoint(CGRect.GetMaxX(r), CGRect.GetMinY(r));
			yield return new CCPoint(CGRect.GetMinX(r), CGRect.GetMaxY(r));
			yield return new CCPoint(CGRect.GetMaxX(r), CGRect.GetMaxY(r));
		}

		static CGRect Box(IEnumerable<CCPoint> points)
		{
			var p = points.ToList();
			float x = p.Min(c => c.X), y = p.Min(c => c.Y);
			return CGRect.Make(x, y, p.Max(c => c.X) - x, p.Max(c => c.Y) - y);
		}

		/// <summary>
		/// The deepest view that takes a touch at the point, given in this view's bounds; the
		/// frontmost subview is asked first.
		/// </summary>
		public virtual DHView HitTest(CCPoint point)
		{
			if (hidden || !visible || !UserInteractionEnabled || alpha < 0.01f)
				return null;
			if (!CGRect.ContainsPoint(CGRect.Make(0, 0, bounds.size.Width, bounds.size.Height), point))
				return null;
			foreach (var v in Children.OfType<DHView>().Reverse().ToList())
			{
				var hit = v.HitTest(v.ConvertPointFromView(point, this));
				if (hit != null)
					return hit;
			}
			return this;
		}

		public void SetNeedsLayout()
		{
			needsLayout.Add(this);
		}

		public void SetNeedsDisplay()
		{
			needsDisplay.Add(this);
		}

		public virtual void LayoutSubviews()
		{
		}

		public virtual void DrawRect(CGRect rect)
		{
		}

		public void DrawRect()
		{
			DrawRect(Bounds);
		}

		/// <summary>
		/// Masks are not drawn here, so there is nothing to redo.
		/// </summary>
		public void SetMaskDirty()
		{
		}

		/// <summary>
		/// Lays out and draws the views that asked for it since the last frame.
		/// </summary>
		static void RunDisplayCycle(float dt)
		{
			while (needsLayout.Count > 0 || needsDisplay.Count > 0)
			{
				var layout = needsLayout.ToList();
				needsLayout.Clear();
				foreach (var v in layout)
					v.LayoutSubviews();
				var display = needsDisplay.ToList();
				needsDisplay.Clear();
				foreach (var v in display)
					v.DrawRect(v.Bounds);
			}
		}

		public string GetUuidSuffix()
		{
			int i = Uuid?.IndexOf('+') ?? -1;
			return i < 0 ? null : Uuid.Substring(i + 1);
		}

		public void RemoveUuidSuffix()
		{
			int i = Uuid?.IndexOf('+') ?? -1;
			if (i >= 0)
				Uuid = Uuid.Substring(0, i);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			StopAllActions();
		}

		public void CancelMoveAnim()
		{
			foreach (var a in animations)
				a.Cancel(DHAnimationProperty.Center);
		}

		public void CancelScaleAnim()
		{
			foreach (var a in animations)
			{
				a.Cancel(DHAnimationProperty.ScaleX);
				a.Cancel(DHAnimationProperty.ScaleY);
			}
		}

		internal List<DHAnimationState> RunningAnimations => animations;

		void Record(DHAnimationProperty property, params float[] from)
		{
			if (recording != null && !recording.Any(t => t.View == this && t.Property == property))
				recording.Add(new DHAnimationTrack(this, property, from));
		}

		internal float[] Read(DHAnimationProperty property)
		{
			switch (property)
			{
				case DHAnimationProperty.Center:
					return new[] { center.X, center.Y };
				case DHAnimationProperty.Bounds:
					return new[] { bounds.origin.X, bounds.origin.Y, bounds.size.Width, bounds.size.Height };
				case DHAnimationProperty.Alpha:
					return new[] { alpha };
				case DHAnimationProperty.ScaleX:
					return new[] { ScaleX };
				case DHAnimationProperty.ScaleY:
					return new[] { ScaleY };
				default:
					return new[] { Rotation };
			}
		}

		internal void Write(DHAnimationProperty property, float[] v)
		{
			switch (property)
			{
				case DHAnimationProperty.Center:
					Center = new CCPoint(v[0], v[1]);
					break;
				case DHAnimationProperty.Bounds:
					Bounds = CGRect.Make(v[0], v[1], v[2], v[3]);
					break;
				case DHAnimationProperty.Alpha:
					Alpha = v[0];
					break;
				case DHAnimationProperty.ScaleX:
					ScaleX = v[0];
					break;
				case DHAnimationProperty.ScaleY:
					ScaleY = v[0];
					break;
				default:
					Rotation = v[0];
					break;
			}
		}

		public static void Animate(double duration, Action animations, Action<bool> completion = null)
		{
			Animate(duration, 0, UIViewAnimationOption.CurveEaseInOut, animations, completion);
		}

		/// <summary>
		/// Runs the block, then moves each view property it changed from its old value to the new
		/// one over the duration, after the delay. The completion is told whether the animations
		/// ran to their end.
		/// </summary>
		public static void Animate(double duration, double delay, UIViewAnimationOption options, Action animations, Action<bool> completion = null)
		{
			var outer = recording;
			var outerRepeatCount = recordingRepeatCount;
			var tracks = new List<DHAnimationTrack>();
			recording = tracks;
			recordingRepeatCount = 0;
			float repeatCount;
			try
			{
				animations();
			}
			finally
			{
				repeatCount = recordingRepeatCount;
				recording = outer;
				recordingRepeatCount = outerRepeatCount;
			}
			foreach (var t in tracks)
			{
				t.To = t.View.Read(t.Property);
				t.View.Write(t.Property, t.From);
			}
			var group = new DHAnimationGroup(completion);
			var byView = tracks.GroupBy(t => t.View).ToList();
			if (byView.Count == 0)
			{
				if (completion != null)
					new TimerCall<bool>(completion, true, (float)(delay + duration));
				return;
			}
			foreach (var g in byView)
				g.Key.RunAction(new DHAnimation((float)duration, (float)delay, options, repeatCount, g.ToList(), group));
		}

		/// <summary>
		/// Inside an animation block: how many times the animation runs before it ends.
		/// </summary>
		public static void SetAnimationRepeatCount(float count)
		{
			recordingRepeatCount = count;
		}
	}
}
