// Stand-in for the Android bindings (Android.Media). MediaPlayer plays nothing aloud: it keeps
// the position and duration (of an Ogg Vorbis file, read with NVorbis, or a WAV file) of the file
// it plays, and tells its listener when the file has run out. AudioRecord stands for the
// microphone: this machine has none, so it records the 16-bit WAV file that the setting ANDROID_MIC
// names, over and over, in real time; with no such file there is no microphone.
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
					var wav = Wav.Read(data);
					if (wav != null)
						Duration = (int)(wav.Samples.Length * 1000L / wav.Channels / wav.Rate);
					else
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

		/// <summary>
		/// Nothing is heard here, so the volume changes nothing.
		/// </summary>
		public void SetVolume(float left, float right)
		{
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
	/// The 16-bit samples of a WAV file.
	/// </summary>
	class Wav
	{
		public int Rate;
		public int Channels;
		public short[] Samples;

		public static Wav Read(byte[] d)
		{
			if (d.Length < 12 || System.Text.Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(d, 8, 4) != "WAVE")
				return null;
			var wav = new Wav();
			for (int i = 12; i + 8 <= d.Length;)
			{
				var id = System.Text.Encoding.ASCII.GetString(d, i, 4);
				int size = BitConverter.ToInt32(d, i + 4);
				if (id == "fmt ")
				{
					wav.Channels = BitConverter.ToInt16(d, i + 10);
					wav.Rate = BitConverter.ToInt32(d, i + 12);
				}
				else if (id == "data")
				{
					size = Math.Min(size, d.Length - i - 8);
					wav.Samples = new short[size / 2];
					Buffer.BlockCopy(d, i + 8, wav.Samples, 0, size / 2 * 2);
				}
				i += 8 + size + (size & 1);
			}
			return wav.Samples != null && wav.Rate > 0 && wav.Channels > 0 ? wav : null;
		}
	}

	/// <summary>
	/// The microphone: the WAV file ANDROID_MIC names, recorded at its own rate and channels only.
	/// </summary>
	public class AudioRecord
	{
		static Wav source;
		readonly Stopwatch clock = new Stopwatch();
		long position;

		public AudioRecord(AudioSource source, int sampleRate, ChannelIn channels, Encoding format, int bufferSize)
		{
			SampleRate = sampleRate;
			ChannelCount = channels == ChannelIn.Stereo ? 2 : 1;
			AudioFormat = format;
			var mic = Microphone;
			State = mic != null && mic.Rate == sampleRate && mic.Channels == ChannelCount && format == Encoding.Pcm16bit ? State.Initialized : State.Uninitialized;
		}

		static Wav Microphone
		{
			get
			{
				var path = Environment.GetEnvironmentVariable("ANDROID_MIC");
				if (source == null && !string.IsNullOrEmpty(path) && File.Exists(path))
					source = Wav.Read(File.ReadAllBytes(path));
				return source;
			}
		}

		public static int GetMinBufferSize(int sampleRate, ChannelIn channels, Encoding format)
		{
			return sampleRate / 10 * (channels == ChannelIn.Stereo ? 2 : 1) * (format == Encoding.Pcm16bit ? 2 : 1);
		}

		public State State { get; }

		public RecordState RecordingState { get; private set; } = RecordState.Stopped;

		public int SampleRate { get; }

		public int ChannelCount { get; }

		public Encoding AudioFormat { get; }

		public void StartRecording()
		{
			if (State != State.Initialized)
				throw new InvalidOperationException("startRecording() called on an uninitialized AudioRecord.");
			RecordingState = RecordState.Recording;
			clock.Start();
		}

		/// <summary>
		/// Waits until that many samples have been heard, then gives them; -3 when not recording.
		/// </summary>
		public int Read(short[] audioData, int offset, int size)
		{
			if (RecordingState != RecordState.Recording)
				return -3;
			var due = (position + size) * 1000 / (SampleRate * ChannelCount) - clock.ElapsedMilliseconds;
			if (due > 0)
				System.Threading.Thread.Sleep((int)due);
			for (int i = 0; i < size; i++)
				audioData[offset + i] = source.Samples[(position + i) % source.Samples.Length];
			position += size;
			return size;
		}

		public int Read(byte[] audioData, int offset, int size)
		{
			return -3;
		}

		public void Release()
		{
			RecordingState = RecordState.Stopped;
		}
	}
}
