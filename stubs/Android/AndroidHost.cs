// Stand-in for the Android host: the part of Android that starts activities and hands them the
// back button and new intents. The program's own host (example/, the tests) calls these. Its
// settings come from the environment:
//   ANDROID_APP_ROOT  the folder holding Assets/ and Properties/AndroidManifest.xml (default: the
//                     nearest such folder above the working directory or the program)
//   ANDROID_DATA      the folder that holds the app's files and cache (default: a folder in /tmp)
//   ANDROID_SCREEN    the screen size in pixels, such as 1024x768 (the default)
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Android.Content;
using Android.OS;

namespace Android.App
{
	public static class AndroidHost
	{
		static string appRoot;

		/// <summary>
		/// The intents passed to StartActivity, oldest first.
		/// </summary>
		public static List<Intent> StartedActivities { get; } = new List<Intent>();

		public static string AppRoot
		{
			get
			{
				if (appRoot == null)
				{
					appRoot = Environment.GetEnvironmentVariable("ANDROID_APP_ROOT");
					if (string.IsNullOrEmpty(appRoot))
						appRoot = FindRoot(Directory.GetCurrentDirectory()) ?? FindRoot(AppContext.BaseDirectory) ?? ".";
				}
				return appRoot;
			}
			set => appRoot = value;
		}

		static string FindRoot(string dir)
		{
			for (; dir != null; dir = Path.GetDirectoryName(dir))
			{
				if (File.Exists(Path.Combine(dir, "Properties", "AndroidManifest.xml")))
					return dir;
			}
			return null;
		}

		public static string DataDir
		{
			get
			{
				var dir = Environment.GetEnvironmentVariable("ANDROID_DATA");
				return string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "android-data", Manifest.Package) : dir;
			}
		}

		/// <summary>
		/// Creates the activity as Android does: OnCreate, then OnResume.
		/// </summary>
		public static T Launch<T>(Intent intent = null) where T : Activity, new()
		{
			var activity = new T();
			activity.Intent = intent ?? new Intent(Intent.ActionMain);
			Application.Context = activity;
			activity.PerformCreate(null);
			if (!activity.IsFinishing)
				activity.PerformResume();
			return activity;
		}

		public static void Back(Activity activity)
		{
			activity.PerformBack();
		}

		public static void NewIntent(Activity activity, Intent intent)
		{
			activity.PerformNewIntent(intent);
		}

		public static void ActivityResult(Activity activity, int requestCode, Result resultCode, Intent data)
		{
			activity.PerformActivityResult(requestCode, resultCode, data);
		}
	}

	/// <summary>
	/// The package name and versions from Properties/AndroidManifest.xml.
	/// </summary>
	public static class Manifest
	{
		static XmlElement root;

		static XmlElement Root
		{
			get
			{
				if (root == null)
				{
					var doc = new XmlDocument();
					doc.Load(Path.Combine(AndroidHost.AppRoot, "Properties", "AndroidManifest.xml"));
					root = doc.DocumentElement;
				}
				return root;
			}
		}

		public static string Package => Root.GetAttribute("package");

		public static string VersionName => Root.GetAttribute("versionName", "http://schemas.android.com/apk/res/android");

		public static int VersionCode => int.Parse(Root.GetAttribute("versionCode", "http://schemas.android.com/apk/res/android"));
	}
}
