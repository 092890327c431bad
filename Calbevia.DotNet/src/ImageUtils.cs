using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace Calbevia.DotNet
{
	/// <summary>
	/// Image Utilities
	/// </summary>
	public sealed class ImageUtils
	{
		/// <summary>
		/// Convert byte array to BitmapImage ( for PictureEditor Icon property )
		/// </summary>
		/// <param name="pictureBytes">Byte Array containing the picture</param>
		/// <returns>BitmapImage or null if the pictureBytes is null, empty or not a decodable picture. </returns>
		public static BitmapImage GetPicture(byte[] pictureBytes)
		{
			BitmapImage retVal = null;

			if (pictureBytes != null && pictureBytes.Length > 0)
			{
				try
				{
					using (MemoryStream stream = new MemoryStream(pictureBytes))
					{
						retVal = new BitmapImage();
						retVal.BeginInit();
						retVal.StreamSource = stream;
						// OnLoad makes EndInit read the whole image at once, so the stream can be
						// closed when the using block ends without breaking the bitmap.
						retVal.CacheOption = BitmapCacheOption.OnLoad;
						retVal.EndInit();
						// Freeze to make non-thread-bound and enhance performance
						retVal.Freeze();
					}
				}
				catch (System.Exception)
				{
					retVal = null;
				}
			}
			return retVal;
		}
	}
}
