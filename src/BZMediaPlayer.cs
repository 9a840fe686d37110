/*
 * Loops an asset or a raw resource without gaps by keeping three MediaPlayer objects chained with
 * SetNextMediaPlayer. Either play overload releases any existing players, builds three new ones
 * from the stored source, chains 0→1→2 and starts player 0. Each time a player finishes,
 * OnCompletion moves mediaPlayerIndex to the player now sounding and rebuilds the one after it.
 * Pause, resume, seek and the time getters all act on mp[mediaPlayerIndex]. The cached vol is
 * applied to every player created later.
 */
using System;
using Android.Content;
using Android.Content.Res;
using Android.Media;
using Android.Runtime;
using Android.Views;
using Java.Lang;
using Microsoft.AppCenter.Crashes;

namespace BriroVia
{
	public class BZMediaPlayer : Java.Lang.Object, MediaPlayer.IOnCompletionListener
	{
		/// <summary>
		/// URI_PLAYING and RESOURCE_PLAYING are values for filePlaying, and the STATE_ constants
		/// are values for state. The two groups reuse the same numbers but are never compared with
		/// each other.
		/// </summary>
		public static int URI_PLAYING = 1;
		public static int RESOURCE_PLAYING = 2;
		public static int STATE_PLAYING = 1;
		public static int STATE_PAUSED = 2;
		public static int STATE_STOP = 3;

		int state = STATE_STOP;
		/// <summary>
		/// This index is -1 until a play overload runs, so the time accessors need a prior play
		/// call.
		/// </summary>
		int mediaPlayerIndex = -1;
		MediaPlayer[] mp = new MediaPlayer[3];
		Context context;
		AssetFileDescriptor afd;
		int resourceId;
		public string debugFileName;
		int filePlaying;
		float vol;


		public BZMediaPlayer (Context context):base()
		{
			this.context = context;
			vol = 1;
		}

		public void play( AssetFileDescriptor afd)
		{
			this.afd = afd;
			filePlaying = URI_PLAYING;
			// The source is stored before stop runs, so OnCompletion rebuilds players from the new
			// source.
			this.stop ();
			for (int i = 0; i < this.mp.Length; i++) {
				mp [i] = new MediaPlayer ();
				mp [i].SetDataSource (afd.FileDescriptor, afd.StartOffset, afd.Length);
				mp [i].Prepare ();
				mp [i].SetOnCompletionListener (this);
				mp [i].SetVolume (vol, vol);
			}
			// mp[2] gets its next player only in OnCompletion, once mp[0] has finished and been
			// rebuilt.
			mp [0].SetNextMediaPlayer (mp [1]);
			mp [1].SetNextMediaPlayer (mp [2]);
			mp [0].Start ();
			mediaPlayerIndex = 0;
			state = STATE_PLAYING;
		}
		public void play(int resourceId)
		{
			this.resourceId = resourceId;
			filePlaying = RESOURCE_PLAYING;
			this.stop ();
			for (int i = 0; i < this.mp.Length; i++) {
				mp [i] = MediaPlayer.Create (context, resourceId);
				mp [i].SetOnCompletionListener (this);
				mp [i].SetVolume (vol, vol);
			}
			mp [0].SetNextMediaPlayer (mp [1]);
			mp [1].SetNextMediaPlayer (mp [2]);
			mp [0].Start ();
			mediaPlayerIndex = 0;
			state = STATE_PLAYING;
		}

		public void play()
		{
			// This only resumes from a pause. In the stopped or playing state it does nothing.
			if (state == STATE_PAUSED) {
				this.mp [mediaPlayerIndex].Start ();
				state = STATE_PLAYING;
			}
		}

		public void pause()
		{
			if (this.state == STATE_PLAYING) {
				this.mp [mediaPlayerIndex].Pause ();
				state = STATE_PAUSED;
			}
		}

		public int getState()
		{
			return state;
		}
		public void stop()
		{
			// This leaves mediaPlayerIndex unchanged.
			for (int i = 0; i < this.mp.Length; i++) {
				if (mp [i] != null) {
					mp [i].Release ();
					mp [i] = null;
				}
			}
			state = STATE_STOP;
		}

		public void SetVolume(float vol)
		{
			this.vol = vol;
			for (int i = 0; i < this.mp.Length; i++) {
				// Paused and waiting players take it too, so a resumed or next player keeps it.
				if (mp [i] != null)
				{
					mp [i].SetVolume (vol, vol);
				}
			}
		}
		public float GetDuration()
		{
			// Converts milliseconds to seconds, so 2500 becomes 2.5.
			return mp [mediaPlayerIndex].Duration / 1000.0f;
		}
		public float GetTime()
		{
			return mp [mediaPlayerIndex].CurrentPosition / 1000.0f;
		}
		public void SetTime(float p)
		{
			// Converts seconds to milliseconds, truncating: 1.2345 becomes 1234.
			mp [mediaPlayerIndex].SeekTo ((int)(p * 1000));
		}
		~BZMediaPlayer()
		{
			this.stop ();
		}
		// listener to start the loop
		public void OnCompletion(MediaPlayer curmp)
		{
			if (this.debugFileName != null) {
				Utils.Log ("finished playing " + this.debugFileName);
			}
			// The players form a ring. When mp[1] finishes, mp[2] is already playing through the
			// chain, and mp[0] (the player that finished before) is released, rebuilt and chained
			// after mp[2].
			int currentIndex = 0;
			int nextIndex = 0;
			int afterNext = 0;

			if (curmp == mp [0]) {
				currentIndex = 0;
				nextIndex = 1;
				afterNext = 2;
			} else if (curmp == mp [1]) {
				currentIndex = 1;
				nextIndex = 2;
				afterNext = 0;
			} else if (curmp == mp [2]) {
				currentIndex = 2;
				nextIndex = 0;
				afterNext = 1;
			}
			// The index is updated before the rebuild, so pause and seek act on the player that is
			// now sounding.
			mediaPlayerIndex = nextIndex;
			// Failures are logged and reported to App Center Crashes instead of being thrown out
			// of the completion callback.
			try {
				if (this.mp [afterNext] != null) {
					this.mp [afterNext].Release ();
					this.mp [afterNext] = null;
				}
				if (this.filePlaying == BZMediaPlayer.URI_PLAYING) {
					this.mp [afterNext] = new MediaPlayer ();
					this.mp [afterNext].SetDataSource (this.afd.FileDescriptor, this.afd.StartOffset, afd.Length);
					this.mp [afterNext].Prepare ();
				} else {
					this.mp [afterNext] = MediaPlayer.Create (this.context, resourceId );
				}
				this.mp [afterNext].SetOnCompletionListener (this);
				this.mp [afterNext].SetVolume (vol, vol);
				this.mp [nextIndex].SetNextMediaPlayer (mp [afterNext]);
				this.mp [nextIndex].SetVolume (vol, vol);
			} catch (System.Exception e)
			{
				Utils.Log("Media error");
				Crashes.TrackError (e);
			}
		}
	}
}
