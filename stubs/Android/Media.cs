// Stand-in for the Android bindings (Android.Media). MediaPlayer plays nothing aloud: it keeps
// the position and duration (read with NVorbis) of the file it plays, and tells its listener when
// the file has run out. AudioRecord finds no microphone on this machine.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Android.Content;

namespace Android.Media
{
	public enum Encoding
	{
		Pcm16bit = 2,
		Pcm8bit = 3
	}

	public enum ChannelIn
	{
		Mono = 16,
		Stereo = 12
	}

	public enum AudioSource
	{
		Default = 0
	}

	public enum State
	{
		Uninitialized = 0,
		Initialized = 1
	}

	public enum RecordState
	{
		Stopped = 1,
		Recording = 3
	}

	public class MediaPlayer : Java.Lang.Object
	{
		public interface IOnCompletionListener
		{
			void OnCompletion(MediaPlayer mp);
		}

		readonly Stopwatch clock = new Stopwatch();
		int startPosition;
		IOnCompletionListener completionListener;
		MediaPlayer next;
		Timer timer;

		public int Duration { get; private set; }

		public int CurrentPosition => Math.Min(Duration, startPosition + (int)clock.ElapsedMilliseconds);

		public bool IsPlaying => clock.IsRunning && CurrentPosition < Duration;

		public float LeftVolume { get; private set; } = 1;

		public static MediaPlayer Create(Context context, int resourceId)
		{
			return new MediaPlayer();
		}

		public void SetDataSource(Java.IO.FileDescriptor fd, long offset, long length)
		{
			try
			{
				using (var file = File.OpenRead(fd.Path))
				{
					file.Seek(fd.Offset + offset, SeekOrigin.Begin);
					var data = new byte[length];
					file.ReadExactly(data);
					using (var vorbis = new NVorbis.VorbisReader(new MemoryStream(data), true))
						Duration = (int)vorbis.TotalTime.TotalMilliseconds;
				}
			}
			catch (System.Exception e) when (e is IOException || e is ArgumentException || e is InvalidDataException)
			{
				throw new Java.IO.IOException("Prepare failed: " + e.Message);
			}
		}

		public void Prepare()
		{
		}

		public void Start()
		{
			clock.Start();
			Schedule();
		}

		public void Pause()
		{
			startPosition = CurrentPosition;
			clock.Reset();
			timer?.Dispose();
		}

		public void SeekTo(int msec)
		{
			startPosition = Math.Clamp(msec, 0, Duration);
			if (clock.IsRunning)
			{
				clock.Restart();
				Schedule();
			}
		}

		public void Release()
		{
			clock.Reset();
			timer?.Dispose();
		}

		public void SetVolume(float left, float right)
		{
			LeftVolume = left;
		}

		public void SetNextMediaPlayer(MediaPlayer player)
		{
			next = player;
		}

		public void SetOnCompletionListener(IOnCompletionListener listener)
		{
			completionListener = listener;
		}

		void Schedule()
		{
			timer?.Dispose();
			timer = new Timer(_ => Complete(), null, Math.Max(0, Duration - CurrentPosition), Timeout.Infinite);
		}

		void Complete()
		{
			startPosition = Duration;
			clock.Reset();
			next?.Start();
			completionListener?.OnCompletion(this);
		}
	}

	/// <summary>
	/// There is no microphone here: a recorder never initialises.
	/// </summary>
	public class AudioRecord
	{
		public AudioRecord(AudioSource source, int sampleRate, ChannelIn channels, Encoding format, int bufferSize)
		{
			SampleRate = sampleRate;
			ChannelCount = channels == ChannelIn.Stereo ? 2 : 1;
			AudioFormat = format;
		}

		public static int GetMinBufferSize(int sampleRate, ChannelIn channels, Encoding format)
		{
			return sampleRate / 10 * (channels == ChannelIn.Stereo ? 2 : 1) * (format == Encoding.Pcm16bit ? 2 : 1);
		}

		public State State => State.Uninitialized;

		public RecordState RecordingState { get; private set; } = RecordState.Stopped;

		public int SampleRate { get; }

		public int ChannelCount { get; }

		public Encoding AudioFormat { get; }

		public void StartRecording()
		{
			throw new InvalidOperationException("startRecording() called on an uninitialized AudioRecord.");
		}

		public int Read(byte[] audioData, int offset, int size)
		{
			return -3;
		}

		public int Read(short[] audioData, int offset, int size)
		{
			return -3;
		}

		public void Release()
		{
		}
	}
}
