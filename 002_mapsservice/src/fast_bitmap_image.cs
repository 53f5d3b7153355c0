/*
 * Converts a WPF bitmap once to 32-bit BGRA and keeps its pixels in a byte array. Callers read
 * pixels as packed RGB values and set pixels to transparent white, then build a new bitmap from
 * the edited buffer. Width, height and the source palette are captured at construction.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace maps_service
{
  public class fast_bitmap_image
  {
    private FormatConvertedBitmap converted_ = new FormatConvertedBitmap();
    private BitmapImage img_;
    private byte[] pixels_;
    private readonly int width_;
    private readonly int height_;
    private BitmapPalette palette_;

    public fast_bitmap_image(BitmapImage img)
    {
      img_ = img;
      palette_ = img.Palette;
      converted_.BeginInit();
      converted_.Source = img;
      // Forcing Bgra32 makes every pixel exactly 4 bytes in blue, green, red, alpha order, which
      // the index math in pixel and clear_pixel relies on.
      converted_.DestinationFormat = PixelFormats.Bgra32;
      converted_.EndInit();
      width_ = converted_.PixelWidth;
      height_ = converted_.PixelHeight;
      int stride = converted_.PixelWidth * 4;
      pixels_ = new byte[converted_.PixelHeight * stride];
      converted_.CopyPixels(pixels_, stride, 0);
    }

    public int height
    {
      get
      {
        return height_;
      }
    }

    public int width
    {
      get
      {
        return width_;
      }
    }

    public BitmapPalette palette
    {
      get
      {
        return palette_;
      }
    }

    public uint pixel(int x, int y)
    {
      // Example: in a 10-pixel-wide image, (3, 2) starts at 2*10*4 + 3*4 = 92. There is no bounds
      // check here.
      int index = y * width_ * 4 + x * 4;
      // Alpha is dropped, so the result is 0xRRGGBB with red in the top byte.
      return (uint) pixels_[index + 2] << 16 | (uint) pixels_[index + 1] << 8 | (uint) pixels_[index];
    }

    public void safe_clear_pixel(int x, int y)
    {
      if (x < 0 || y < 0 || (x >= width || y >= height))
        return;
      clear_pixel(x, y);
    }

    public void clear_pixel(int x, int y)
    {
      // Callers must keep x and y in range; safe_clear_pixel is the checked version.
      int index = y * width_ * 4 + x * 4;
      pixels_[index] = pixels_[index + 1] = pixels_[index + 2] = 255;
      pixels_[index + 3] = 0;
    }

    public BitmapSource after_modification()
    {
      return BitmapSource.Create(width, height, 96.0, 96.0, PixelFormats.Bgra32, null, pixels_, width * 4);
    }
  }
}
