using System;
using Claunia.PropertyList;
using CocosSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BriroVia
{
	/// <summary>
	/// A picture that is drawn into: lines in the current colour, erased rectangles. Chalk lines
	/// are broken, as chalk leaves gaps; others are solid.
	/// </summary>
	public class DHBlackboard : DHValue
	{
		readonly int width;
		readonly int height;
		readonly bool chalk;
		readonly CCColor4B[] pixels;
		CCColor4B colour = new CCColor4B(255, 255, 255, 255);
		CCTexture2D texture;

		public DHBlackboard(int width, int height, bool chalk = true)
		{
			this.width = width;
			this.height = height;
			this.chalk = chalk;
			pixels = new CCColor4B[width * height];
		}

		/// <summary>
		/// Changed since the picture was last taken.
		/// </summary>
		public bool Dirty { get; private set; }

		/// <summary>
		/// Kept out of what is shared with other players.
		/// </summary>
		public bool NoMPC { get; set; }

		public void SetColour(CCColor4B c)
		{
			colour = c;
		}

		public void SetColour(CCColor4F c)
		{
			colour = new CCColor4B((byte)(c.R * 255), (byte)(c.G * 255), (byte)(c.B * 255), (byte)(c.A * 255));
		}

		public void Clear()
		{
			Array.Clear(pixels);
			Dirty = true;
		}

		public void EraseRect(float x, float y, float w, float h)
		{
			Fill((int)x, (int)y, (int)Math.Ceiling(w), (int)Math.Ceiling(h), default, false);
		}

		/// <summary>
		/// A line from one point to the other, the given number of pixels thick.
		/// </summary>
		public void DrawSimple(float x1, float y1, float x2, float y2, float lineWidth = 2)
		{
			int steps = (int)Math.Ceiling(Math.Max(Math.Abs(x2 - x1), Math.Abs(y2 - y1))) + 1;
			int size = Math.Max(1, (int)Math.Round(lineWidth));
			for (int i = 0; i < steps; i++)
			{
				float t = steps > 1 ? i / (float)(steps - 1) : 0;
				int x = (int)Math.Round(x1 + (x2 - x1) * t) - size / 2;
				int y = (int)Math.Round(y1 + (y2 - y1) * t) - size / 2;
				Fill(x, y, size, size, colour, chalk);
			}
		}

		void Fill(int x, int y, int w, int h, CCColor4B c, bool broken)
		{
			for (int j = Math.Max(0, y); j < Math.Min(height, y + h); j++)
			{
				for (int i = Math.Max(0, x); i < Math.Min(width, x + w); i++)
				{
					if (!broken || (i * 7 + j * 3) % 4 != 0)
						pixels[j * width + i] = c;
				}
			}
			Dirty = true;
		}

		/// <summary>
		/// The picture as it is now, as a sprite whose texture holds the board's pixels. The
		/// board's y runs up, so its row y is the texture's row height-1-y. The board keeps one
		/// texture and puts its pixels into it each time.
		/// </summary>
		public CCSprite CGImageRef()
		{
			Dirty = false;
			texture ??= new CCTexture2D(new Texture2D(CCApplication.XnaDeviceManager.GraphicsDevice, width, height, false, SurfaceFormat.Color));
			var data = new Color[pixels.Length];
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					var p = pixels[y * width + x];
					data[(height - 1 - y) * width + x] = new Color(p.R, p.G, p.B, p.A);
				}
			}
			texture.XNATexture.SetData(data);
			return new CCSprite(texture);
		}
	}
}
