/*
 * Decodes an encoded image held in a byte array into a frozen WPF BitmapImage, and returns null
 * for null or empty input.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace maps_service
{
  public static class bmp_image_util
  {
    public static BitmapImage bytes_to_image(byte[] imageData)
    {
      if (imageData == null || imageData.Length == 0)
      {
        return null;
      }
      BitmapImage source = new BitmapImage();
      using (MemoryStream memoryStream = new MemoryStream(imageData))
      {
        memoryStream.Position = 0L;
        source.BeginInit();
        source.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
        // With OnLoad caching, EndInit reads the whole stream, so the image still works after the
        // using block disposes the MemoryStream; Freeze then makes it usable from other threads.
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.UriSource = null;
        source.StreamSource = memoryStream;
        source.EndInit();
      }
      source.Freeze();
      return source;
    }
  }
}
