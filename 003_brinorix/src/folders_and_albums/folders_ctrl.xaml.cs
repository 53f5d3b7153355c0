/*
 * Code-behind for a WPF folder tree that turns UI events into calls on the folders_view_model
 * found in its DataContext. The constructor starts two repeating timers, one refreshing the folder
 * list and one refreshing the checked folders. It also listens for last_sync_node changes so it
 * can expand and scroll to a newly synced node. A right-click on a folder row rewrites the shared
 * "FolderMenu" context menu for that node, including up to ten Open With slots. Each menu handler
 * takes the clicked node from the sender's DataContext, usually checks that its full_name
 * directory exists, and logs any exception instead of letting it reach the UI. Clearing all
 * folders disables the control until searching, loading and cache clearing all report that they
 * have finished.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using common;
using common.folders;
using common.global_sett;
using common.picture_load;
using common.util;
using brinorix.picture;
using log4net;
using picture_cache;

namespace brinorix.folders_and_albums
{
    public partial class folders_ctrl
    {
        /// <summary>
        /// Named after the declaring type through reflection; every handler below reports caught
        /// exceptions here, with the path and the exception message.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public folders_ctrl()
        {
            InitializeComponent();

            // The model is read once, right after InitializeComponent, and captured by both timer
            // lambdas and the PropertyChanged subscription. These keep using this instance even if
            // DataContext changes later.
            var model = DataContext as folders_view_model;
            // The folder list is refreshed on a slower period (1000) than the checked-folder state
            // (100), which is polled ten times as often.
            var refresh_folders_timer = common_util.new_timer(1000, () => model.refresh_folders(), this, "refresh folders");
            refresh_folders_timer.Start();

            var refresh_checked_folders_timer = common_util.new_timer(100, () => model.refresh_checked_folders(), this, "refresh checked folders");
            refresh_checked_folders_timer.Start();

            model.PropertyChanged += Model_on_property_changed;
        }

        /// <summary>
        /// Re-reads DataContext on each call, so has_clear_folders_ended and the clear callbacks
        /// use whatever model is current at that moment.
        /// </summary>
        private folders_view_model model() => DataContext as folders_view_model;

        /// <summary>
        /// Reacts only to "last_sync_node"; all other property names fall through the switch and
        /// are ignored.
        /// </summary>
        private void Model_on_property_changed(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var model = DataContext as folders_view_model;
            switch (e.PropertyName)
            {
              case "last_sync_node":
                    // The parent is expanded before the container lookup because a TreeViewItem is
                    // only generated for visible items. The null-conditional skips BringIntoView
                    // when no container exists yet.
                    model.last_sync_node.parent.is_expanded = true;
                    model.last_sync_node.is_new = true;
                    
                    var container = tree.ItemContainerGenerator.ContainerFromItem(model.last_sync_node) as TreeViewItem;
                    container?.BringIntoView();
                    break;
            }
        }

        /// <summary>
        /// The CheckBox's Click is routed here: only the user's toggle, not the binding setting
        /// is_checked as a row is shown. is_checked already holds the new state.
        /// </summary>
        private void ToggleButton_OnChecked(object sender, RoutedEventArgs re)
        {
            var folder = (sender as CheckBox).DataContext as observable_folder_node;
            (DataContext as folders_view_model).after_toggle_check(folder);
        }

        private void start_promote_click(object sender, RoutedEventArgs re)
        {
            (DataContext as folders_view_model).start_promoting_to_album();
        }

        private void promote_now_click(object sender, RoutedEventArgs re)
        {
            var model = DataContext as folders_view_model;
            // Only an exactly empty name cancels; any other text, even whitespace, ends the
            // promotion and creates the album.
            if (model.promote_album_name == "")
            {
                cancel_promote(sender, re);
                return;
            }

            model.end_promoting_to_album();
        }

        private void cancel_promote(object sender, RoutedEventArgs re)
        {
            (DataContext as folders_view_model).cancel_promoting_to_album();
        }




        /// <summary>
        /// Hit-tests at the pointer position, in tree coordinates, to find which row was
        /// right-clicked before the context menu opens.
        /// </summary>
        private void FolderItem_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var point = e.GetPosition(tree);

            var source = tree.InputHitTest(point) as FrameworkElement;
            if (source?.DataContext is observable_folder_node)
            {
                var node = source.DataContext as observable_folder_node;
                // The menu is one shared resource, so its headers, icons and enabled states are
                // rewritten for each node before it is shown.
                var menu = tree.TryFindResource("FolderMenu") as ContextMenu;

                update_folder_menu(node, menu);

                return;
            }


            // When the pointer is not over a folder node, the event is marked handled so it goes
            // no further.
            e.Handled = true;
        }

        /// <summary>
        /// Each named item must exist in the menu, because First throws when nothing matches. The
        /// title item is built from the path and the filtered count, for example "C:\Photos (12
        /// Photos)".
        /// </summary>
        private void update_folder_menu(observable_folder_node folder, ContextMenu menu)
        {
            var model = DataContext as folders_view_model;
            (menu.Items[0] as MenuItem).Header = folder.full_name + " (" + folder.filtered_count + " Photos)";

            // Dummy nodes get no file operations. Links additionally cannot get a shortcut or be
            // hidden.
            menu.Items.OfType<MenuItem>().First(m => m.Name == "menu_open_folder").IsEnabled = !folder.is_dummy;
            menu.Items.OfType<MenuItem>().First(m => m.Name == "menu_copy_folder_to_clipboard").IsEnabled = !folder.is_dummy;
            menu.Items.OfType<MenuItem>().First(m => m.Name == "menu_cut_folder_to_clipboard").IsEnabled = !folder.is_dummy;
            menu.Items.OfType<MenuItem>().First(m => m.Name == "menu_create_shortcut").IsEnabled = !folder.is_dummy && !folder.is_link;

            var hide = menu.Items.OfType<MenuItem>().First(m => m.Name == "menu_hide_photos");
            hide.IsEnabled = !folder.is_dummy && !folder.is_link;
            // The header follows the node's current is_ignored flag, which
            // click_hide_folder_photos toggles through the model.
            hide.Header = folder.is_ignored ? "Un-Hide Folder" : "Hide Folder";

            var open_with_first = menu.Items.OfType<MenuItem>().First(m => m.Name == "menu_open_with_first");
            var open_with = menu.Items.OfType<MenuItem>().First(m => m.Name == "menu_open_with");
            // Ten fixed slots; if open_with_list returns more than ten applications, only the
            // first ten appear.
            var open_with_menu_items = new[]
            {
                open_with.Items.OfType<MenuItem>().First(m => m.Name == "menu_ow0"),
                open_with.Items.OfType<MenuItem>().First(m => m.Name == "menu_ow1"),
                open_with.Items.OfType<MenuItem>().First(m => m.Name == "menu_ow2"),
                open_with.Items.OfType<MenuItem>().First(m => m.Name == "menu_ow3"),
                open_with.Items.OfType<MenuItem>().First(m => m.Name == "menu_ow4"),
                open_with.Items.OfType<MenuItem>().First(m => m.Name == "menu_ow5"),
                open_with.Items.OfType<MenuItem>().First(m => m.Name == "menu_ow6"),
                open_with.Items.OfType<MenuItem>().First(m => m.Name == "menu_ow7"),
                open_with.Items.OfType<MenuItem>().First(m => m.Name == "menu_ow8"),
                open_with.Items.OfType<MenuItem>().First(m => m.Name == "menu_ow9"),
            };

            var opens = open_with_util.open_with_list();
            // The first entry repeats opens[0]. With an empty list it is disabled, and its header
            // and icon keep whatever they held before.
            open_with_first.IsEnabled = opens.Count > 0;
            if(opens.Count > 0)
            {
                open_with_first.Header = "Open With " + opens[0].friendly_name;
                // An icon is set only when the application has an icon path; else it is cleared.
                if (!string.IsNullOrEmpty(opens[0].icon_path))
                {
                    open_with_first.Icon = new System.Windows.Controls.Image
                    {
                        Source = new BitmapImage(new Uri(opens[0].icon_path))
                    };
                }
                else
                    open_with_first.Icon = null;
            }

            // Each slot either shows its application or collapses. With three applications, slots
            // 0–2 are visible and 3–9 are collapsed. Collapsed slots keep their old header and
            // icon but are hidden.
            for(var idx = 0; idx < open_with_menu_items.Length; idx++)
            {
                var item = open_with_menu_items[idx];
                var open = idx < opens.Count ? opens[idx] : null;
                item.Visibility = open == null ? Visibility.Collapsed : Visibility.Visible;
                if(open != null)
                {
                    item.Header = open.friendly_name;
                    if(!string.IsNullOrEmpty(open.icon_path))
                    {
                        item.Icon = new System.Windows.Controls.Image
                        {
                            Source = new BitmapImage(new Uri(open.icon_path))
                        };
                    }
                    else
                        item.Icon = null;
                }
            }
        }

        private void click_folder_name(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;
        }

        /// <summary>
        /// The directory path is handed to Process.Start; a failure is only logged, with no message
        /// to the user.
        /// </summary>
        private void click_open_folder_in_this_pc(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;

            var path = folder.full_name;
            if (path != null && Directory.Exists(path))
            {
                try
                {
                    Process.Start(path);
                }
                catch (Exception e)
                {
                    logger.Error("can't open folder " + path + " : " + e.Message);
                }
            }
        }

        private void click_copy_folder_to_clipboard(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;

            var path = folder.full_name;
            if (path != null && Directory.Exists(path))
            {
                try
                {
                    // Put on the clipboard as a file drop list, so a paste in a file manager
                    // copies the whole folder.
                    StringCollection filePaths = new StringCollection {path};
                    Clipboard.SetFileDropList(filePaths);
                }
                catch (Exception e)
                {
                    logger.Error("can't copy folder to clipboard " + path + " : " + e.Message);
                }
            }
        }

        /// <summary>
        /// Puts every picture from the folder and its subfolders on the clipboard. With zero
        /// pictures the clipboard is left as it was.
        /// </summary>
        private void click_copy_photos_to_clipboard(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;
            
            var model = DataContext as folders_view_model;
            var path = folder.full_name;
            if (path != null && Directory.Exists(path))
            {
                try
                {
                    var pics = model.pictures_from_folder_and_subfolders(path);
                    StringCollection filePaths = new StringCollection();
                    filePaths.AddRange(pics.ToArray());

                    if (pics.Count > 0)
                        Clipboard.SetFileDropList(filePaths);
                }
                catch (Exception e)
                {
                    logger.Error("can't copy photos to clipboard " + path + " : " + e.Message);
                }
            }
        }

        private void click_cut_folder_to_clipboard(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;

            var path = folder.full_name;
            if (path != null && Directory.Exists(path))
            {
                try
                {
                    StringCollection filePaths = new StringCollection { path };
                    // is_cut is set only after cut_to_clipboard returns without throwing, so the
                    // node is marked as cut only when the clipboard call succeeded.
                    picture_list_view_model.cut_to_clipboard(filePaths);

                    folder.is_cut = true;
                }
                catch (Exception e)
                {
                    logger.Error("can't cut folder to clipboard " + path + " : " + e.Message);
                }
            }
        }

        private void click_cut_photos_to_clipboard(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;
            var model = DataContext as folders_view_model;
            var path = folder.full_name;
            if (path != null && Directory.Exists(path))
            {
                try
                {
                    var pics = model.pictures_from_folder_and_subfolders(path);
                    // Cut watching is registered before the clipboard call, and even when the list
                    // is empty, in which case nothing is put on the clipboard.
                    model.watch_for_cut(pics);

                    StringCollection filePaths = new StringCollection();
                    filePaths.AddRange(pics.ToArray());

                    if (pics.Count > 0)
                        picture_list_view_model.cut_to_clipboard(filePaths);
                }
                catch (Exception e)
                {
                    logger.Error("can't cut photos to clipboard " + path + " : " + e.Message);
                }
            }
        }

        private void click_hide_folder_photos(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;

            (DataContext as folders_view_model).toggle_ignore_folder(folder);
        }


        /// <summary>
        /// Deletes the pictures found in the folder and its subfolders, not the directory itself.
        /// The node is then hidden rather than removed from the tree.
        /// </summary>
        private void click_delete_folder(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;
            var model = DataContext as folders_view_model;
            var path = folder.full_name;
            if (path != null && Directory.Exists(path))
            {
                try
                {
                    var pics = model.pictures_from_folder_and_subfolders(path);
                    // A confirmation is asked only when sett.inst.confirm_del is on; "no" is the
                    // default answer. With five pictures the question reads "Are you sure you want
                    // to DELETE 5 Photos?".
                    if (
                        sett.inst.confirm_del
                        && msg_box.show_yes_no(
                            "Are you sure you want to DELETE " + pics.Count + " Photos?",
                            msg_box.constants.delete_opacities,
                            msg_box.result.no
                        ) == msg_box.result.no
                    )
                    {
                        return;
                    }

                    model.delete_pics(pics);
                    folder.is_visible = false;
                }
                catch (Exception e)
                {
                    logger.Error("can't delete folder " + path + " : " + e.Message);
                }
            }    
        }

        /// <summary>
        /// No existence check here, so the path is copied even if the directory is gone. Any
        /// exception from Clipboard.SetText is caught and logged.
        /// </summary>
        private void click_copy_folder_path_to_clipboard(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;

            var path = folder.full_name;
            try
            {
                Clipboard.SetText(path);
                (DataContext as folders_view_model).set_status("Folder Path Copied to Clipboard");
            }
            catch (Exception e)
            {
                logger.Error("can't copy folder path to clipboard  : " + e.Message);
            }
        }

        private void click_copy_photos_paths_to_clipboard(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;
            var model = DataContext as folders_view_model;
            var path = folder.full_name;
            if (path != null && Directory.Exists(path))
            {
                try
                {
                    var pics = model.pictures_from_folder_and_subfolders(path);

                    // One path per line with CRLF separators; two pictures give "a.jpg\r\nb.jpg".
                    Clipboard.SetText(string.Join("\r\n", pics));
                    model.set_status("Photos Paths Copied to Clipboard");
                }
                catch (Exception e)
                {
                    logger.Error("can't copy photos path to clipboard  : " + e.Message);
                }
            }
        }

        private void click_create_shortcut(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;

            (DataContext as folders_view_model).create_shortcut(folder);
        }


        /// <summary>
        /// The application list is fetched again at click time. An index past its end returns
        /// silently, so a slot that no longer matches an application does nothing.
        /// </summary>
        private void open_with(observable_folder_node folder, int with_idx)
        {
            var model = DataContext as folders_view_model;
            var path = folder.full_name;
            if (path == null || !Directory.Exists(path))
                return;

            var opens = open_with_util.open_with_list();
            if (with_idx >= opens.Count)
                return;

            // The chosen application receives every picture under the folder and its subfolders,
            // not the folder path.
            var pics = model.pictures_from_folder_and_subfolders(path);
            open_with_util.open_with_app(opens[with_idx], pics);
        }


        /// <summary>
        /// Moves the folder into one the user picks. The old place is searched again, so its node
        /// leaves the tree, and the new place is searched as Add Folder does.
        /// </summary>
        private void click_move_folder(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;
            var model = DataContext as folders_view_model;
            var path = folder.full_name;
            if (path != null && Directory.Exists(path))
            {
                // An empty string from the folder picker means the user cancelled.
                var to_parent = common_util.folder_open(this, "");
                if (to_parent == "")
                    return;
                try
                {
                    // The folder keeps its own name under the chosen parent: C:\A\Trip moved to
                    // D:\B becomes D:\B\Trip. Directory.Move throws when the target already
                    // exists, and that is caught and logged below.
                    var to = Path.Combine(to_parent, new DirectoryInfo(path).Name);
                    Directory.Move(path, to);
                    // The old path is searched only after the move, so the search finds it gone.
                    model.add_search_folder(path, new search_info() { add = add_search_type.add_repl });
                    model.add_search_folder(to, new search_info() { add = add_search_type.add_repl });
                }
                catch (Exception e)
                {
                    logger.Error("can't move folder " + path + " : " + e.Message);
                }
            }
        }

        /// <summary>
        /// Promotes the folders shown (the checked ones), as the Make Album button does.
        /// </summary>
        private void click_add_to_album(object sender, RoutedEventArgs re)
        {
            // Forwards to the Make Album handler, so both start the same promotion.
            start_promote_click(sender, re);
        }

        /// <summary>
        /// Rescans the clicked folder with add_repl, as Move does for both of its paths; a missing
        /// directory does nothing.
        /// </summary>
        private void click_refresh(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;
            var path = folder.full_name;
            if (path != null && Directory.Exists(path))
                (DataContext as folders_view_model).add_search_folder(path, new search_info() { add = add_search_type.add_repl });
        }

        private void click_open_with_first(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;

            // This entry and slot 0 both open with the first application in the list.
            open_with(folder, 0);
        }

        private void click_open_with_0(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;

            open_with(folder, 0);
        }

        private void click_open_with_1(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;

            open_with(folder, 1);
        }

        private void click_open_with_2(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;

            open_with(folder, 2);
        }

        private void click_open_with_3(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;

            open_with(folder, 3);
        }

        private void click_open_with_4(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;

            open_with(folder, 4);
        }

        private void click_open_with_5(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;

            open_with(folder, 5);
        }

        private void click_open_with_6(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;

            open_with(folder, 6);
        }

        private void click_open_with_7(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;

            open_with(folder, 7);
        }

        private void click_open_with_8(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;

            open_with(folder, 8);
        }

        private void click_open_with_9(object sender, RoutedEventArgs re)
        {
            var folder = (sender as FrameworkElement)?.DataContext as observable_folder_node;

            open_with(folder, 9);
        }

        private void Folders_ctrl_OnLoaded(object sender, RoutedEventArgs e)
        {
            (DataContext as folders_view_model).on_loaded();
        }

        private void on_sel_changed(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var model = DataContext as folders_view_model;

            // The model's selection handling runs after a delay of 100 instead of during the event
            // itself.
            common_util.postpone(() => model.on_sel_changed(), 100);
        }

        /// <summary>
        /// The clear is finished only when all three hold: the model is not searching, the loader
        /// is not loading, and the cache reports that its clear is done.
        /// </summary>
        private bool has_clear_folders_ended() => !model().is_searching && !picture_loader.inst.is_loading_now() && picture_cache_collection.inst.has_clear_finished();

        private void clear_folders_click(object sender, RoutedEventArgs e)
        {
            // Anything other than an explicit yes, including closing the box, aborts with nothing
            // cleared.
            var res = msg_box.show_yes_no("Are you sure you want to Clear All Folders? If Yes, the Foldew View will become Empty. You will have to manually add Folders with Photos yourself.", msg_box.constants.long_opacities, msg_box.result.no);
            if(res != msg_box.result.yes)
                return;

            // Loader and cache are cleared at once here, and cleared again in the callback once
            // all work has stopped. That drops anything produced while searches were still winding
            // down.
            picture_loader.inst.clear();
            picture_cache_collection.inst.clear();
            model().stop_all_searches_and_clear();

            // The control stays disabled with a wait cursor until has_clear_folders_ended returns
            // true. postpone_until runs the callback after that, with 1000 passed as its period.
            IsEnabled = false;
            Cursor = Cursors.Wait;
            common_util.postpone_until(() =>
            {
                picture_loader.inst.clear();
                picture_cache_collection.inst.clear();

                IsEnabled = true;
                Cursor = Cursors.Arrow;

                // Resizing is allowed again, and the model is told the clear is complete, only
                // after both second clears have run.
                picture_loader.inst.pause_resize = false;
                model().on_clear_complete();

            }, 1000, has_clear_folders_ended);
        }

        /// <summary>
        /// Pre-selects a start folder for the picker from the clipboard. Text is read first; a file
        /// drop list then overrides it. The candidate is used only if it is an existing directory.
        /// </summary>
        private void add_folder_click(object sender, RoutedEventArgs e)
        {
            var model = DataContext as folders_view_model;

            var initial = "";
            var start_folder = "";
            try
            {
                if (Clipboard.ContainsText(TextDataFormat.Text))
                {
                    initial = Clipboard.GetText();
                }

                if (Clipboard.ContainsFileDropList())
                {
                    var drop_list = Clipboard.GetFileDropList();
                    if (drop_list.Count > 0)
                    {
                        var first = drop_list[0];
                        // GetAttributes throws for a path that does not exist. The catch below
                        // swallows that and every other clipboard or file error, leaving
                        // start_folder as "".
                        var is_dir = (File.GetAttributes(first) & FileAttributes.Directory) == FileAttributes.Directory;
                        if((is_dir && Directory.Exists(first)) || (!is_dir && File.Exists(first)))
                        {
                            // A file contributes its containing directory: C:\Pics\a.jpg gives
                            // C:\Pics.
                            initial = is_dir ? first : new FileInfo(first).DirectoryName;
                        }
                    }
                }

                if(Directory.Exists(initial))
                {
                    start_folder = initial;
                }
            }
            catch
            {
                // ignored
            }

            var path = common_util.folder_open(this, start_folder );
            // An empty result means the picker was cancelled. Otherwise the folder is searched
            // with add_repl, the same mode used by Refresh and Move.
            if (path != "")
                model.add_search_folder(path, new search_info()
                {
                    add = add_search_type.add_repl
                });
        }



       
    }
}
