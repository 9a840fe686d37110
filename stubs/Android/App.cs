// Stand-in for the Android bindings (Android.App): activities as the AndroidHost drives them.
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public bool MainLauncher { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
		public LaunchMode LaunchMode { get; set; }
	}

	public enum Result
	{
		Canceled = 0,
		Ok = -1
	}

	public static class Application
	{
		/// <summary>
		/// The context of the running app: the last activity the host created.
		/// </summary>
		public static Context Context { get; internal set; }
	}

	public class Activity : ContextWrapper
	{
		public Activity() : base(null)
		{
		}

		public Intent Intent { get; set; }

		public Window Window { get; } = new Window();

		public IWindowManager WindowManager { get; } = new WindowManager();

		public bool IsFinishing { get; private set; }

		public Result ResultCode { get; private set; }

		protected virtual void OnCreate(Bundle savedInstanceState)
		{
		}

		protected virtual void OnResume()
		{
		}

		protected virtual void OnNewIntent(Intent intent)
		{
		}

		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
		}

		public virtual void OnBackPressed()
		{
			Finish();
		}

		protected virtual bool OnTouchEvent(MotionEvent e)
		{
			return false;
		}

		// The host's calls, as Android makes them.
		internal void PerformCreate(Bundle bundle) => OnCreate(bundle);
		internal void PerformResume() => OnResume();
		internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
		internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

		/// <summary>
		/// The back key: the activity goes back, unless it hands the key on.
		/// </summary>
		internal virtual void PerformBack() => OnBackPressed();

		public void SetContentView(View view)
		{
		}

		public void SetResult(Result resultCode, Intent data)
		{
			ResultCode = resultCode;
		}

		public void Finish()
		{
			IsFinishing = true;
			Console.Error.WriteLine("Android: " + GetType().Name + " finished");
		}
	}

	/// <summary>
	/// A dialog is not drawn here: the host prints what it says.
	/// </summary>
	public class AlertDialog
	{
		public class Builder
		{
			string message;

			public Builder(Context context)
			{
			}

			public Builder SetMessage(string message)
			{
				this.message = message;
				return this;
			}

			public AlertDialog Show()
			{
				Console.Error.WriteLine("Android: dialog: " + message);
				return new AlertDialog();
			}
		}
	}
}
