namespace BriroVia
{
	/// <summary>
	/// The window onto the house, 1024 by 768: it holds the room view on show and plays the
	/// music of the room or of what is playing in it.
	/// </summary>
	public class StageView : DHView
	{
		AVAudioPlayer backgroundSound;
		string backgroundFile;

		public StageView(CGRect frame) : base(frame)
		{
		}

		/// <summary>
		/// Plays the file, looping. The file already playing goes on where it is unless restart
		/// is asked for.
		/// </summary>
		public AVAudioPlayer PlayBackgroundSound(string file, bool restart = true)
		{
			if (file == null)
				return null;
			if (backgroundSound != null && file.Equals(backgroundFile) && !restart)
			{
				backgroundSound.Play();
				return backgroundSound;
			}
			backgroundSound?.Release();
			backgroundFile = file;
			backgroundSound = new AVAudioPlayer();
			backgroundSound.LoadFile(file);
			backgroundSound.Play();
			return backgroundSound;
		}

		public void StopBackgroundSound()
		{
			backgroundSound?.Stop();
		}
	}
}
