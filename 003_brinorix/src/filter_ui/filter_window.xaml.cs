/*
 * Code-behind for the filter dialog. The constructor loads the given applied filter into the view
 * model from DataContext and starts a timer (argument 1000) that calls refresh. Apply commits,
 * Remove clears the applied filter and Cancel discards edits, and each of the three closes the
 * window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using common.filter;
using common.util;

namespace brinorix.filter_ui
{
  public partial class filter_window : Window
  {
    public filter_window(applied_filter filt) {
      InitializeComponent();
      var model = this.DataContext as filter_view_model;
      model.set_filter(filt);
      var refresh_timer = common_util.new_timer(1000, () => {
                          model.refresh();
      }, this);
      refresh_timer.Start();
    }

    private void apply_click(object sender, RoutedEventArgs e) {
      (DataContext as filter_view_model).apply();
      Close();
    }

    private void on_tags_keydown(object sender, KeyEventArgs e) {
      TextBox tb = sender as TextBox;
      if (e.Key == Key.Return) {
        // Pushes the box's text to the model on Enter, without waiting for the binding's own
        // update trigger.
        tb.GetBindingExpression(TextBox.TextProperty).UpdateSource();
      }
    }

    private void remove_filter_click(object sender, RoutedEventArgs e) {
      (DataContext as filter_view_model).clear();
      Close();
    }

    private void cancel_click(object sender, RoutedEventArgs e) {
      Close();
    }
  }
}
