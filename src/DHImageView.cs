using System.Collections.Generic;
using CocosSharp;

namespace BriroVia
{
	/// <summary>
	/// Shows a picture, or a run of pictures in turn.
	/// </summary>
	public class DHImageView : DHView
	{
		DHImage image;
		float animationTime;

		public DHImageView()
		{
		}

		/// <summary>
		/// The view takes the picture's size.
		/// </summary>
		public DHImageView(DHImage image) : base(CGRect.Make(0, 0, image?.Size.Width ?? 0, image?.Size.Height ?? 0))
		{
			Image = image;
		}

		public DHImage Image
		{
			get => image;
			set
			{
				image = value;
				Layer.Contents = value?.CGImage;
			}
		}

		public List<DHImage> AnimationImages { get; set; }

		/// <summary>
		/// Seconds for one run through the pictures.
		/// </summary>
		public double AnimationDuration { get; set; }

		/// <summary>
		/// Runs before stopping; the game sets only -1, for ever.
		/// </summary>
		public int AnimationRepeatCount { get; set; }

		public bool IsAnimating { get; private set; }

		public void StartAnimating()
		{
			if (AnimationImages == null || AnimationImages.Count == 0 || IsAnimating)
				return;
			IsAnimating = true;
			animationTime = 0;
			Schedule(NextPicture);
		}

		public void StopAnimating()
		{
			if (!IsAnimating)
				return;
			IsAnimating = false;
			Unschedule(NextPicture);
			Layer.Contents = image?.CGImage;
		}

		void NextPicture(float dt)
		{
			double duration = AnimationDuration > 0 ? AnimationDuration : AnimationImages.Count / 30.0;
			animationTime += dt;
			if (animationTime >= duration)
				animationTime -= (float)duration;
			int frame = (int)(animationTime / duration * AnimationImages.Count) % AnimationImages.Count;
			Layer.Contents = AnimationImages[frame]?.CGImage;
		}
	}
}
