/*
 * Shared helpers: a log written to standard output and a file, a random source, asset lookup, and
 * boolean preferences. Each preference call reads the whole property list file, and each set
 * rewrites it whole.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Claunia.PropertyList;
using ExtensionMethods;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace BriroVia
{
	public static class Utils
	{
		static readonly Random random = new Random();
		static readonly object prefsLock = new object();
		static readonly Logger logger = new LoggerConfiguration().WriteTo.Sink(new LogFileSink()).CreateLogger();

		/// <summary>
		/// Writes a line to the log: the cache folder's log.txt, which the next launch rotates to
		/// lastlog.txt, and standard output.
		/// </summary>
		public static void Log(string text)
		{
			// The :l format writes the text bare, without the quotes Serilog puts round strings.
			logger.Information("{Text:l}", text);
		}

		class LogFileSink : ILogEventSink
		{
			public void Emit(LogEvent logEvent)
			{
				var line = logEvent.RenderMessage();
				// Lines from several threads go out one at a time, so none interleave.
				lock (this)
				{
					Console.WriteLine(line);
					// Until the activity exists, lines reach only standard output.
					if (DHHouse.Activity != null)
						File.AppendAllText(new ContextWrapper(DHHouse.Activity).CacheDir.AbsolutePath + "log.txt", DateTime.Now.ToString("HH:mm:ss.fff ") + line + "\n");
				}
			}
		}

		public static int arc4random()
		{
			// Next never returns a negative number, so a caller's % n gives 0 to n − 1.
			lock (random)
				return random.Next();
		}

		/// <summary>
		/// The asset, or null when the app has none of that name.
		/// </summary>
		public static Stream getAsset(string name)
		{
			try
			{
				return Application.Context.Assets.Open(name);
			}
			catch (Java.IO.FileNotFoundException)
			{
				return null;
			}
		}

		static string PrefsFile => DHHouse.Activity.FilesDir.AbsolutePath + "/prefs.plist";

		static NSDictionary ReadPrefs()
		{
			return File.Exists(PrefsFile) ? (NSDictionary)PropertyListParser.Parse(File.ReadAllBytes(PrefsFile)) : new NSDictionary();
		}

		public static bool GetBoolPref(string key)
		{
			lock (prefsLock)
				return ReadPrefs()[key].BoolValue();
		}

		public static void SetBoolPref(string key, bool value)
		{
			lock (prefsLock)
			{
				// Reading, changing and writing under one lock keeps two setters from dropping
				// each other's keys.
				var prefs = ReadPrefs();
				prefs[key] = NSObject.Wrap(value);
				File.WriteAllText(PrefsFile, prefs.ToXmlPropertyList());
			}
		}
	}
}
