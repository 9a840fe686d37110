using System;
using Android.App;
using Android.Media;

namespace BriroVia
{
	/// <summary>
	/// The newer devices' backend of AVAudioPlayer: one player for the file from Content/audio,
	/// started again from the top each time it ends.
	/// </summary>
	public class AVAudioPlayerExoPlayer : Java.Lang.Object, MediaPlayer.IOnCompletionListener
	{
		readonly AVAudioPlayer owner;
		MediaPlayer player;
		float volume = 1;
		bool playing;

		public AVAudioPlayerExoPlayer(AVAudioPlayer owner)
		{
			this.owner = owner;
		}

		/// <summary>
		/// Told once a file is loaded and ready to play.
		/// </summary>
		public Action<AVAudioPlayer> readyListener { get; set; }

		public float Volume
		{
			get => volume;
			set
			{
				volume = value;
				player?.SetVolume(value, value);
			}
		}

		public bool IsPlaying => playing;

		public float CurrentTime
		{
			get => (player?.CurrentPosition ?? 0) / 1000f;
			set => player?.SeekTo((int)(value * 1000));
		}

		public float Duration => (player?.Duration ?? 0) / 1000f;

		public void LoadFile(string file)
		{
			Release();
			try
			{
				var afd = Application.Context.Assets.OpenFd("Content/audio/" + file);
				player = new MediaPlayer();
				player.SetDataSource(afd.FileDescriptor, afd.StartOffset, afd.Length);
				player.Prepare();
				player.SetOnCompletionListener(this);
				player.SetVolume(volume, volume);
				readyListener?.Invoke(owner);
			}
			catch (Exception e)
			{
				Utils.Log("could not load " + file + ": " + e.Message);
				player = null;
			}
		}

		public void OnCompletion(MediaPlayer mp)
		{
			if (!playing)
				return;
			mp.SeekTo(0);
			mp.Start();
		}

		public void Play()
		{
			if (player == null)
				return;
			player.Start();
			playing = true;
		}

		public void Stop()
		{
			player?.Pause();
			playing = false;
		}

		public void Release()
		{
			player?.Release();
			player = null;
			playing = false;
		}
	}
}
