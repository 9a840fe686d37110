// Stand-in for the Android bindings (Android.OS, Android.Net, Android.Net.Wifi, Android.Util,
// Android.Graphics, Android.Runtime): the device this runs as, with no Wi-Fi.
using System;
using System.IO;

namespace Android.OS
{
	public enum BuildVersionCodes
	{
		JellyBeanMr1 = 17,
		Kitkat = 19,
		Lollipop = 21,
		OMr1 = 27,
		P = 28
	}

	public static class Build
	{
		public static class VERSION
		{
			/// <summary>
			/// The API level of the device; tests may set another.
			/// </summary>
			public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.OMr1;
		}
	}

	public class Bundle
	{
	}

	public class ParcelFileDescriptor
	{
		public Java.IO.FileDescriptor FileDescriptor { get; }

		public ParcelFileDescriptor(Java.IO.FileDescriptor fd)
		{
			FileDescriptor = fd;
		}

		public void Close()
		{
		}
	}
}

namespace Android.Net
{
	public class Uri
	{
		readonly System.Uri uri;
		readonly string text;

		Uri(string text)
		{
			this.text = text;
			System.Uri.TryCreate(text, UriKind.Absolute, out uri);
		}

		public static Uri Parse(string uriString)
		{
			return new Uri(uriString);
		}

		public string Scheme => uri?.Scheme;

		public string Authority => uri?.Authority;

		public string Path => uri == null ? text : System.Uri.UnescapeDataString(uri.AbsolutePath);

		public override string ToString()
		{
			return text;
		}
	}
}

namespace Android.Net.Wifi
{
	public class WifiInfo
	{
		public int NetworkId => -1;
	}

	/// <summary>
	/// This machine has no Wi-Fi.
	/// </summary>
	public class WifiManager
	{
		public bool IsWifiEnabled => false;

		public WifiInfo ConnectionInfo => new WifiInfo();
	}
}

namespace Android.Util
{
	public class DisplayMetrics
	{
		public int WidthPixels { get; set; }
		public int HeightPixels { get; set; }
		public float Xdpi { get; set; }
		public float Ydpi { get; set; }
	}
}

namespace Android.Graphics
{
	/// <summary>
	/// A picture in memory, 2 bytes a pixel; nothing here makes one.
	/// </summary>
	public class Bitmap
	{
		public int Width { get; }
		public int Height { get; }
		public int RowBytes => Width * 2;

		public void CopyPixelsToBuffer(Java.Nio.ByteBuffer buffer)
		{
		}
	}
}

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public sealed class GeneratedEnumAttribute : Attribute
	{
	}
}
