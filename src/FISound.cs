/*
 * Loads a sound from an Ogg asset into a SoundEffect. The first load decodes it to 16-bit PCM and
 * stores a gzip-compressed copy in the app cache directory, and later loads read that copy.
 * Playback uses a pool of SoundEffectInstance voices whose list capacity sets the polyphony: Play
 * creates voices until the pool is full, then reuses them in turn. Gain, Pitch and Loop are kept
 * on the object and applied to a voice each time Play starts it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;

using Microsoft.Xna.Framework.Audio;

using Android.App;
using Android.Content;

using NVorbis;

namespace BriroVia
{
	public class FISound : IDisposable
	{
		protected string filename;
		/// <summary>
		/// Voice pool; its Capacity, not its Count, is the polyphony limit that Play fills and then
		/// cycles through.
		/// </summary>
		protected List<SoundEffectInstance> sounds;
		protected int soundsidx;
		protected SoundEffectInstance current;
		protected double lastplayed;

		SoundEffect source;

		const int maxpoly = 5;

		bool loop;
		public bool Loop {
			get {
				return loop;
			}
			set {
				if (value == loop) {
					return;
				}
				loop = value;
				// Only a real change gets here. It stops every voice and then calls Play, so
				// switching Loop also starts the sound even if it was silent.
				Stop ();
				Play ();
			}
		}

		float gain;
		public float Gain {
			get {
				return gain;
			}
			set {
				if (value > 1) {
					value = 1;
				} else if (value < 0) {
					value = 0;
				}
				gain = value;
				if (current != null) {
					current.Volume = value;
				}
			}
		}

		float pitch;
		public float Pitch {
			get {
				return pitch;
			}
			set {
				pitch = value;
				if (current == null) {
					return;
				}
				// Pitch is stored as a ratio; log2 maps 1 to 0 and 2 (an octave up) to 1, clamped
				// to the -1..1 octave range, as Play applies it.
				float octaves = (float) Math.Log2(value);
				if (octaves < -1) {
					octaves = -1;
				} else if (octaves > 1) {
					octaves = 1;
				}
				current.Pitch = octaves;
			}
		}

		public static FISound LoadSoundNamedMaxPolyphony(string file, int max)
		{
			FISound player = LoadSoundNamed(file, max > 1);
			// Replaces the capacity set by LoadSoundNamed, e.g. max 3 gives a three-voice pool;
			// values below 1 still give one voice.
			player.sounds.Capacity = Math.Max(max, 1);
			return player;
		}

		public static FISound LoadSoundNamed(string file, bool polyphonic = true)
		{
			FISound player = new FISound();
			Utils.Log("create player for " + file);
			player.filename = file;
			// The initial capacity is the voice limit: 5 when polyphonic, otherwise 1, so a
			// non-polyphonic sound keeps replaying a single voice.
			player.sounds = new List<SoundEffectInstance>(polyphonic ? maxpoly : 1);
			player.Gain = 1;
			player.Pitch = 1;
			Utils.Log("loading sound " + file);
				// A missing asset leaves source null, and Play then does nothing.
				player.source = LoadOgg(file + ".ogg");
			return player;
		}

		bool Playing()
		{
			return IsPlaying;
		}

		public bool IsPlaying
		{
			get {
				return current != null && current.State == SoundState.Playing;
			}
		}

		public void Play()
		{
			if (source == null) {
				return;
			}
			// Example with capacity 5: the first five calls each create a voice, and the sixth
			// reuses sounds[0], stopping it first if it is still playing.
			if (sounds.Count < sounds.Capacity)
			{
				Utils.Log("creating sfx instance " + filename);
				current = source.CreateInstance();
				sounds.Add(current);
			}
			else
			{
				current = sounds[soundsidx];
				if (current.State == SoundState.Playing) {
					current.Stop();
				}
			}
			// The index also advances while voices are being created, so once the pool is full the
			// oldest slot comes next: 4 wraps to 0 with capacity 5.
			soundsidx = (soundsidx + 1) % sounds.Capacity;
            SoundEffect.MasterVolume = 1.0f;
			current.IsLooped = loop;
			current.Volume = gain;
			current.Pitch = Math.Clamp((float) Math.Log2(pitch), -1, 1);
			try {
				if (current != null) {
					current.Play();
				} else {
					source.Play();
				}
			} catch (Exception e) {
				Utils.Log("sound " + filename + " failed to play: " + e.Message);
			}
		}

		public void Stop ()
		{
			if (sounds.Count > 0) {
				for(int i = 0; i < sounds.Count; i++) {
					SoundEffectInstance sound = sounds[i];
					if (sound.State == SoundState.Playing) {
						sound.Stop();
					}
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected void Dispose(bool disposing)
		{
			if(disposing)
			{
				Stop();
				for(int i = 0; i < sounds.Count; i++)
				{
					sounds[i].Dispose();
				}
				sounds.Clear();
				source?.Dispose();
			}
		}

		~FISound()
		{
		}

		static SoundEffect LoadOgg(string filename) {

			string cachedir = new ContextWrapper (DHHouse.Activity).CacheDir.AbsolutePath;
			string cached = Path.Combine (cachedir, filename);

			// Any failure while reading the cache falls through to decoding the asset again.
			try {
				if (File.Exists (cached + ".zip")) {
					SoundEffect effect = null;
					// The cache file is a gzip stream despite its .zip suffix. It holds a 4-byte
					// rate, a 4-byte byte count and a 1-byte channel count, then the PCM bytes.
					// The writer below stores rate and length as uint, and these read back as the
					// same int while they stay below 2^31.
					using (BinaryReader br = new BinaryReader(new GZipStream(File.Open(cached + ".zip", FileMode.Open), CompressionMode.Decompress))) {
						int cachedRate = br.ReadInt32();
						int length = br.ReadInt32();
						byte cachedChannels = br.ReadByte();
						byte[] data = new byte[length];
						br.BaseStream.ReadExactly(data, 0, length);

						effect = new SoundEffect(data, cachedRate, cachedChannels == 1 ? AudioChannels.Mono : AudioChannels.Stereo);
					}
					return effect;
				}
			} catch {}

			MemoryStream oggs = new MemoryStream();

			try {
				using (BinaryReader br = new BinaryReader(Application.Context.Assets.Open("Content/audio/" + filename))) {
					byte[] buf = new byte[32768]; int length = 0;
					while((length = br.Read(buf, 0, buf.Length)) > 0) {
						oggs.Write(buf, 0, length);
					}
				}
			} catch {
				return null;
			}

			oggs.Position = 0;

			int channels, rate;
			byte[] decomp;
			using (VorbisReader reader = new VorbisReader(oggs, true)) {
				channels = reader.Channels;
				rate = reader.SampleRate;
				// The buffer holds interleaved samples for every channel, e.g. 10 s of 44.1 kHz
				// stereo is 441000 frames × 2 = 882000 floats.
				long estSampleCount = reader.TotalSamples * reader.Channels;
				float[] floatbuffer = new float[estSampleCount];

				// Reads in chunks of one fifth of a second, e.g. 2 × 44100 / 5 = 17640 floats,
				// capped at the buffer size. The last chunk is shrunk so a read never runs past
				// the end.
				int cnt, offset = 0, count = reader.Channels * reader.SampleRate / 5;
				if (count > estSampleCount) {
					count = (int)estSampleCount;
				}

				while ((cnt = reader.ReadSamples(floatbuffer, offset, count)) > 0) {
					offset += cnt;
					if (offset + count > estSampleCount) {
						count = (int)(estSampleCount - offset);
					}
				}

				decomp = new byte[estSampleCount * 2];
				for (long idx = 0; idx < estSampleCount; idx++)
				{
					// Float samples are scaled to signed 16-bit little-endian; full scale is held at
					// the 16-bit limits.
					var sample = (short)Math.Clamp(floatbuffer[idx] * 32768f, -32768f, 32767f);
					var bytes = BitConverter.GetBytes(sample);
					decomp[(idx * 2) + 1] = bytes[1];
					decomp[idx * 2] = bytes[0];
				}
			}

			SoundEffect result = new SoundEffect(decomp, rate, channels == 1 ? AudioChannels.Mono : AudioChannels.Stereo);

			oggs.Dispose();

			using (BinaryWriter cache = new BinaryWriter (new GZipStream(File.Open (cached + ".zip", FileMode.Create), CompressionMode.Compress))) {
				cache.Write((uint) rate);
				cache.Write((uint) decomp.Length);
				cache.Write((byte) channels);
				cache.Write (decomp);
			}

			return result;
		}
	}
}
