// Stand-in for the H.264 decoder the TV uses (h264bsd): it splits the stream into its units,
// reads the picture size from the sequence parameter set and hands back a blank (black) picture
// of that size for each picture in the stream. No served package decodes H.264 here.
using System;
using System.Collections.Generic;

namespace BriroVia
{
	public static class H264bsd
	{
		public enum Status
		{
			H264bsdStatusRdy = 0,
			H264bsdStatusPictureReady = 1,
			H264bsdStatusHeadersReady = 2,
			H264bsdStatusError = 3
		}
	}

	public class H264bsdDecoder
	{
		public struct H264CroppingParams
		{
			public bool CroppingFlag;
			public int Width;
			public int Height;
		}

		int width;
		int height;
		H264CroppingParams cropping;
		bool pictureWaiting;

		public int OutputWidth() => width;

		public int OutputHeight() => height;

		public H264CroppingParams CroppingParams() => cropping;

		/// <summary>
		/// Reads the next unit from data[offset..offset+length) and says what it gave.
		/// </summary>
		public H264bsd.Status Decode(byte[] data, int offset, int length, out int bytesRead)
		{
			int end = Math.Min(data.Length, offset + length);
			int start = FindStartCode(data, offset, end);
			if (start < 0)
			{
				bytesRead = end - offset;
				return H264bsd.Status.H264bsdStatusError;
			}
			int next = FindStartCode(data, start, end);
			int unitEnd = next < 0 ? end : next - (next >= 4 && data[next - 4] == 0 ? 4 : 3);
			bytesRead = unitEnd - offset;
			var unit = Unescape(data, start, unitEnd);
			if (unit.Count == 0)
				return H264bsd.Status.H264bsdStatusError;
			var bits = new BitReader(unit, 1);
			switch (unit[0] & 0x1F)
			{
				case 7:
					return ReadSequenceParameters(bits) ? H264bsd.Status.H264bsdStatusHeadersReady : H264bsd.Status.H264bsdStatusError;
				case 1:
				case 5:
					if (width == 0)
						return H264bsd.Status.H264bsdStatusError;
					if (bits.Ue() != 0)
						return H264bsd.Status.H264bsdStatusRdy;
					pictureWaiting = true;
					return H264bsd.Status.H264bsdStatusPictureReady;
				default:
					return H264bsd.Status.H264bsdStatusRdy;
			}
		}

		/// <summary>
		/// Fills the buffer with the last picture, opaque black; false when there is none.
		/// </summary>
		public bool NextOutputPictureRGBA(ref int[] buffer)
		{
			if (!pictureWaiting)
				return false;
			pictureWaiting = false;
			if (buffer == null || buffer.Length < width * height)
				buffer = new int[width * height];
			Array.Fill(buffer, unchecked((int)0xFF000000), 0, width * height);
			return true;
		}

		/// <summary>
		/// The index just after the next 00 00 01 from start, or -1.
		/// </summary>
		static int FindStartCode(byte[] data, int start, int end)
		{
			for (int i = start; i + 2 < end; i++)
			{
				if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
					return i + 3;
			}
			return -1;
		}

		static List<byte> Unescape(byte[] data, int start, int end)
		{
			var unit = new List<byte>(end - start);
			for (int i = start; i < end; i++)
			{
				if (i + 2 < end && data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 3)
				{
					unit.Add(0);
					unit.Add(0);
					i += 2;
					continue;
				}
				unit.Add(data[i]);
			}
			return unit;
		}

		bool ReadSequenceParameters(BitReader bits)
		{
			int profile = bits.U(8);
			bits.U(16);
			bits.Ue();
			if (profile == 100 || profile == 110 || profile == 122 || profile == 244 || profile == 44 || profile == 83 || profile == 86 || profile == 118 || profile == 128)
			{
				if (bits.Ue() == 3)
					bits.U(1);
				bits.Ue();
				bits.Ue();
				bits.U(1);
				if (bits.U(1) != 0)
					return false;
			}
			bits.Ue();
			int pocType = bits.Ue();
			if (pocType == 0)
				bits.Ue();
			else if (pocType == 1)
			{
				bits.U(1);
				bits.Se();
				bits.Se();
				int n = bits.Ue();
				for (int i = 0; i < n; i++)
					bits.Se();
			}
			bits.Ue();
			bits.U(1);
			int widthInMbs = bits.Ue() + 1;
			int heightInMaps = bits.Ue() + 1;
			int frameMbsOnly = bits.U(1);
			if (frameMbsOnly == 0)
				bits.U(1);
			bits.U(1);
			width = widthInMbs * 16;
			height = (2 - frameMbsOnly) * heightInMaps * 16;
			cropping = new H264CroppingParams { Width = width, Height = height };
			if (bits.U(1) != 0)
			{
				int left = bits.Ue(), right = bits.Ue(), top = bits.Ue(), bottom = bits.Ue();
				cropping = new H264CroppingParams { CroppingFlag = true, Width = width - 2 * (left + right), Height = height - 2 * (2 - frameMbsOnly) * (top + bottom) };
			}
			return true;
		}

		class BitReader
		{
			readonly List<byte> bytes;
			int bit;

			public BitReader(List<byte> bytes, int startByte)
			{
				this.bytes = bytes;
				bit = startByte * 8;
			}

			public int U(int n)
			{
				int v = 0;
				for (int i = 0; i < n; i++, bit++)
					v = v << 1 | (bit / 8 < bytes.Count ? bytes[bit / 8] >> (7 - bit % 8) & 1 : 0);
				return v;
			}

			public int Ue()
			{
				int zeros = 0;
				while (U(1) == 0 && zeros < 32)
					zeros++;
				return (1 << zeros) - 1 + U(zeros);
			}

			public int Se()
			{
				int k = Ue();
				return (k & 1) != 0 ? (k + 1) / 2 : -(k / 2);
			}
		}
	}
}
