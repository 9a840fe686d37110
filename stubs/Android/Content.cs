// Stand-in for the Android bindings (Android.Content): contexts over the data folder, intents,
// and a content resolver that opens this app's own files; other apps have no provider here.
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Net.Wifi;
using Android.OS;

namespace Android.Content
{
	[Flags]
	public enum ActivityFlags
	{
		GrantReadUriPermission = 1,
		GrantWriteUriPermission = 2
	}

	[Flags]
	public enum PackageContextFlags
	{
		IgnoreSecurity = 2
	}

	public class ActivityNotFoundException : Java.Lang.Exception
	{
		public ActivityNotFoundException(string message) : base(message)
		{
		}
	}

	public abstract class Context
	{
		public abstract string PackageName { get; }

		public abstract PackageManager PackageManager { get; }

		public abstract ContentResolver ContentResolver { get; }

		public abstract AssetManager Assets { get; }

		public abstract Java.IO.File FilesDir { get; }

		public abstract Java.IO.File CacheDir { get; }
	}

	public class ContextWrapper : Context
	{
		readonly Context baseContext;

		public ContextWrapper(Context baseContext)
		{
			this.baseContext = baseContext;
		}

		public override string PackageName => baseContext?.PackageName ?? Manifest.Package;

		public override PackageManager PackageManager => baseContext?.PackageManager ?? PackageManager.Shared;

		public override ContentResolver ContentResolver => new ContentResolver(this);

		public override AssetManager Assets => AssetManager.Shared;

		public override Java.IO.File FilesDir => baseContext?.FilesDir ?? DataFolder("files");

		public override Java.IO.File CacheDir => baseContext?.CacheDir ?? DataFolder("cache");

		static Java.IO.File DataFolder(string name)
		{
			var path = Path.Combine(AndroidHost.DataDir, name);
			Directory.CreateDirectory(path);
			return new Java.IO.File(path);
		}

		/// <summary>
		/// The context of an installed package, with its own files.
		/// </summary>
		public Context CreatePackageContext(string packageName, PackageContextFlags flags)
		{
			PackageManager.GetPackageInfo(packageName, 0);
			return packageName == PackageName ? this : new PackageContext(packageName);
		}

		class PackageContext : ContextWrapper
		{
			readonly string package;

			public PackageContext(string package) : base(null)
			{
				this.package = package;
			}

			public override string PackageName => package;

			public override Java.IO.File FilesDir => new Java.IO.File(Path.Combine(AndroidHost.DataDir, "..", package, "files"));
		}

		/// <summary>
		/// Only "wifi" gives a service here; any other name gives null, where Android gives system
		/// services such as the window or audio manager.
		/// </summary>
		public object GetSystemService(string name)
		{
			switch (name)
			{
				case "wifi":
					return new WifiManager();
				default:
					return null;
			}
		}

		/// <summary>
		/// This only logs the grant; unlike Android, no permission is recorded or checked.
		/// </summary>
		public void GrantUriPermission(string toPackage, Android.Net.Uri uri, ActivityFlags modeFlags)
		{
			Console.Error.WriteLine("Android: granted " + modeFlags + " on " + uri + " to " + toPackage);
		}

		/// <summary>
		/// Records the intent. No store app is installed: a market address finds no activity,
		/// and nor does the action of a package that is not installed.
		/// </summary>
		public void StartActivity(Intent intent)
		{
			// Unlike Android, no activity is started: the intent is only recorded in
			// AndroidHost.StartedActivities. An action outside android.* that contains a dot names
			// a package by its part before the last dot, so "a.b.PLAY" needs a.b installed.
			var package = intent.Action != null && !intent.Action.StartsWith("android.") && intent.Action.Contains('.') ? intent.Action.Substring(0, intent.Action.LastIndexOf('.')) : null;
			if (intent.Data?.Scheme == "market" || (package != null && !Installed(package)))
				throw new ActivityNotFoundException("No Activity found to handle " + intent);
			AndroidHost.StartedActivities.Add(intent);
			Console.Error.WriteLine("Android: started " + intent);
		}

		bool Installed(string package)
		{
			try
			{
				PackageManager.GetPackageInfo(package, 0);
				return true;
			}
			catch (PackageManager.NameNotFoundException)
			{
				return false;
			}
		}
	}

	public class Intent
	{
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionMain = "android.intent.action.MAIN";

		readonly Dictionary<string, string> extras = new Dictionary<string, string>();

		public string Action { get; set; }

		/// <summary>
		/// The package the intent is for, where it names one.
		/// </summary>
		public string Package { get; set; }

		public Android.Net.Uri Data { get; private set; }

		public string DataString => Data?.ToString();

		public Intent()
		{
		}

		public Intent(string action)
		{
			Action = action;
		}

		public Intent(string action, Android.Net.Uri uri)
		{
			Action = action;
			Data = uri;
		}

		public Intent SetData(Android.Net.Uri uri)
		{
			Data = uri;
			return this;
		}

		public Intent PutExtra(string name, string value)
		{
			extras[name] = value;
			return this;
		}

		public string GetStringExtra(string name)
		{
			extras.TryGetValue(name, out var value);
			return value;
		}

		public override string ToString()
		{
			return "Intent { act=" + Action + (Data != null ? " dat=" + Data : "") + (Package != null ? " pkg=" + Package : "") + " }";
		}
	}

	/// <summary>
	/// file:// opens the file; content:// of this app's savegame provider opens the file under
	/// FilesDir/savegame; any other content:// has no provider.
	/// </summary>
	public class ContentResolver
	{
		readonly Context context;

		public ContentResolver(Context context)
		{
			this.context = context;
		}

		string PathOf(Android.Net.Uri uri)
		{
			if (uri.Scheme == "file")
				return uri.Path;
			if (uri.Scheme == "content" && uri.Authority == context.PackageName + ".savegame")
				return Path.Combine(context.FilesDir.AbsolutePath, "savegame", Path.GetFileName(uri.Path));
			throw new ArgumentException("No content provider: " + uri);
		}

		public Stream OpenInputStream(Android.Net.Uri uri)
		{
			var path = PathOf(uri);
			if (!System.IO.File.Exists(path))
				throw new Java.IO.FileNotFoundException(path);
			return System.IO.File.OpenRead(path);
		}

		public ParcelFileDescriptor OpenFileDescriptor(Android.Net.Uri uri, string mode)
		{
			var path = PathOf(uri);
			if (!System.IO.File.Exists(path))
				throw new Java.IO.FileNotFoundException(path);
			// The mode is ignored and no file is opened, so a missing file throws whatever the
			// mode.
			return new ParcelFileDescriptor(new Java.IO.FileDescriptor(path, 0));
		}
	}
}
