// Stand-in for the CocosSharp engine (a renderer): the node tree with its transforms, opacity,
// z-order and visibility, actions and schedules run each frame, and touch listeners. Nothing is
// drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CocosSharp
{
	public class CCCamera
	{
		public CCPoint3 CenterInWorldspace { get; set; }
		public CCPoint3 TargetInWorldspace { get; set; }
	}

	public class CCNode
	{
		readonly List<CCNode> children = new List<CCNode>();
		readonly List<CCEventListener> listeners = new List<CCEventListener>();
		int zOrder;
		long arrival;
		static long arrivals;
		CCCamera camera;

		public CCNode Parent { get; private set; }

		public virtual CCPoint Position { get; set; }

		public virtual CCPoint AnchorPoint { get; set; }

		public virtual CCSize ContentSize { get; set; }

		float rotation;

		/// <summary>
		/// Degrees clockwise; the transform reads what was set here, whatever a subclass shows.
		/// </summary>
		public virtual float Rotation { get => rotation; set => rotation = value; }

		public virtual float ScaleX { get; set; } = 1;

		public virtual float ScaleY { get; set; } = 1;

		/// <summary>
		/// Reads the X scale; sets both.
		/// </summary>
		public virtual float Scale
		{
			get => ScaleX;
			set
			{
				ScaleX = value;
				ScaleY = value;
			}
		}

		public float SkewX { get; set; }

		public float SkewY { get; set; }

		bool visible = true;

		public virtual bool Visible
		{
			get => visible;
			set => visible = value;
		}

		/// <summary>
		/// Whether the engine draws the node, whatever a subclass reports as Visible.
		/// </summary>
		internal bool Shown => visible;

		public virtual byte Opacity { get; set; } = 255;

		public bool IsOpacityCascaded { get; set; }

		public CCCamera Camera
		{
			get => camera ??= new CCCamera();
			set => camera = value;
		}

		public int ZOrder
		{
			get => zOrder;
			set
			{
				zOrder = value;
				arrival = ++arrivals;
			}
		}

		/// <summary>
		/// The opacity shown: the node's own, times its parent's where the parent cascades it.
		/// </summary>
		public byte DisplayedOpacity => Parent != null && Parent.IsOpacityCascaded ? (byte)(Opacity * Parent.DisplayedOpacity / 255) : Opacity;

		/// <summary>
		/// The children in drawing order: by z-order, then by the order they came in.
		/// </summary>
		public CCRawList<CCNode> Children => new CCRawList<CCNode>(children.OrderBy(c => c.zOrder).ThenBy(c => c.arrival), false);

		public int ChildrenCount => children.Count;

		public void AddChild(CCNode child)
		{
			AddChild(child, child.zOrder);
		}

		public void AddChild(CCNode child, int zOrder)
		{
			if (child.Parent != null)
				throw new InvalidOperationException("child already added to another node");
			child.Parent = this;
			child.ZOrder = zOrder;
			children.Add(child);
		}

		public void RemoveChild(CCNode child, bool cleanup = true)
		{
			if (children.Remove(child))
			{
				child.Parent = null;
				if (cleanup)
					child.Cleanup();
			}
		}

		public void RemoveFromParent(bool cleanup = true)
		{
			Parent?.RemoveChild(this, cleanup);
		}

		/// <summary>
		/// Stops the node's actions and schedules, and its children's.
		/// </summary>
		public void Cleanup()
		{
			StopAllActions();
			UnscheduleAll();
			foreach (var child in children)
				child.Cleanup();
		}

		/// <summary>
		/// True while the node hangs in the scene the window shows.
		/// </summary>
		public bool IsRunning
		{
			get
			{
				CCNode n = this;
				while (n.Parent != null)
					n = n.Parent;
				return n is CCScene scene && scene.Window?.RunningScene == scene && CCApplication.Current?.MainWindow == scene.Window;
			}
		}

		/// <summary>
		/// Maps the node's space (origin bottom left of its content) into its parent's.
		/// </summary>
		public CCAffineTransform AffineLocalTransform
		{
			get
			{
				double r = rotation * Math.PI / 180;
				float cos = (float)Math.Cos(r), sin = (float)Math.Sin(r);
				var t = new CCAffineTransform(cos * ScaleX, -sin * ScaleX, sin * ScaleY, cos * ScaleY, Position.X, Position.Y);
				float ax = AnchorPoint.X * ContentSize.Width, ay = AnchorPoint.Y * ContentSize.Height;
				t.Tx -= t.A * ax + t.C * ay;
				t.Ty -= t.B * ax + t.D * ay;
				return t;
			}
		}

		public CCAffineTransform AffineWorldTransform => Parent == null ? AffineLocalTransform : Parent.AffineWorldTransform.Concat(AffineLocalTransform);

		public CCActionState RunAction(CCAction action)
		{
			return CCScheduler.Shared.RunAction(action, this);
		}

		public void StopAllActions()
		{
			CCScheduler.Shared.StopAllActions(this);
		}

		/// <summary>
		/// Calls the selector every frame with the frame's time.
		/// </summary>
		public void Schedule(Action<float> selector)
		{
			Schedule(selector, 0);
		}

		public void Schedule(Action<float> selector, float interval)
		{
			CCScheduler.Shared.Schedule(selector, this, interval);
		}

		public void Unschedule(Action<float> selector)
		{
			CCScheduler.Shared.Unschedule(selector, this);
		}

		public void UnscheduleAll()
		{
			CCScheduler.Shared.UnscheduleAll(this);
		}

		public void AddEventListener(CCEventListener listener)
		{
			listener.Node = this;
			listeners.Add(listener);
		}

		internal IEnumerable<CCEventListener> EventListeners => listeners;

		/// <summary>
		/// Draws the node; nothing is drawn here.
		/// </summary>
		public virtual void Visit()
		{
		}
	}

	public class CCScene : CCNode
	{
		public CCWindow Window { get; }

		public CCScene(CCWindow window)
		{
			Window = window;
			ContentSize = window.WindowSizeInPixels;
		}
	}

	/// <summary>
	/// A picture's size and, where the game made it from pixels, MonoGame's texture. Art read
	/// from a file is a blank placeholder of the file's size.
	/// </summary>
	public class CCTexture2D
	{
		public Microsoft.Xna.Framework.Graphics.Texture2D XNATexture { get; }

		public string Name { get; }

		public CCSize ContentSizeInPixels { get; }

		public int PixelsWide => (int)ContentSizeInPixels.Width;

		public int PixelsHigh => (int)ContentSizeInPixels.Height;

		public bool IsAntialiased { get; set; }

		public CCTexture2D(Microsoft.Xna.Framework.Graphics.Texture2D texture)
		{
			XNATexture = texture;
			Name = texture.Name;
			ContentSizeInPixels = new CCSize(texture.Width, texture.Height);
		}

		public CCTexture2D(byte[] data, CCSurfaceFormat format, bool mipMap)
		{
			ContentSizeInPixels = ImageSize.Of(data);
		}

		/// <summary>
		/// The file is looked up under Assets/Content and the application's search paths there;
		/// a missing one gives an empty texture.
		/// </summary>
		public CCTexture2D(string file)
		{
			Name = file;
			var content = System.IO.Path.Combine(Android.App.AndroidHost.AppRoot, "Assets", "Content");
			var paths = new List<string> { "" };
			paths.AddRange(CCApplication.Current?.ContentSearchPaths ?? new List<string>());
			var path = paths.Select(p => System.IO.Path.Combine(content, p, file)).FirstOrDefault(System.IO.File.Exists);
			if (path != null)
				ContentSizeInPixels = ImageSize.Of(System.IO.File.ReadAllBytes(path));
		}

		/// <summary>
		/// A blank texture of the given size, named after what was drawn into it.
		/// </summary>
		internal CCTexture2D(int pixelsWide, int pixelsHigh, string name = null)
		{
			ContentSizeInPixels = new CCSize(pixelsWide, pixelsHigh);
			Name = name;
		}
	}

	public class CCSpriteFrame
	{
		public CCTexture2D Texture { get; }

		public CCSize ContentSize { get; }

		public CCSpriteFrame(CCTexture2D texture)
		{
			Texture = texture;
			ContentSize = texture.ContentSizeInPixels;
		}
	}

	/// <summary>
	/// Frames by name; the game adds none from sheets, so every name gives null.
	/// </summary>
	public class CCSpriteFrameCache
	{
		public static CCSpriteFrameCache SharedSpriteFrameCache { get; } = new CCSpriteFrameCache();

		public CCSpriteFrame this[string name] => null;
	}

	public enum CCLabelFormat
	{
		SystemFont
	}

	/// <summary>
	/// A line of text: nothing is drawn, the screen lists it.
	/// </summary>
	public class CCLabel : CCNode
	{
		public CCLabel(string str, string fntFile, float size, CCLabelFormat labelFormat)
		{
			Text = str;
		}

		public string Text { get; set; }
	}

	public class CCSprite : CCNode
	{
		CCSpriteFrame spriteFrame;

		public CCSprite()
		{
			AnchorPoint = new CCPoint(0.5f, 0.5f);
		}

		public CCSprite(CCTexture2D texture) : this(new CCSpriteFrame(texture))
		{
		}

		public CCSprite(CCSpriteFrame frame) : this()
		{
			SpriteFrame = frame;
		}

		public CCSprite(string fileName) : this(new CCTexture2D(fileName))
		{
		}

		public CCSpriteFrame SpriteFrame
		{
			get => spriteFrame;
			set
			{
				spriteFrame = value;
				ContentSize = value?.ContentSize ?? CCSize.Zero;
			}
		}

		public CCTexture2D Texture
		{
			get => spriteFrame?.Texture;
			set => SpriteFrame = value == null ? null : new CCSpriteFrame(value);
		}

		public bool FlipX { get; set; }

		public bool FlipY { get; set; }

		public bool IsAntialiased { get; set; }

		public CCBlendFunc BlendFunc { get; set; }

		/// <summary>
		/// Draws the sprite into the render texture begun, if any.
		/// </summary>
		public override void Visit()
		{
			CCRenderTexture.Drawing?.Drawn(Texture);
		}
	}

	/// <summary>
	/// A sprite the engine can turn in depth; here it is a plain sprite.
	/// </summary>
	public class CCSprite3D : CCSprite
	{
		public CCSprite3D()
		{
		}

		public CCSprite3D(CCTexture2D texture) : base(texture)
		{
		}

		public CCSprite3D(CCSpriteFrame frame) : base(frame)
		{
		}

		public CCSprite3D(string fileName) : base(fileName)
		{
		}
	}

	/// <summary>
	/// Nothing is drawn.
	/// </summary>
	public class CCDrawNode : CCNode
	{
		public void Clear()
		{
		}

		public void DrawPolygon(CCPoint[] verts, int count, CCColor4F fillColor, float borderWidth, CCColor4F borderColor, bool closePolygon = true)
		{
		}
	}

	/// <summary>
	/// A texture that nodes are drawn into; its sprite shows a blank texture of its size.
	/// </summary>
	public class CCRenderTexture : CCNode
	{
		readonly List<string> drawn = new List<string>();
		readonly CCSize size;

		internal static CCRenderTexture Drawing { get; private set; }

		public CCSprite Sprite { get; private set; }

		public CCRenderTexture(CCSize contentSize, CCSize textureSizeInPixels, CCSurfaceFormat colorFormat)
		{
			ContentSize = contentSize;
			size = textureSizeInPixels;
			Sprite = new CCSprite(new CCTexture2D((int)size.Width, (int)size.Height));
		}

		public void BeginWithClear(float r, float g, float b, float a)
		{
			drawn.Clear();
			Drawing = this;
		}

		internal void Drawn(CCTexture2D texture)
		{
			if (texture?.Name != null)
				drawn.Add(texture.Name);
		}

		/// <summary>
		/// The texture is named after the pictures drawn into it.
		/// </summary>
		public void End()
		{
			Drawing = null;
			Sprite = new CCSprite(new CCTexture2D((int)size.Width, (int)size.Height, string.Join("+", drawn)));
		}

		public void ForceRender()
		{
		}
	}

	/// <summary>
	/// Reads a PNG's or JPEG's size from its header.
	/// </summary>
	static class ImageSize
	{
		public static CCSize Of(byte[] d)
		{
			if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
				return new CCSize(d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19], d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23]);
			if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
			{
				int i = 2;
				while (i + 9 < d.Length && d[i] == 0xFF)
				{
					int marker = d[i + 1];
					int length = d[i + 2] << 8 | d[i + 3];
					if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
						return new CCSize(d[i + 7] << 8 | d[i + 8], d[i + 5] << 8 | d[i + 6]);
					i += 2 + length;
				}
			}
			return CCSize.Zero;
		}
	}
}
