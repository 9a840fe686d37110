using System;
using Android.App;

namespace BriroVia
{
	/// <summary>
	/// The older devices' backend of AVAudioPlayer: the file from Content/audio, looped without a
	/// gap by BZMediaPlayer.
	/// </summary>
	public class AVAudioPlayerMediaPlayer
	{
		readonly AVAudioPlayer owner;
		BZMediaPlayer player;
		float volume = 1;

		public AVAudioPlayerMediaPlayer(AVAudioPlayer owner)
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
				player?.SetVolume(value);
			}
		}

		public bool IsPlaying => player != null && player.getState() == BZMediaPlayer.STATE_PLAYING;

		public float CurrentTime
		{
			get => player?.GetTime() ?? 0;
			set => player?.SetTime(value);
		}

		public float Duration => player?.GetDuration() ?? 0;

		public void LoadFile(string file)
		{
			Release();
			try
			{
				var afd = Application.Context.Assets.OpenFd("Content/audio/" + file);
				player = new BZMediaPlayer(Application.Context) { debugFileName = file };
				player.play(afd);
				player.pause();
				player.SetVolume(volume);
				readyListener?.Invoke(owner);
			}
			catch (Exception e)
			{
				Utils.Log("could not load " + file + ": " + e.Message);
				player = null;
			}
		}

		public void Play()
		{
			player?.play();
		}

		public void Stop()
		{
			player?.pause();
		}

		public void Release()
		{
			player?.stop();
			player = null;
		}
	}
}
