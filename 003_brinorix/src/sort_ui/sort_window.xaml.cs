/*
 * Lets the user choose which sort criteria apply, in what order and in which direction, then
 * writes the result into a sort_type. sort_view_model.set_sort turns the sort_type's signed ranks
 * into sort_item rows, with checked rows first in rank order, and places each row on a canvas at a
 * fixed height step. The window's move buttons animate a row to its target slot and then call
 * move_up or move_down, which reorder the list and recompute positions and movement limits. apply
 * turns the checked rows' order and directions back into signed ranks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using common;
using MaterialDesignColors;
using MaterialDesignThemes.Wpf;
using System.Windows.Media.Animation;
using common.picture;
using common.util;
using brinorix.Annotations;

namespace brinorix.sort_ui
{
    /// <summary>
    /// One row of the sort dialog: whether the criterion is in use, its direction, its icon, its
    /// canvas offset and the indexes it may move to.
    /// </summary>
    public class sort_item : INotifyPropertyChanged
    {
        public bool is_checked
        {
            get
            {
                return is_checked_;
            }
            set
            {
                if ( is_checked_ == value)
                {
                    return;
                }

                is_checked_ = value;

                on_property_changed();
            }
        }

        public PackIconKind pack
        {
            get
            {
                return pack_;
            }
            set
            {
                if ( pack_ == value)
                {
                    return;
                }

                pack_ = value;

                on_property_changed();
            }
        }

        public bool ascending
        {
            get
            {
                return ascending_;
            }
            set
            {
                if (ascending_ == value)
                {
                    return;
                }

                ascending_ = value;

                on_property_changed();
                // Keeps the index form of the direction in step. The ascending_idx setter calls
                // back into this setter, and the equality check at the top returns at once, which
                // ends the cycle.
                ascending_idx = ascending ? 0 : 1;
                msg = ascending_ ? ascending_msg_ : descending_msg_;
            }
        }

        public string msg
        {
            get
            {
                return msg_;
            }
            set
            {
                if (msg_ == value)
                    return;

                msg_ = value;

                on_property_changed();
            }
        }

        public sort_type.type_of_sort type_of_sort
        {
            get
            {
                return type_of_sort_;
            }
            set
            {
                if (type_of_sort_ == value)
                    return;

                type_of_sort_ = value;

                on_property_changed();


                // The icon follows the criterion. A value with no case here, such as other, leaves
                // pack at its previous value.
                switch (type_of_sort_)
                {
                    case sort_type.type_of_sort.size:
                        pack = PackIconKind.Ruler;
                        break;
                    case sort_type.type_of_sort.filename:
                        pack = PackIconKind.FormatLetterCase;
                        break;
                    case sort_type.type_of_sort.file_type:
                        pack = PackIconKind.FileDocumentOutline;
                        break;
                    case sort_type.type_of_sort.date_added:
                        pack = PackIconKind.CalendarPlus;
                        break;
                    case sort_type.type_of_sort.recently_modified:
                        pack = PackIconKind.CalendarEdit;
                        break;
                    case sort_type.type_of_sort.favorite:
                        pack = PackIconKind.Heart;
                        break;
                    case sort_type.type_of_sort.rating:
                        pack = PackIconKind.Star;
                        break;
                    case sort_type.type_of_sort.random:
                        pack = PackIconKind.ShuffleVariant;
                        break;
                    case sort_type.type_of_sort.sort:
                        pack = PackIconKind.Sort;
                        break;
                    case sort_type.type_of_sort.median_edges:
                        pack = PackIconKind.ImageFilterCenterFocus;
                        break;
                    case sort_type.type_of_sort.singleton:
                        pack = PackIconKind.ImageOutline;
                        break;
                    case sort_type.type_of_sort.ungrouped:
                        pack = PackIconKind.ViewGrid;
                        break;
                    case sort_type.type_of_sort.date_taken:
                        pack = PackIconKind.Camera;
                        break;
                }
            }
        }

        public string ascending_msg => ascending_msg_;
        public string descending_msg => descending_msg_;

        /// <summary>
        /// These are public fields so that set_sort can fill them in an object initializer. They
        /// must be assigned before ascending, because the ascending setter reads them to build msg.
        /// </summary>
        public string ascending_msg_ = "";
        public string descending_msg_ = "";


        public int ascending_idx
        {
            get
            {
                return ascending_idx_;
            }
            set
            {
                if (ascending_idx_ == value)
                {
                    return;
                }

                ascending_idx_ = value;

                on_property_changed();

                // Index 0 maps to ascending and any other index to descending; for example, 1 sets
                // ascending to false. The ascending setter returns early when the value already
                // matches.
                ascending = ascending_idx_ == 0;
                msg = ascending_ ? ascending_msg_ : descending_msg_;
            }
        }

        /// <summary>
        /// Filled by sort_view_model.update_move_up_down. move_up reinserts the row at this index,
        /// and can_move_up compares it with the row's own index.
        /// </summary>
        public int move_up_to_index
        {
            get
            {
                return move_up_to_index_;
            }
            set
            {
                if (move_up_to_index_ == value)
                    return;

                move_up_to_index_ = value;

                on_property_changed();
            }
        }

        public int move_down_to_index
        {
            get
            {
                return move_down_to_index_;
            }
            set
            {
                if (move_down_to_index_ == value)
                    return;

                move_down_to_index_ = value;

                on_property_changed();
            }
        }

        /// <summary>
        /// Canvas offset in pixels, which update_top sets to ITEM_HEIGHT times the row index; for
        /// example, the fourth row gets 96.
        /// </summary>
        public int top
        {
            get
            {
                return top_;
            }
            set
            {
                if(top_ == value)
                    return;

                top_ = value;

                on_property_changed();
            }
        }

        public bool can_move_up
        {
            get
            {
                return can_move_up_;
            }
            set
            {
                if (can_move_up_ == value)
                    return;

                can_move_up_ = value;

                on_property_changed();
            }
        }

        public bool can_move_down
        {
            get
            {
                return can_move_down_;
            }
            set
            {
                if (can_move_down_ == value)
                    return;

                can_move_down_ = value;

                on_property_changed();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void on_property_changed([System.Runtime.CompilerServices.CallerMemberName] string property_name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property_name));
        }

        bool is_checked_ = false;
        PackIconKind pack_;
        /// <summary>
        /// ascending_ true and ascending_idx_ 0 agree, so a new item is ascending in both forms.
        /// </summary>
        bool ascending_ = true;
        string msg_ = "";
        int move_up_to_index_ = 0;
        int move_down_to_index_ = 0;
        int top_ = 0;
        bool can_move_up_ = true;
        bool can_move_down_ = true;
        int ascending_idx_;
        /// <summary>
        /// Because this starts at other, assigning any other criterion changes the value and runs
        /// the icon switch.
        /// </summary>
        sort_type.type_of_sort type_of_sort_ = sort_type.type_of_sort.other;
    }

    /// <summary>
    /// Holds the rows shown by sort_window and converts between them and a sort_type. In the
    /// sort_type, each criterion's value is a signed rank: zero means unused, the magnitude gives
    /// the position, and the sign gives the direction.
    /// </summary>
    class sort_view_model : INotifyPropertyChanged
    {
        /// <summary>
        /// Row height in pixels. update_top and the window's animations both use it to turn a row
        /// index into a Canvas.Top value.
        /// </summary>
        public const int ITEM_HEIGHT = 32;

        public sort_view_model()
        {
            // Starts from a default sort_type, so items is filled even before a caller supplies
            // its own sort.
            set_sort(new sort_type());
        }

        /// <summary>
        /// Rebuilds items from the given sort_type and keeps a reference to it, because apply later
        /// writes into this same object.
        /// </summary>
        public void set_sort(sort_type sort)
        {
            sort_ = sort;

            List<Tuple<sort_type.type_of_sort, int>> ranked = new List<Tuple<sort_type.type_of_sort, int>>();

            // Casts each integer from 0 up to, but not including, other into a criterion. Only
            // criteria numbered below other are listed.
            for (int i = 0; i < (int)sort_type.type_of_sort.other; i++)
            {
                if (sort.get_sorted_by_index((sort_type.type_of_sort)i) != 0)
                {
                    ranked.Add(Tuple.Create((sort_type.type_of_sort)i, sort.get_sorted_by_index((sort_type.type_of_sort)i)));
                }
            }

            // Orders the used criteria by rank magnitude, ignoring direction. For example,
            // {filename: 2, size: -1} puts size first and filename second.
            ranked = ranked.OrderBy(u => Math.Abs(u.Item2)).ToList();

            items_.Clear();

            foreach( var ranked_sort in ranked)
            {
                // A positive rank means ascending, so size at -1 becomes a checked descending row.
                items_.Add(new sort_item { type_of_sort = ranked_sort.Item1, is_checked = true , ascending_msg_ = sort_type.ascending_text(ranked_sort.Item1) , descending_msg_ = sort_type.descending_text(ranked_sort.Item1) , ascending = ranked_sort.Item2 > 0});
            }

            // Unused criteria follow in enum order, unchecked, each with its default direction.
            for (int i = 0; i < (int)sort_type.type_of_sort.other; i++)
            {
                if (sort.get_sorted_by_index((sort_type.type_of_sort)i) == 0)
                {
                    items_.Add(new sort_item
                    {
                        type_of_sort = (sort_type.type_of_sort)i,
                        is_checked = false,
                        ascending_msg_ = sort_type.ascending_text((sort_type.type_of_sort)i),
                        descending_msg_ = sort_type.descending_text((sort_type.type_of_sort)i),
                        ascending = default_is_ascending((sort_type.type_of_sort)i),
                    });
                }
            }


            // A row that stays ascending never runs the ascending setter's body, because it
            // already starts true, so msg has to be set here for every row.
            foreach ( var item in items_)
            {
                item.msg = item.ascending  ? item.ascending_msg : item.descending_msg;
            }


            update_top();

            update_move_up_down();
        }

        /// <summary>
        /// Recently modified, rating and median edges default to descending; every other criterion
        /// defaults to ascending.
        /// </summary>
        private static bool default_is_ascending(sort_type.type_of_sort type)
        {
            switch (type)
            {
                case sort_type.type_of_sort.recently_modified:
                    return false;
                case sort_type.type_of_sort.rating:
                    return false;
                case sort_type.type_of_sort.median_edges:
                    return false;
            }

            return true;
        }

        private void update_top()
        {
            for (int i = 0; i < items_.Count; i++)
            {
                items_[i].top = ITEM_HEIGHT * i;
            }
        }

        private readonly ObservableCollection<sort_item> items_ =
            new ObservableCollection<sort_item>();

        public ObservableCollection<sort_item> items => items_;

        /// <summary>
        /// Recomputes, for every row, where it may move up or down. A row can move only past the
        /// nearest checked row on each side.
        /// </summary>
        public void update_move_up_down()
        {
            // First pass: a row's up target is the index of the last checked row above it, or 0
            // when there is none. idx is updated only after the assignment, so a row never targets
            // itself.
            int idx = 0;
            for (int i = 0; i < items_.Count; i++)
            {
                var r = items_[i];

                r.move_up_to_index = idx;
                
                if (r.is_checked)
                    idx = i;
            }

            // Second pass, from the bottom: a row's down target is the next checked row below it,
            // or the last index when none follows.
            idx = items_.Count - 1;
            for (int i = items_.Count - 1; i >= 0; i--)
            {
                var r = items_[i];

                r.move_down_to_index = idx;

                if (r.is_checked)
                    idx = i;
            }

            // Finds the last checked row, or 0 if no row is checked, so that every row from there
            // down can be pinned.
            idx = 0;
            for (int i = 0; i < items_.Count; i++)
            {
                if (items_[i].is_checked)
                    idx = i;
            }

            // The last checked row and every row after it get their own index as down target, so
            // none of them can move down. For [A✓, B✓, C, D], this pins B, C and D, while A can
            // move down to 1.
            for (int i = idx; i < items_.Count; i++)
            {
                items_[i].move_down_to_index = i;
            }

            // A row may move only where its target differs from its own index. For [A✓, B✓, C, D],
            // the up targets are 0, 0, 1 and 1, so A cannot move up.
            for (int i = 0; i < items_.Count; i++)
            {
                var r = items_[i];
                r.can_move_up = i > r.move_up_to_index;
                r.can_move_down = i < r.move_down_to_index;
            }
        }

        /// <summary>
        /// Reinserts the row at its move_up_to_index slot, and the rows in between shift down by
        /// one. The row therefore passes the previous checked row together with any unchecked rows
        /// between them; for example, checking D in [A✓, B✓, C, D] and moving it up gives [A, D, B,
        /// C].
        /// </summary>
        public void move_up(sort_item item)
        {
            int i = items_.IndexOf(item);

            if (i == 0)
                return;

            int j = item.move_up_to_index;

            items_.RemoveAt(i);

            items_.Insert(j, item);

            update_top();

            update_move_up_down();

            // common_util.postpone schedules update_top to run again about 500 ms after this
            // immediate pass, which reapplies the offsets for the final order.
            common_util.postpone(update_top, 500);
        }

        public void move_down(sort_item item)
        {
            int i = items_.IndexOf(item);

            if (i == items_.Count - 1)
                return;

            // A row already at its down target, such as the last checked row or any row after it,
            // stays in place.
            if (i == item.move_down_to_index)
                return;

            int j = item.move_down_to_index;

            items_.RemoveAt(i);

            items_.Insert(j, item);

            update_top();

            update_move_up_down();

            common_util.postpone(update_top, 500);
        }

        /// <summary>
        /// Numbers the checked rows from 1 in list order and negates the number when the row is
        /// descending; unchecked rows get no entry. For example, [size desc, filename asc] gives
        /// size -1 and filename 2.
        /// </summary>
        public void apply()
        {

            // idx is captured and incremented inside Select. ToDictionary enumerates the sequence
            // once, so each checked row gets the next number.
            int idx = 0;
            Dictionary<sort_type.type_of_sort, int> ranks = items_.Where(i => i.is_checked).Select(i => new { sort = i.type_of_sort, ascending = i.ascending, idx = ++idx }).ToDictionary(i => i.sort, i => i.idx * (i.ascending ? 1 : -1));


            // When sort is checked together with ungrouped or singleton and ranks ahead of them,
            // it is moved to just after the later of the two.
            if (ranks.ContainsKey(sort_type.type_of_sort.sort))
            {
                if ( ranks.ContainsKey(sort_type.type_of_sort.ungrouped) || ranks.ContainsKey(sort_type.type_of_sort.singleton))
                {
                    List<int> grouping_ranks = new List<int>();

                    if (ranks.ContainsKey(sort_type.type_of_sort.ungrouped))
                    {
                        grouping_ranks.Add(ranks[sort_type.type_of_sort.ungrouped]);
                    }
                    if (ranks.ContainsKey(sort_type.type_of_sort.singleton))
                    {
                        grouping_ranks.Add(ranks[sort_type.type_of_sort.singleton]);
                    }

                    // Sorting by magnitude puts the earlier grouping rank first and the later one
                    // last. When only one of them is checked, first and last are the same.
                    grouping_ranks = grouping_ranks.OrderBy(Math.Abs).ToList();

                    int first_grouping_rank = grouping_ranks[0];
                    int last_grouping_rank = grouping_ranks.Last();
                    int sort_rank = ranks[sort_type.type_of_sort.sort];

                    if (Math.Abs(sort_rank) < Math.Abs(first_grouping_rank))
                    {
                        foreach (sort_type.type_of_sort key in ranks.Keys.ToList())
                        {
                            // Every entry ranked from sort through the last grouping entry moves
                            // one place earlier and keeps its sign. For example, sort 1, ungrouped
                            // -2, filename 3, singleton 4 becomes sort 0, ungrouped -1, filename
                            // 2, singleton 3.
                            if (Math.Abs(ranks[key]) <= Math.Abs(last_grouping_rank) && Math.Abs(ranks[key]) >= Math.Abs(sort_rank))
                            {
                                if (ranks[key] > 0)
                                {
                                    ranks[key]--;
                                }
                                else
                                {
                                    ranks[key]++;
                                }
                            }
                        }

                        // sort then takes the freed position with its own direction, which is 4 in
                        // the example, so the ranks stay 1 to 4 with no gap and no repeat.
                        ranks[sort_type.type_of_sort.sort] = sort_rank > 0 ? Math.Abs(last_grouping_rank) : -Math.Abs(last_grouping_rank);
                    }


                }
            }

            // Replaces the ranks on the sort_type that was last passed to set_sort.
            sort_.all_sorted_by = ranks;
        }

        public int index_of(sort_item item)
        {
            return items_.IndexOf(item);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void on_property_changed([System.Runtime.CompilerServices.CallerMemberName] string property_name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property_name));
        }

        sort_type sort_;
    }


    public partial class sort_window : Window
    {
        public sort_window()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Writes the chosen order into the sort_type before closing. The Escape handler closes
        /// without doing this.
        /// </summary>
        private void apply_click(object sender, RoutedEventArgs e)
        {
            ((sort_view_model) this.DataContext).apply();

            Close();
        }

        /// <summary>
        /// Animates only the moved row's Canvas.Top, from its current value to the target over 400
        /// ms. The action runs 200 ms after the animation ends, and the other rows are repositioned
        /// when that action reorders the list and update_top runs.
        /// </summary>
        private void do_move(sort_item item_model , double to, Action action)
        {
            var container = (FrameworkElement)items_ctrl.ItemContainerGenerator.ContainerFromItem(item_model);
            Storyboard sb = new Storyboard();

            // Needs the item's container to exist and to carry a Canvas.Top value, since the value
            // is cast straight to double.
            var top = (double)container.GetValue(Canvas.TopProperty);

            DoubleAnimation da = new DoubleAnimation(top, to,
                new Duration(TimeSpan.FromMilliseconds(400)));

            Storyboard.SetTarget(da, container);
            Storyboard.SetTargetProperty(da, new PropertyPath("(Canvas.Top)"));

            da.Completed += (s, a) =>
            {
                common_util.postpone(action , 200);
            };

            sb.Children.Add(da);

            sb.Begin();
        }

        private void moveup_click(object sender, RoutedEventArgs e)
        {
            var button = (FrameworkElement)sender;

            sort_item item_model = (sort_item)button.DataContext;

            // Unchecked rows never move, even though update_move_up_down gives them limits too.
            if (!item_model.is_checked)
                return;

            var model = ((sort_view_model)DataContext);

            // The target offset is the target index times ITEM_HEIGHT; for example, index 1 gives
            // 32. The list itself changes only after the animation, inside move_up.
            do_move(item_model, item_model.move_up_to_index * sort_view_model.ITEM_HEIGHT, () =>
            {
                model.move_up(item_model);
            });
        }

        private void movedown_click(object sender, RoutedEventArgs e)
        {
            var button = (FrameworkElement)sender;

            sort_item item_model = (sort_item)button.DataContext;

            if (!item_model.is_checked)
                return;

            var model = ((sort_view_model)DataContext);

            do_move(item_model, item_model.move_down_to_index * sort_view_model.ITEM_HEIGHT, () =>
            {
                model.move_down(item_model);
            });
        }

        /// <summary>
        /// Escape closes the window without applying.
        /// </summary>
        private void UIElement_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        /// <summary>
        /// Checking or unchecking a row changes which rows act as bounds, so the move limits are
        /// recomputed while the row order stays the same.
        /// </summary>
        private void on_toggle(object sender, RoutedEventArgs e)
        {
            ((sort_view_model) DataContext).update_move_up_down();
        }
    }
}
