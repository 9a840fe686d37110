/*
 * Starts the game and keeps the screen clear of system bars. OnCreate sets an en-US default
 * culture, renames the previous run's log to lastlog.txt, starts App Center analytics and crash
 * reporting with that log attached to crash reports, then builds a CocosSharp application and
 * shows its view. System bars are hidden only on API levels from KitKat up to, but not including,
 * P. The hiding is applied again on each resume and each visibility change. SetupActivity reads a
 * slash-separated "launchData" extra, passes the rest of the chain to the next package's setup
 * activity or opens the last package, then finishes; DHHouse.Activity holds whichever activity
 * last ran OnCreate.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Media;

using System.IO;

using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

using Microsoft.Xna.Framework;

using CocosSharp;

namespace BriroVia
{
	[Activity(Label = "BRIROVIA", MainLauncher = true, Icon = "@drawable/icon", 
		Theme="@style/MyTheme",
        ScreenOrientation = ScreenOrientation.SensorLandscape,
		ConfigurationChanges = global::Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.KeyboardHidden | Android.Content.PM.ConfigChanges.Keyboard,
		LaunchMode = Android.Content.PM.LaunchMode.SingleTop
	)]
    public class AndroidActivity : AndroidGameActivity, View.IOnSystemUiVisibilityChangeListener
    {
        #region Protected members
        /// <summary>
        /// Created in OnCreate; BackButton casts its delegate, so back handling depends on OnCreate
        /// having finished.
        /// </summary>
        private CCApplication application;
        #endregion Protected members

        protected override void OnResume()
        {
            // Set again on every resume, so threads that have not set their own culture format
            // numbers and dates with en-US rules whatever the device locale.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("en-US");

            View decorView = Window.DecorView;
            int uiOptions = (int)decorView.SystemUiVisibility;
            int newUiOptions = uiOptions;
			Utils.Log("uiv = " + newUiOptions.ToString());

            // The flags are OR'd onto the current bits, so existing bits stay set. Example: on API
            // 28 (P) only LowProfile is added; on API 26 all five flags are added.
            if (!PackageManager.HasSystemFeature("org.chromium.arc.device_management"))
            {
                newUiOptions |= (int)SystemUiFlags.LowProfile;
                if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat && (Android.OS.Build.VERSION.SdkInt < BuildVersionCodes.P))
                {
                    newUiOptions |= (int)SystemUiFlags.Fullscreen;
                    newUiOptions |= (int)SystemUiFlags.HideNavigation;
                    newUiOptions |= (int)SystemUiFlags.Immersive;
                    newUiOptions |= (int)SystemUiFlags.ImmersiveSticky;
                }
            }
            decorView.SystemUiVisibility = (StatusBarVisibility)newUiOptions;
            // Registering this activity as the listener makes OnSystemUiVisibilityChange hide the
            // bars again whenever they reappear.
            Window.DecorView.SetOnSystemUiVisibilityChangeListener(this);
            HideSystemUI();

            base.OnResume();
        }

        protected override void OnNewIntent(Intent intent)
        {
            BriroVia.Utils.Log("OnNewIntent");
            // Because of SingleTop, a relaunch of an existing top instance arrives here, so the
            // stored activity's Intent is replaced and code reading it sees the newest one.
            BriroVia.DHHouse.Activity.Intent = intent;
        }

        protected override void OnCreate(Bundle bundle)
        {
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("en-US");

            // Must be assigned before the next line, which builds the cache path from it.
            DHHouse.Activity = this;

            string cachedir = new ContextWrapper(DHHouse.Activity).CacheDir.AbsolutePath;
            // Delete runs before Move because Move fails when the destination already exists. If
            // log.txt is absent, Move throws and only a log line is written.
            try{
                File.Delete(cachedir + "lastlog.txt");
                File.Move(cachedir + "log.txt", cachedir + "lastlog.txt");
            } catch (System.Exception) {
                Utils.Log("couldn't find last log");
            }
            Utils.Log("Launched mybriroviahouse");

            base.OnCreate(bundle);

            AppCenter.Start("<app-center-app-secret>",
                     typeof(Analytics), typeof(Crashes));

            // Attaches the log renamed at startup, which holds the previous run's output. Any read
            // failure sends the text "no log" under the same file name.
            Crashes.GetErrorAttachments = (ErrorReport report) =>
            {
                try
                {
                    string text = File.ReadAllText(cachedir + "lastlog.txt");
                    return new[]{Microsoft.AppCenter.Crashes.ErrorAttachmentLog.AttachmentWithText(text, cachedir + "lastlog.txt")};
                } catch 
                {
                    return new[]{Microsoft.AppCenter.Crashes.ErrorAttachmentLog.AttachmentWithText("no log", cachedir + "lastlog.txt")};
                }
            };

            Crashes.SentErrorReport += (sender, e) =>
            {
                Utils.Log("Crash report sent");
            };

            Crashes.FailedToSendErrorReport += (sender, e) =>
            {
                Utils.Log("Crash report failed to send");
            };
            
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("App Started");

            View decorView = Window.DecorView;
            int uiOptions = (int)decorView.SystemUiVisibility;
            int newUiOptions = uiOptions;

            // Same flag logic as OnResume, applied here before the content view is set.
            if (!PackageManager.HasSystemFeature("org.chromium.arc.device_management"))
            {
                newUiOptions |= (int)SystemUiFlags.LowProfile;
                if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat && (Android.OS.Build.VERSION.SdkInt < BuildVersionCodes.P))
                {
                    newUiOptions |= (int)SystemUiFlags.Fullscreen;
                    newUiOptions |= (int)SystemUiFlags.HideNavigation;
                    newUiOptions |= (int)SystemUiFlags.Immersive;
                    newUiOptions |= (int)SystemUiFlags.ImmersiveSticky;
                }
            }
            decorView.SystemUiVisibility = (StatusBarVisibility)newUiOptions;
            
            application = new CCApplication(true);
            // The delegate and its back-button callback are wired before StartGame, so the game
            // can call back from its first frame.
            application.ApplicationDelegate = new BriroViaAppDelegate();
            ((BriroViaAppDelegate)application.ApplicationDelegate).BackButton = BackButton;

            this.SetContentView(application.AndroidContentView);
            
            application.StartGame();

            
            Window.DecorView.SetOnSystemUiVisibilityChangeListener(this);
            HideSystemUI();
        }

        /// <summary>
        /// Handles back in two stages: the first press pauses the start view controller; a press
        /// while it is paused does the default back action and tells the delegate the app entered
        /// the background.
        /// </summary>
        private void BackButton()
        {
            var vc = ((BriroViaAppDelegate)application.ApplicationDelegate).viewController.StartViewController;
            if (!vc.Paused)
            {
                vc.PauseImmediately();
            } else {
                Utils.Log("back button pressed");
                this.OnBackPressed();
                ((BriroViaAppDelegate)application.ApplicationDelegate).ApplicationDidEnterBackground(application);
            }
        }

        public void OnSystemUiVisibilityChange(StatusBarVisibility visibility)
        {
            HideSystemUI();
        }

        private void HideSystemUI() {
            // The early return on that system feature matches the checks in OnCreate and OnResume,
            // which leave the bars alone there.
            if (PackageManager.HasSystemFeature("org.chromium.arc.device_management")) {
                return;
            }
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat && (Android.OS.Build.VERSION.SdkInt < BuildVersionCodes.P))
            {
                SystemUiFlags flags = SystemUiFlags.LayoutStable
                | SystemUiFlags.ImmersiveSticky | SystemUiFlags.HideNavigation | SystemUiFlags.Fullscreen;
                // Assigns rather than ORs, so LowProfile and any other earlier bits are replaced
                // by exactly these four flags.
                Window.DecorView.SystemUiVisibility = (StatusBarVisibility)flags;
            }
        }

        /// <summary>
        /// Whatever the request code or result, the codes and any data string are logged, then
        /// ProviderFinished is called.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) {
            Utils.Log("recieved result");
            Utils.Log(requestCode.ToString());
            Utils.Log(resultCode.ToString());
            if (data != null) {
                Utils.Log(data.DataString);
            }
            base.OnActivityResult(requestCode, resultCode, data);
            BriroViaAppDelegate.ProviderFinished();
        }
    }

     [Activity(Label = "setup")]
	public class SetupActivity : Activity
	{
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            DHHouse.Activity = this;
            dosetup();
        }
        /// <summary>
        /// Runs setup again on resume as well as in OnCreate.
        /// </summary>
        protected override void OnResume()
		{
			Utils.Log("On resume");
			base.OnResume();
			dosetup();
		}

		void dosetup()
		{
			var pkgName = PackageName;
			Utils.Log("Hello from Activity " + pkgName);

			var result = new Intent();

			var resultStr = "Result to be returned....";
			// Sets an OK result with a fixed data URI before forwarding, so the calling activity
			// gets Result.Ok.
			result.SetData(global::Android.Net.Uri.Parse(resultStr));
			SetResult(Result.Ok, result);

            string app_ver;
            try
            {
                // Falls back to a fixed version name if the package lookup throws.
                app_ver = PackageManager.GetPackageInfo(PackageName, 0).VersionName;
            }
            catch (PackageManager.NameNotFoundException e)
            {
                e.PrintStackTrace();
                app_ver = "1.1.1.1";
            }
            BriroVia.DHHouse.SetupProvider();

            var launchIntent = this.Intent;
            BriroVia.Utils.Log(launchIntent.GetStringExtra("launchData"));

            // Example: "setup/com.a/com.b/com.c" splits into four parts, so an intent with action
            // "com.a.SETUP_PROVIDER_ACTIVITY" gets launchData "setup/com.b/com.c". The next hop
            // gets "setup/com.c", which has only two parts and takes the else branch.
            string[] packs = launchIntent.GetStringExtra("launchData").Split('/');

			if (packs.Length > 2)
			{
				string brirovia2 = packs[1];
				// The action is the second segment plus a fixed suffix; index 0 is skipped and the
				// rest are rejoined after "setup".
				Intent data = new Intent(brirovia2 + ".SETUP_PROVIDER_ACTIVITY");
				string launchData = "setup";
				for (int i = 2; i < packs.Length; i++)
				{
					launchData += "/" + packs[i];
				}
				data.PutExtra("launchData", launchData);
				Utils.Log("launching to " + packs[1]);
				StartActivity(data);
			}
            else
            {
                Utils.Log("returning to " + packs[packs.Length - 1]);
                // With two parts or fewer, the last segment is taken as a package name and its
                // launch intent is started. Example: "setup/com.c" opens com.c, and a single part
                // "com.c" does the same.
                var intent = this.PackageManager.GetLaunchIntentForPackage(packs[packs.Length - 1]);
                StartActivity(intent);
            }

            // Finishes after starting the next activity in either branch, so this setup step is
            // not left on the back stack.
            Finish();
        }

        protected override bool OnTouchEvent(MotionEvent e)
        {
            Utils.Log("touch");
            // Returning false leaves touches unconsumed.
            return false;
        }
    }
}
