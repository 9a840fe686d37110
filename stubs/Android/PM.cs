// Stand-in for the Android bindings (Android.Content.PM, Android.Content.Res): a package manager
// that knows this app alone, as the manifest names it, and assets read from Assets/.
using System;
using System.IO;
using Android.App;
using Android.Content;

namespace Android.Content.PM
{
	public enum ScreenOrientation
	{
		SensorLandscape = 6
	}

	[Flags]
	public enum ConfigChanges
	{
		Keyboard = 0x10,
		KeyboardHidden = 0x20,
		Orientation = 0x80
	}

	public enum LaunchMode
	{
		Multiple = 0,
		SingleTop = 1
	}

	public class PackageInfo
	{
		public string PackageName { get; internal set; }
		public string VersionName { get; internal set; }
		public int VersionCode { get; internal set; }
	}

	public class PackageManager
	{
		readonly System.Collections.Generic.Dictionary<string, string> others = new System.Collections.Generic.Dictionary<string, string>();

		public static PackageManager Shared { get; } = new PackageManager();

		/// <summary>
		/// Installs another app, by name and version; only a test calls this. Nothing else is
		/// installed here.
		/// </summary>
		public void Install(string packageName, string versionName)
		{
			others[packageName] = versionName;
		}

		public void Uninstall(string packageName)
		{
			others.Remove(packageName);
		}

		public class NameNotFoundException : Java.Lang.Exception
		{
			public NameNotFoundException(string name) : base(name)
			{
			}
		}

		/// <summary>
		/// This machine is no Chrome OS device: it has none of the features asked for.
		/// </summary>
		public bool HasSystemFeature(string name)
		{
			return false;
		}

		public PackageInfo GetPackageInfo(string packageName, int flags)
		{
			if (packageName == Manifest.Package)
				return new PackageInfo { PackageName = packageName, VersionName = Manifest.VersionName, VersionCode = Manifest.VersionCode };
			if (others.TryGetValue(packageName, out var version))
				return new PackageInfo { PackageName = packageName, VersionName = version };
			throw new NameNotFoundException(packageName);
		}

		public Intent GetLaunchIntentForPackage(string packageName)
		{
			return packageName == Manifest.Package || others.ContainsKey(packageName) ? new Intent(Intent.ActionMain) { Package = packageName } : null;
		}
	}
}

namespace Android.Content.Res
{
	public class AssetFileDescriptor
	{
		public Java.IO.FileDescriptor FileDescriptor { get; internal set; }
		public long StartOffset { get; internal set; }
		public long Length { get; internal set; }

		/// <summary>
		/// The descriptor here holds no open file, so there is nothing to let go.
		/// </summary>
		public void Close()
		{
		}
	}

	/// <summary>
	/// Reads the files under Assets/ of the app root.
	/// </summary>
	public class AssetManager
	{
		public static AssetManager Shared { get; } = new AssetManager();

		string PathOf(string fileName)
		{
			var path = System.IO.Path.Combine(AndroidHost.AppRoot, "Assets", fileName);
			if (!System.IO.File.Exists(path))
				throw new Java.IO.FileNotFoundException(fileName);
			return path;
		}

		public Stream Open(string fileName)
		{
			return System.IO.File.OpenRead(PathOf(fileName));
		}

		public AssetFileDescriptor OpenFd(string fileName)
		{
			var path = PathOf(fileName);
			return new AssetFileDescriptor { FileDescriptor = new Java.IO.FileDescriptor(path, 0), StartOffset = 0, Length = new FileInfo(path).Length };
		}
	}
}
