/*
 * Plays audio through one of two backends, chosen once in the constructor by the Android SDK
 * level. Every property and method forwards to whichever backend was created. NumberOfLoops and
 * EnableRate are only stored here and are not passed to either backend.
 */
using System;
using Android.OS;

namespace BriroVia
{
	public class AVAudioPlayer
	{
		/// <summary>
		/// The constructor sets exactly one of these two fields, and the other stays null for the
		/// whole life of the object.
		/// </summary>
		AVAudioPlayerExoPlayer exo;
		AVAudioPlayerMediaPlayer mp;

		/// <summary>
		/// This property can only be set, and the value goes to the active backend.
		/// </summary>
		public Action<AVAudioPlayer> readyListener {
			set { 
				if (exo != null) {
					exo.readyListener = value; 
				} else {
					mp.readyListener = value;
				}
			}
		}
		public float Volume {
			get {
				if (exo == null) {
					return mp.Volume;
				} else {
					return exo.Volume;
				}
			}
			set {
				if (exo != null) {
					exo.Volume = value;
				} else {
					mp.Volume = value;
				}
			}
		}
		/// <summary>
		/// Nothing in this class reads these two values.
		/// </summary>
		public float NumberOfLoops { get; set; }
		public bool EnableRate {get; set;}
		public bool IsPlaying {
			get {
				if (exo != null) {
					return exo.IsPlaying;
				} else {
					return mp.IsPlaying;
				}
			}
		}

		public AVAudioPlayer ()
		{
			// An SDK level strictly above JellyBeanMr1 gets the ExoPlayer-based backend.
			// JellyBeanMr1 and lower get the MediaPlayer one.
			if (Build.VERSION.SdkInt > BuildVersionCodes.JellyBeanMr1) {
				exo = new AVAudioPlayerExoPlayer (this);
			} else {
				mp = new AVAudioPlayerMediaPlayer (this);
			}
		}

		public void LoadFile(string file)
		{
			if (exo != null) {
				exo.LoadFile (file);
			}
			if (mp != null) {
				mp.LoadFile (file);
			}
		}

		public float CurrentTime {
			get {
				if (exo == null) {
					return mp.CurrentTime;
				} else {
					return exo.CurrentTime;
				}
			}
			set {
				if (exo != null) {
					exo.CurrentTime = value;
				} else {
					mp.CurrentTime = value;
				}
			}
		}

		public float Duration {
			get {
				if (exo == null) {
					return mp.Duration;
				} else {
					return exo.Duration;
				}
			}
		}

		public void Play()
		{
			if (exo != null) {
				exo.Play ();
			}
			if (mp != null) {
				mp.Play ();
			}
		}
		public void Stop()
		{
			if (exo != null) {
				exo.Stop ();
			}
			if (mp != null) {
				mp.Stop ();
			}
		}
		public void Release()
		{
			if (exo != null) {
				exo.Release ();
			}
			if (mp != null) {
				mp.Release ();
			}
		}
	}
}
