// Stand-in for MaterialDesignThemes.Wpf's attached properties RippleAssist, HintAssist and
// TextFieldAssist (package MaterialDesignThemes, not served by any registry here). The hint and the
// clear button show in the MaterialDesignTextBox style (theme.xaml); there is no ripple effect.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf
{
	public static class RippleAssist
	{
		public static readonly DependencyProperty IsCenteredProperty = DependencyProperty.RegisterAttached( "IsCentered", typeof( bool ),
			typeof( RippleAssist ), new FrameworkPropertyMetadata( false, FrameworkPropertyMetadataOptions.Inherits ) );

		public static bool GetIsCentered( DependencyObject element ) { return (bool)element.GetValue( IsCenteredProperty ); }
		public static void SetIsCentered( DependencyObject element, bool value ) { element.SetValue( IsCenteredProperty, value ); }
	}

	public static class HintAssist
	{
		public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached( "Hint", typeof( object ),
			typeof( HintAssist ), new FrameworkPropertyMetadata( null ) );

		public static object GetHint( DependencyObject element ) { return element.GetValue( HintProperty ); }
		public static void SetHint( DependencyObject element, object value ) { element.SetValue( HintProperty, value ); }
	}

	public static class TextFieldAssist
	{
		public static readonly DependencyProperty ClearTextButtonProperty = DependencyProperty.RegisterAttached( "ClearTextButton", typeof( bool ),
			typeof( TextFieldAssist ), new FrameworkPropertyMetadata( false ) );

		public static bool GetClearTextButton( DependencyObject element ) { return (bool)element.GetValue( ClearTextButtonProperty ); }
		public static void SetClearTextButton( DependencyObject element, bool value ) { element.SetValue( ClearTextButtonProperty, value ); }

		// the clear button of the MaterialDesignTextBox template sends this to its TextBox, which takes the
		// focus (as typing would), empties and pushes its Text binding, whatever the binding's trigger
		public static readonly RoutedCommand clear_text = new RoutedCommand( "clear_text", typeof( TextFieldAssist ) );

		static TextFieldAssist()
		{
			CommandManager.RegisterClassCommandBinding( typeof( TextBox ), new CommandBinding( clear_text, ( s, e ) =>
			{
				var box = (TextBox)s;
				box.Focus();
				box.Clear();
				box.GetBindingExpression( TextBox.TextProperty )?.UpdateSource();
			} ) );
		}
	}
}
