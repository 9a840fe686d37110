using System.Collections.Generic;
using CocosSharp;

namespace BriroVia
{
	/// <summary>
	/// A picture from the app's art, found by file name and kept once loaded.
	/// </summary>
	public class DHImage
	{
		static readonly Dictionary<string, DHImage> images = new Dictionary<string, DHImage>();

		readonly CCTexture2D texture;

		DHImage(CCTexture2D texture)
		{
			this.texture = texture;
		}

		public CCSize Size => texture.ContentSizeInPixels;

		/// <summary>
		/// A new sprite showing the picture.
		/// </summary>
		public CCSprite CGImage => new CCSprite(texture);

		/// <summary>
		/// The picture of that name, or null when the app has no such art.
		/// </summary>
		public static DHImage ImageNamed(string name)
		{
			if (name == null)
				return null;
			if (!images.TryGetValue(name, out var image))
			{
				var texture = new CCTexture2D(name);
				image = texture.ContentSizeInPixels.Width > 0 ? new DHImage(texture) : null;
				images[name] = image;
			}
			return image;
		}

		/// <summary>
		/// A new sprite of the named picture; an empty one when there is no such art.
		/// </summary>
		public static CCSprite FetchSprite(string name)
		{
			var image = ImageNamed(name);
			return image == null ? new CCSprite() : image.CGImage;
		}
	}
}
