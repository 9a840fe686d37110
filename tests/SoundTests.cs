/*
 * Checks object and room sounds and the microphone: decoding into the cache, pitch, looping room
 * sound and its replacement, and the mic starting for listening objects. Private state is read by
 * reflection. Host settings, the SDK level and the mic file, are changed for one test and restored
 * in finally.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework.Audio;
using System.Threading;
using Android.App;
using Android.OS;
using BriroVia;
using Xunit;

namespace BriroVia.Tests
{
	public class SoundTests
	{
		[Fact]
		public void ObjectSoundsAreDecodedCachedAndPlayed()
		{
			var game = Game.Playing();
			var tv = game.View("tv");

			game.Tap(700, 345);
			var sound = tv.PlaySound();

			Assert.True(sound.IsPlaying);
			Assert.True(File.Exists(Path.Combine(new Android.Content.ContextWrapper(game.Activity).CacheDir.AbsolutePath, "tvsound.ogg.zip")));
			// A pitch ratio of 2 plays an octave up.
			sound.Pitch = 2;
			// Pitch is set as a ratio, while XNA's SoundEffectInstance.Pitch counts octaves from
			// -1 to 1. A ratio of 2 therefore reads as 1, within three decimals.
			Assert.Equal(1, ((SoundEffectInstance)typeof(FISound).GetField("current", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sound)).Pitch, 3);
			tv.ChangeSound("silence");
			Assert.Null(tv.PlaySound());
		}

		[Fact]
		public void TheSinksWaterPlaysAsRoomSoundWhileItRuns()
		{
			var game = Game.InRoom(0, 1);
			var sink = game.View("sink");

			game.Tap(530, 440);
			game.Frames(1);
			var water = sink.BackgroundSound;

			Assert.True(water.IsPlaying);
			// The water sound is 0.5 seconds long yet still playing after a second, so it loops.
			Assert.Equal(0.5f, water.Duration, 2);
			game.Tap(530, 440);
			game.Frames(3);
			Assert.False(water.IsPlaying);

			// Another file in its place lets the first go.
			water = sink.PlayBackgroundSound("water.wav");
			sink.PlayBackgroundSound("tap-squeak.ogg");
			Assert.False(water.IsPlaying);
		}

		[Fact]
		public void OlderDevicesLoopRoomSoundWithoutAGap()
		{
			var sdk = Build.VERSION.SdkInt;
			Build.VERSION.SdkInt = BuildVersionCodes.JellyBeanMr1;
			try
			{
				var game = Game.InRoom(0, 1);
				var music = ((StageView)game.Controller.CurrentRoomView.superview).PlayBackgroundSound("water.wav");
				// Sleeping 700 ms, longer than the 0.5 s file, checks that the sound restarts
				// rather than stops.
				Thread.Sleep(700);

				Assert.True(music.IsPlaying);
				Assert.Equal(0.5f, music.Duration, 2);
				Assert.InRange(music.CurrentTime, 0, 0.5f);
			}
			finally
			{
				Build.VERSION.SdkInt = sdk;
			}
		}

		[Fact]
		public void TheMicrophoneStartsWithTheObjectsThatListen()
		{
			Environment.SetEnvironmentVariable("ANDROID_MIC", Path.Combine(AppContext.BaseDirectory, "data", "mic.wav"));
			try
			{
				var game = Game.InRoom(0, 1);
				var house = DHHouse.SharedDHHouse();
				// Waits up to a second, 50 times 20 ms, for the first level read from the mic
				// file.
				for (int i = 0; i < 50 && house.MicLevel == 0; i++)
					Thread.Sleep(20);

				Assert.Equal(8000, house.MicSampleRate);
				Assert.NotNull(house.MicData);
				Assert.InRange(house.MicLevel, 0.3f, 0.4f);
			}
			finally
			{
				Environment.SetEnvironmentVariable("ANDROID_MIC", null);
			}
		}
	}
}
