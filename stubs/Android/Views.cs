// Stand-in for the Android bindings (Android.Views): the window, its decor view and the display,
// whose size comes from the setting ANDROID_SCREEN (default 1024x768).
using System;
using Android.Util;

namespace Android.Views
{
	[Flags]
	public enum SystemUiFlags
	{
		Visible = 0,
		LowProfile = 1,
		HideNavigation = 2,
		Fullscreen = 4,
		LayoutStable = 0x100,
		Immersive = 0x800,
		ImmersiveSticky = 0x1000
	}

	[Flags]
	public enum StatusBarVisibility
	{
		Visible = 0
	}

	public class MotionEvent
	{
	}

	public class View
	{
		public interface IOnSystemUiVisibilityChangeListener
		{
			void OnSystemUiVisibilityChange(StatusBarVisibility visibility);
		}

		public StatusBarVisibility SystemUiVisibility { get; set; }

		/// <summary>
		/// The bars never change here, so the listener is never called.
		/// </summary>
		public void SetOnSystemUiVisibilityChangeListener(IOnSystemUiVisibilityChangeListener l)
		{
		}
	}

	public class Window
	{
		public View DecorView { get; } = new View();
	}

	public interface IWindowManager
	{
		Display DefaultDisplay { get; }
	}

	public class WindowManager : IWindowManager
	{
		public Display DefaultDisplay { get; } = new Display();
	}

	public class Display
	{
		/// <summary>
		/// The screen has no bars here, so the window and the real size are the same.
		/// </summary>
		public void GetMetrics(DisplayMetrics metrics)
		{
			GetRealMetrics(metrics);
		}

		public void GetRealMetrics(DisplayMetrics metrics)
		{
			var size = (Environment.GetEnvironmentVariable("ANDROID_SCREEN") ?? "1024x768").Split('x');
			metrics.WidthPixels = int.Parse(size[0]);
			metrics.HeightPixels = int.Parse(size[1]);
			metrics.Xdpi = 160;
			metrics.Ydpi = 160;
		}
	}
}

namespace Android.Widget
{
	// Imported by the game; nothing of it is used.
	internal static class Unused
	{
	}
}

namespace Android.Gestures
{
	// Imported by the game; nothing of it is used.
	internal static class Unused
	{
	}
}

namespace Android.Hardware
{
	// Imported by the game; nothing of it is used.
	internal static class Unused
	{
	}
}

namespace Android.Provider
{
	// Imported by the game; nothing of it is used.
	internal static class Unused
	{
	}
}
