/*
 * Reads the screen's logical DPI from the screen device context and divides it by 96, the DPI at
 * which one device-independent unit is one pixel; 144 DPI gives 1.5.
 */
using System;
using System.Runtime.InteropServices;

namespace common.util
{
	public static class dpi_util
	{
		// device pixels per device-independent unit, x and y (1.25 at 120 DPI)
		public static Tuple<double, double> generic_dpi_to_pixel()
		{
			var dc = GetDC( IntPtr.Zero );
			try
			{
				return Tuple.Create( GetDeviceCaps( dc, LOGPIXELSX ) / 96d, GetDeviceCaps( dc, LOGPIXELSY ) / 96d );
			}
			finally
			{
				// The screen device context is released even when GetDeviceCaps throws.
				ReleaseDC( IntPtr.Zero, dc );
			}
		}

		const int LOGPIXELSX = 88;
		const int LOGPIXELSY = 90;

		[DllImport( "user32.dll" )]
		static extern IntPtr GetDC( IntPtr hwnd );

		[DllImport( "user32.dll" )]
		static extern int ReleaseDC( IntPtr hwnd, IntPtr dc );

		[DllImport( "gdi32.dll" )]
		static extern int GetDeviceCaps( IntPtr dc, int index );
	}
}
