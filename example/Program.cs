// The host: launches the game's activity as Android does (create, OnCreate, OnResume), pumps
// frames at 60 a second and feeds it a script, a command a line:
//   tap x y                 a finger down and up at a screen point (pixels, origin top left)
//   drag x1 y1 x2 y2 [s]    a finger from one point to the other, over s seconds (0.5)
//   fling x1 y1 x2 y2 [s]   the same, but the finger lifts while still moving: a throw
//   wait s                  let s seconds pass, at 60 frames a second
//   back                    the back button
//   screen                  print what is on screen: each visible picture, where, how big
//   intent text             a new launch intent, its "launchData" set to the text
// Lines starting with # are skipped. The game's log goes to standard output.
using System;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using BriroVia;
using CocosSharp;

const float FrameTime = 1 / 60f;

var script = args.Length > 0 ? File.ReadAllLines(args[0]) : Console.In.ReadToEnd().Split('\n');
var activity = AndroidHost.Launch<AndroidActivity>();
var app = CCApplication.Current;

// Frames come at 60 a second of real time, as on the device: much of the game reads the clock.
void Frames(float seconds)
{
	for (int i = 0; i < Math.Max(1, (int)Math.Round(seconds / FrameTime)); i++)
	{
		var started = DateTime.Now;
		app.Frame(FrameTime);
		var left = FrameTime - (DateTime.Now - started).TotalSeconds;
		if (left > 0)
			System.Threading.Thread.Sleep(TimeSpan.FromSeconds(left));
	}
}

Frames(0.1f);
foreach (var raw in script)
{
	var line = raw.Trim();
	if (line.Length == 0 || line.StartsWith("#"))
		continue;
	Console.WriteLine("> " + line);
	var word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
	var n = word.Skip(1).Select(w => float.TryParse(w, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : 0).ToArray();
	switch (word[0])
	{
		case "tap":
			app.TouchBegan(1, n[0], n[1]);
			Frames(0.1f);
			app.TouchEnded(1, n[0], n[1]);
			Frames(FrameTime);
			break;
		case "drag":
		case "fling":
			float duration = n.Length > 4 ? n[4] : 0.5f;
			int steps = Math.Max(1, (int)(duration / FrameTime));
			app.TouchBegan(1, n[0], n[1]);
			Frames(FrameTime);
			// The finger moves a frame at a time, as a hand does; in a drag it comes to rest
			// before it lifts.
			for (int i = 1; i <= steps + (word[0] == "drag" ? 6 : 0); i++)
			{
				float t = Math.Min(1, (float)i / steps);
				app.TouchMoved(1, n[0] + (n[2] - n[0]) * t + (i > steps ? (i % 2) * 0.5f : 0), n[1] + (n[3] - n[1]) * t);
				Frames(FrameTime);
			}
			app.TouchEnded(1, n[2], n[3]);
			Frames(FrameTime);
			break;
		case "wait":
			Frames(n[0]);
			break;
		case "back":
			AndroidHost.Back(activity);
			Frames(FrameTime);
			if (activity.IsFinishing)
				Console.WriteLine("host: the activity has finished");
			break;
		case "screen":
			app.DescribeScreen(Console.Out);
			break;
		case "intent":
			AndroidHost.NewIntent(activity, new Intent().PutExtra("launchData", line.Length > 7 ? line.Substring(7) : ""));
			break;
		default:
			Console.WriteLine("host: unknown command " + word[0]);
			break;
	}
}
