// Stand-in for MaterialDesignThemes.Wpf's Badged (package MaterialDesignThemes, not served by any
// registry here): content with a small badge at its top right, hidden while Badge is null or empty
// (template in Themes/Generic.xaml).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
	public class Badged : ContentControl
	{
		static Badged()
		{
			DefaultStyleKeyProperty.OverrideMetadata( typeof( Badged ), new FrameworkPropertyMetadata( typeof( Badged ) ) );
		}

		public static readonly DependencyProperty BadgeProperty = DependencyProperty.Register( "Badge", typeof( object ),
			typeof( Badged ), new PropertyMetadata( null ) );

		public object Badge
		{
			get { return GetValue( BadgeProperty ); }
			set { SetValue( BadgeProperty, value ); }
		}

		public static readonly DependencyProperty BadgeBackgroundProperty = DependencyProperty.Register( "BadgeBackground", typeof( Brush ),
			typeof( Badged ), new PropertyMetadata( Brushes.SteelBlue ) );

		public Brush BadgeBackground
		{
			get { return (Brush)GetValue( BadgeBackgroundProperty ); }
			set { SetValue( BadgeBackgroundProperty, value ); }
		}
	}
}
