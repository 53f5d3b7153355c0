/*
 * Adds inline word completion to any TextBox through attached properties. Setting
 * AutoCompleteItemsSource hooks TextChanged and PreviewKeyDown, and setting it to null unhooks
 * them. On each typing change, OnTextChanged finds the word that ends at the caret. It takes the
 * first source entry that starts with that word under AutoCompleteStringComparison, writes the
 * entry in place and selects the untyped tail, so further typing overwrites it. Pressing Return
 * while that tail is selected accepts it by moving the caret past it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace brinorix.auto_completion
{
  public static class AutoCompleteBehavior
  {
    #region AutoCompleteItemsSource
    public static readonly DependencyProperty AutoCompleteItemsSource =
      DependencyProperty.RegisterAttached("AutoCompleteItemsSource",
                                          typeof(IEnumerable<string>), typeof(AutoCompleteBehavior),
                                          new UIPropertyMetadata(null, OnAutoCompleteItemsSource));

    /// <summary>
    /// Returns null when the stored value is missing or is not a string sequence, and OnTextChanged
    /// treats that as no completion.
    /// </summary>
    public static IEnumerable<string> GetAutoCompleteItemsSource(DependencyObject obj) {
      object o                = obj.GetValue(AutoCompleteItemsSource);
      if (o is IEnumerable<string>)
        return o as IEnumerable<string>;
      return null;
    }

    public static void SetAutoCompleteItemsSource(DependencyObject obj, IEnumerable<string> value) {
      obj.SetValue(AutoCompleteItemsSource, value);
    }

    /// <summary>
    /// Kept in a static field so the same delegate instance is used both to subscribe and to
    /// unsubscribe.
    /// </summary>
    private static TextChangedEventHandler onTextChanged = OnTextChanged;

    private static void OnAutoCompleteItemsSource(object sender, DependencyPropertyChangedEventArgs e) {
      var txt               = sender as TextBox;
      if (txt == null)
        return;
      // A null source turns completion off by detaching both handlers; targets other than a
      // TextBox are ignored.
      if (e.NewValue == null) {
        txt.TextChanged    -= onTextChanged;
        txt.PreviewKeyDown -= onKeyDown;
        return;
      }
      txt.TextChanged    += onTextChanged;
      txt.PreviewKeyDown += onKeyDown;
    }
    #endregion

    #region AutoCompleteStringComparison
    /// <summary>
    /// Ordinal by default, so matching is case-sensitive unless a target sets an ignore-case
    /// comparison.
    /// </summary>
    public static readonly DependencyProperty AutoCompleteStringComparison =
      DependencyProperty.RegisterAttached("AutoCompleteStringComparison",
                                          typeof(StringComparison), typeof(AutoCompleteBehavior),
                                          new UIPropertyMetadata(StringComparison.Ordinal));

    public static StringComparison GetAutoCompleteStringComparison(DependencyObject obj) {
      return (StringComparison) obj.GetValue(AutoCompleteStringComparison);
    }

    public static void SetAutoCompleteStringComparison(DependencyObject obj, StringComparison value) {
      obj.SetValue(AutoCompleteStringComparison, value);
    }
    #endregion

    #region AutoCompleteFirstKeyDown
    public static readonly DependencyProperty AutoCompleteFirstKeyDown =
      DependencyProperty.RegisterAttached("AutoCompleteFirstKeyDown",
                                          typeof(bool), typeof(AutoCompleteBehavior),
                                          new UIPropertyMetadata(true));

    private static KeyEventHandler onKeyDown = OnPreviewKeyDown;

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e) {
      var txt               = e.OriginalSource as TextBox;
      if (txt == null)
        return;
      // On a box's first key press the flag is cleared, and the handler is removed and added
      // again, which leaves exactly one subscription.
      if ((bool) txt.GetValue(AutoCompleteFirstKeyDown)) {
        txt.SetValue(AutoCompleteFirstKeyDown, false);
        txt.PreviewKeyDown -= onKeyDown; //remove first to avoid double subscription
        txt.PreviewKeyDown += onKeyDown;
      }
      // Return accepts a pending completion. Example: typed "ca" completed to "cat" leaves
      // selection start 2, length 1. The caret moves to 3, the end of the text, so a space is
      // appended and the caret is put at 4, ready for the next word.
      if (e.Key == Key.Return) {
        if (txt.SelectionLength > 0) {
          txt.SelectionStart    = txt.CaretIndex = txt.SelectionLength + txt.SelectionStart;
          txt.SelectionLength   = 0;

          if (txt.SelectionStart == txt.Text.Length) {
            txt.Text           += " ";
            txt.SelectionStart  = txt.Text.Length;
          }
        }
      }
    }
    #endregion

    /// <summary>
    /// Completes only at the end of a word: the caret must be at the end of the text or just before
    /// a space, and must not follow a space. A selection longer than one character blocks
    /// completion. Example: in "ab cd", caret 2 qualifies because a space sits at 2, but caret 3
    /// does not because the space comes before it.
    /// </summary>
    private static bool can_auto_complete(TextBox txt) {
      if (txt.Text == "")
        return false;
      if (txt.SelectionLength > 1)
        return false;
      if (txt.SelectionStart >= txt.Text.Length)
        return true;
      if (txt.SelectionStart > 0 && txt.Text[txt.SelectionStart - 1] == ' ')
        return false;
      if (txt.Text[txt.SelectionStart] == ' ')
        return true;
      return false;
    }

    ///returns start, and length of edited word
    private static (int, int) currently_edited_word_edges(TextBox txt) {
      int word_end  = txt.SelectionStart;
      int word_start       = word_end - 1;
      for (; word_start >= 0; word_start--) {
        if (txt.Text[word_start] == ' ')
          break;
      }
      if (word_start >= 0 && txt.Text[word_start] == ' ')
        word_start++; // increment so we skip over the space
      if (word_start < 0)
        word_start = 0; // its at the start of the text, so just we are at index 0
      return (word_start, word_end - word_start);
    }

    private static void OnTextChanged(object sender, TextChangedEventArgs e) {
            // A change that only removes text, such as Backspace, does not complete; otherwise the
            // deleted tail would be offered again at once.
            if (e.Changes.Where(change => change.RemovedLength > 0).Any() &&
                !e.Changes.Where(change => change.AddedLength > 0).Any())
              return;
            TextBox txt = e.OriginalSource as TextBox;
            if (sender == null)
              return;
            IEnumerable<string> autocompleteVals = GetAutoCompleteItemsSource(txt);

            if (autocompleteVals == null)
              return;
            if (string.IsNullOrEmpty(txt.Text))
              return;
      if (!can_auto_complete(txt))
        return;
      var(autocomplete_start, autocomplete_len) = currently_edited_word_edges(txt);

      if (autocomplete_len < 1)
        return;

      string edited_word                = txt.Text.Substring(autocomplete_start, autocomplete_len);
      int word_len         = edited_word.Length;
      StringComparison comparison = GetAutoCompleteStringComparison(txt);
      // Takes the first match in source order and skips null entries and entries shorter than the
      // word. An entry equal to the word also matches, which leaves an empty selection.
      string completion              =
        (from subvalue in autocompleteVals
         where subvalue != null && subvalue.Length >= word_len
         where subvalue.Substring(0, word_len).Equals(edited_word, comparison)
         select subvalue).FirstOrDefault();
      if (string.IsNullOrEmpty(completion))
        return;
      string text_until_autocomplete_start   = txt.Text.Substring(0, autocomplete_start);
      string text_after_autocomplete_end            = txt.Text.Substring(autocomplete_start + autocomplete_len);
            // Detached while the text is rewritten so that this assignment does not re-enter
            // OnTextChanged. Example: "a ca" with caret 4 and source ["cat"] becomes "a cat",
            // caret 4, selection length 1. With an ignore-case comparison, the entry's casing
            // replaces what was typed.
            txt.TextChanged     -= onTextChanged;
            txt.Text             = text_until_autocomplete_start + completion + text_after_autocomplete_end;
            txt.CaretIndex       = text_until_autocomplete_start.Length + word_len;
            txt.SelectionStart   = text_until_autocomplete_start.Length + word_len;
            txt.SelectionLength  = completion.Length - word_len;
            txt.TextChanged     += onTextChanged;
    }
  }
}
