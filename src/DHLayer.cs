using System.Collections.Generic;
using System.Linq;
using CocosSharp;

namespace BriroVia
{
	/// <summary>
	/// A view's layer, or a layer of its own: its picture (Contents, shown by its sprite), depth,
	/// anchor, size and mask. A view's layer works on the view itself.
	/// </summary>
	public class DHLayer
	{
		readonly DHView view;
		readonly CCNode node;
		CCSprite contentSprite;
		CGRect frame = CGRect.Make(0, 0, 0, 0);

		public DHLayer()
		{
			node = new CCNode();
		}

		internal DHLayer(DHView view)
		{
			this.view = view;
			node = view;
		}

		/// <summary>
		/// The sprite that shows Contents, made on first use.
		/// </summary>
		public CCSprite sprite
		{
			get
			{
				if (contentSprite == null)
				{
					contentSprite = new CCSprite { FlipY = true, ZOrder = -2 };
					node.AddChild(contentSprite);
					Relayout();
				}
				return contentSprite;
			}
		}

		/// <summary>
		/// The picture: a sprite (as DHImage.CGImage gives) or a MonoGame texture.
		/// </summary>
		public object Contents
		{
			get => contentSprite;
			set
			{
				switch (value)
				{
					case CCSprite s:
						sprite.SpriteFrame = s.SpriteFrame;
						break;
					case Microsoft.Xna.Framework.Graphics.Texture2D t:
						sprite.Texture = new CCTexture2D(t);
						break;
					default:
						sprite.SpriteFrame = null;
						break;
				}
				Relayout();
			}
		}

		/// <summary>
		/// Fits the picture to the bounds, centred.
		/// </summary>
		internal void Relayout()
		{
			if (contentSprite == null)
				return;
			var b = Bounds;
			var a = AnchorPoint;
			contentSprite.Position = view == null ? new CCPoint(b.size.Width / 2, b.size.Height / 2) : new CCPoint((0.5f - a.X) * b.size.Width, (0.5f - a.Y) * b.size.Height);
			var size = contentSprite.ContentSize;
			contentSprite.ScaleX = size.Width > 0 ? b.size.Width / size.Width : 1;
			contentSprite.ScaleY = size.Height > 0 ? b.size.Height / size.Height : 1;
		}

		public int ZPosition
		{
			get => node.ZOrder;
			set => node.ZOrder = value;
		}

		public int ZOrder
		{
			get => node.ZOrder;
			set => node.ZOrder = value;
		}

		public CCPoint AnchorPoint
		{
			get => node.AnchorPoint;
			set => node.AnchorPoint = value;
		}

		public CCPoint Position
		{
			get => node.Position;
			set => node.Position = value;
		}

		public float Scale
		{
			get => node.Scale;
			set => node.Scale = value;
		}

		public float ScaleX
		{
			get => node.ScaleX;
			set => node.ScaleX = value;
		}

		public float ScaleY
		{
			get => node.ScaleY;
			set => node.ScaleY = value;
		}

		public bool Hidden
		{
			get => view?.Hidden ?? !node.Visible;
			set
			{
				if (view != null)
					view.Hidden = value;
				else
					node.Visible = !value;
			}
		}

		public CGRect Frame
		{
			get => view?.Frame ?? frame;
			set
			{
				if (view != null)
					view.Frame = value;
				else
				{
					frame = value;
					node.Position = value.origin;
					Relayout();
				}
			}
		}

		public CGRect Bounds
		{
			get => view?.Bounds ?? CGRect.Make(0, 0, frame.size.Width, frame.size.Height);
			set
			{
				if (view != null)
					view.Bounds = value;
				else
				{
					frame = CGRect.Make(frame.origin.X, frame.origin.Y, value.size.Width, value.size.Height);
					Relayout();
				}
			}
		}

		/// <summary>
		/// Drawn without smoothing.
		/// </summary>
		public bool Alias
		{
			get => !sprite.IsAntialiased;
			set => sprite.IsAntialiased = !value;
		}

		/// <summary>
		/// The layer whose picture cuts this one out; kept, as nothing is drawn here.
		/// </summary>
		public DHLayer Mask { get; set; }

		public void AddSublayer(DHLayer layer)
		{
			layer.node.RemoveFromParent(false);
			node.AddChild(layer.node);
		}

		/// <summary>
		/// The pictures drawn inside this layer besides its own, those of subviews left out.
		/// </summary>
		public List<CCNode> Sublayers
		{
			get
			{
				var found = new List<CCNode>();
				Collect(node, found);
				return found;
			}
		}

		void Collect(CCNode n, List<CCNode> found)
		{
			foreach (var child in n.Children)
			{
				if (child is DHView || child == contentSprite || (view != null && child == view.Sprite))
					continue;
				if (child is CCSprite)
					found.Add(child);
				Collect(child, found);
			}
		}
	}
}
