// Stand-in for the CocosSharp engine: the application that starts the game, its window, touch
// dispatch, and the calls the host makes to advance a frame, touch the screen and read what is
// on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace CocosSharp
{
	public class CCApplicationDelegate
	{
		public virtual void ApplicationDidFinishLaunching(CCApplication application, CCWindow mainWindow)
		{
		}

		public virtual void ApplicationDidEnterBackground(CCApplication application)
		{
		}
	}

	public class CCWindow
	{
		public CCWindow(CCSize size)
		{
			WindowSizeInPixels = size;
		}

		public CCSize WindowSizeInPixels { get; }

		public CCScene RunningScene { get; private set; }

		public void RunWithScene(CCScene scene)
		{
			RunningScene = scene;
		}
	}

	public class CCTouch
	{
		public int Id { get; }

		/// <summary>
		/// Where the finger is, in world space (origin bottom left).
		/// </summary>
		public CCPoint Location { get; internal set; }

		public CCPoint PreviousLocation { get; internal set; }

		public CCPoint StartLocation { get; }

		/// <summary>
		/// Where the finger is on the screen (origin top left).
		/// </summary>
		public CCPoint LocationOnScreen { get; internal set; }

		internal CCTouch(int id, CCPoint location, CCPoint onScreen)
		{
			Id = id;
			Location = PreviousLocation = StartLocation = location;
			LocationOnScreen = onScreen;
		}
	}

	public class CCEvent
	{
	}

	public abstract class CCEventListener
	{
		public CCNode Node { get; internal set; }
	}

	public class CCEventListenerTouchAllAtOnce : CCEventListener
	{
		public Action<List<CCTouch>, CCEvent> OnTouchesBegan { get; set; }
		public Action<List<CCTouch>, CCEvent> OnTouchesMoved { get; set; }
		public Action<List<CCTouch>, CCEvent> OnTouchesEnded { get; set; }
		public Action<List<CCTouch>, CCEvent> OnTouchesCancelled { get; set; }
	}

	public enum CCKeys
	{
		Back
	}

	public class CCEventKeyboard : CCEvent
	{
		public CCKeys Keys { get; internal set; }
	}

	public class CCEventListenerKeyboard : CCEventListener
	{
		public Action<CCEventKeyboard> OnKeyPressed { get; set; }
	}

	public class CCApplication
	{
		readonly Dictionary<int, CCTouch> touches = new Dictionary<int, CCTouch>();
		static GraphicsDeviceManager deviceManager;

		public CCApplication(bool isFullScreen = true)
		{
			Current = this;
		}

		/// <summary>
		/// The application made last; the host reaches the game through it.
		/// </summary>
		public static CCApplication Current { get; private set; }

		public CCApplicationDelegate ApplicationDelegate { get; set; }

		/// <summary>
		/// Folders under Content where art is looked for.
		/// </summary>
		public List<string> ContentSearchPaths { get; } = new List<string>();

		public Android.Views.View AndroidContentView { get; } = new Android.Views.View();

		public CCWindow MainWindow { get; private set; }

		/// <summary>
		/// MonoGame's device manager, made on first use; it needs a display (xvfb-run here).
		/// </summary>
		public static GraphicsDeviceManager XnaDeviceManager
		{
			get
			{
				if (deviceManager == null)
				{
					var game = new Game();
					deviceManager = new GraphicsDeviceManager(game);
					((IGraphicsDeviceManager)deviceManager).CreateDevice();
				}
				return deviceManager;
			}
		}

		/// <summary>
		/// Opens the window at the size of the device's screen and hands it to the delegate.
		/// </summary>
		public void StartGame()
		{
			var metrics = new Android.Util.DisplayMetrics();
			new Android.Views.Display().GetRealMetrics(metrics);
			MainWindow = new CCWindow(new CCSize(metrics.WidthPixels, metrics.HeightPixels));
			ApplicationDelegate?.ApplicationDidFinishLaunching(this, MainWindow);
		}

		/// <summary>
		/// The host's frame: runs schedules and actions for dt seconds.
		/// </summary>
		public void Frame(float dt)
		{
			CCScheduler.Shared.Update(dt);
		}

		public void TouchBegan(int id, float x, float y)
		{
			var touch = new CCTouch(id, ToWorld(x, y), new CCPoint(x, y));
			touches[id] = touch;
			Dispatch(touch, l => l.OnTouchesBegan);
		}

		public void TouchMoved(int id, float x, float y)
		{
			if (touches.TryGetValue(id, out var touch))
				Dispatch(MoveTo(touch, x, y), l => l.OnTouchesMoved);
		}

		public void TouchEnded(int id, float x, float y)
		{
			if (touches.Remove(id, out var touch))
				Dispatch(MoveTo(touch, x, y), l => l.OnTouchesEnded);
		}

		CCTouch MoveTo(CCTouch touch, float x, float y)
		{
			touch.PreviousLocation = touch.Location;
			touch.Location = ToWorld(x, y);
			touch.LocationOnScreen = new CCPoint(x, y);
			return touch;
		}

		/// <summary>
		/// A key of the device, such as Back, goes to the keyboard listeners on screen.
		/// </summary>
		public void KeyPressed(CCKeys key)
		{
			foreach (var node in OnScreen())
			{
				foreach (var listener in node.EventListeners.OfType<CCEventListenerKeyboard>().ToList())
					listener.OnKeyPressed?.Invoke(new CCEventKeyboard { Keys = key });
			}
		}

		CCPoint ToWorld(float x, float y)
		{
			return new CCPoint(x, MainWindow.WindowSizeInPixels.Height - y);
		}

		/// <summary>
		/// Each listener of a visible node on screen gets the touch, the topmost node first.
		/// </summary>
		void Dispatch(CCTouch touch, Func<CCEventListenerTouchAllAtOnce, Action<List<CCTouch>, CCEvent>> handler)
		{
			var order = OnScreen();
			order.Reverse();
			foreach (var node in order)
			{
				foreach (var listener in node.EventListeners.OfType<CCEventListenerTouchAllAtOnce>().ToList())
					handler(listener)?.Invoke(new List<CCTouch> { touch }, new CCEvent());
			}
		}

		/// <summary>
		/// The visible nodes of the running scene, back to front.
		/// </summary>
		List<CCNode> OnScreen()
		{
			var order = new List<CCNode>();
			var scene = MainWindow?.RunningScene;
			if (scene != null)
				Collect(scene, order);
			return order;
		}

		static void Collect(CCNode node, List<CCNode> order)
		{
			if (!node.Shown)
				return;
			order.Add(node);
			foreach (var child in node.Children)
				Collect(child, order);
		}

		/// <summary>
		/// Writes a line for each visible node that shows a picture: its picture, where it is on
		/// the screen (origin top left, its centre) and its size there; and for each text.
		/// </summary>
		public void DescribeScreen(TextWriter writer)
		{
			foreach (var node in OnScreen())
			{
				if (node.DisplayedOpacity == 0)
					continue;
				var t = node.AffineWorldTransform;
				var centre = t.Transform(new CCPoint(node.ContentSize.Width / 2, node.ContentSize.Height / 2));
				float y = MainWindow.WindowSizeInPixels.Height - centre.Y;
				if (node is CCSprite sprite && sprite.Texture != null)
					writer.WriteLine("screen: {0} at {1:0},{2:0} size {3:0}x{4:0}", sprite.Texture.Name ?? "(picture)", centre.X, y,
						node.ContentSize.Width * t.ScaleX, node.ContentSize.Height * t.ScaleY);
				else if (node is CCLabel label && !string.IsNullOrEmpty(label.Text))
					writer.WriteLine("screen: text \"{0}\" at {1:0},{2:0}", label.Text, centre.X, y);
			}
		}
	}
}

namespace CocosDenshion
{
	// Imported by the game; nothing of it is used.
	internal static class Unused
	{
	}
}
