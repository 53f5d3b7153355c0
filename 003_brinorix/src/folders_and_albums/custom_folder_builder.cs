/*
 * Fills observable_folder_node trees for the My Devices, shortcuts and albums roots. Device
 * folders under local_my_devices_dir are named "friendly (id)" and hold subfolders whose names are
 * DateTime tick counts. Each device becomes a node labelled with its friendly name and tagged with
 * its id, and each tick folder becomes a child labelled with its short date, numbered when several
 * fall on the same day. add_my_device_node adds a single dated folder later and reuses an existing
 * device node. Failures are logged through log4net; the My Devices and shortcuts roots become
 * visible only once they have children, and the albums root is hidden.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using common;
using common.folders;
using common.global_sett;
using log4net;

namespace brinorix.folders_and_albums
{
    internal class custom_folder_builder
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        public void build_my_devices_nodes(observable_folder_node my_devices_root)
        {
            var my_devices_dir = common.picture_draw.picture_dirs.inst.local_my_devices_dir;
            try
            {
                var di = new DirectoryInfo(my_devices_dir);
                var dirs = di.EnumerateDirectories("*");
                foreach (var d in dirs)
                {
                    build_my_device_node(my_devices_root, d);
                }
            }
            catch (Exception exc)
            {
                logger.Error("Can't build My Devices nodes " + exc.Message);
            }

            // Visibility is set even after a failed enumeration, from whatever children were added
            // before it.
            my_devices_root.is_visible = my_devices_root.children.Count > 0;
        }

        /// <summary>
        /// Expects folder to be a tick-named directory inside a device directory; returns the new
        /// date node, or null after logging any failure.
        /// </summary>
        public observable_folder_node add_my_device_node(observable_folder_node root, string folder)
        {
            try
            {
                var new_date_dir = new DirectoryInfo(folder);
                var device_dir_name = new_date_dir.Parent.Name;
                var friendly_name = device_node_to_friendly_name(device_dir_name);

                var device_child = root.find_by_id("dummy:" + friendly_name);
                if (device_child == null)
                {
                    // the dummy name will be the friendly name because we want to have only unique friendly names
                    device_child = root.add_child_link(new_date_dir.Parent.FullName);
                    device_child.dummy_name = friendly_name;
                    device_child.tag = device_node_to_unique_id(device_dir_name);
                }

                // A folder name that is not a tick count makes long.Parse throw, which is logged
                // below, and the method returns null.
                var parsed_date = new DateTime(long.Parse(new_date_dir.Name));

                var date_name = parsed_date.ToString("d");
                var same_date_count = 0;
                foreach (var child in device_child.children)
                {
                    if (child.dummy_name.StartsWith(date_name))
                        same_date_count++;
                }

                // The first folder of a day keeps the bare date; with two children already
                // starting with that date, the new one becomes "date (3)".
                var dummy_name = date_name + (same_date_count > 0 ? " (" + (same_date_count + 1) + ")" : "");

                var outnode = device_child.add_child_link(folder);
                outnode.dummy_name = dummy_name;
                // The root may have been hidden while it was empty, so adding a child shows it.
                root.is_visible = true;
                return outnode;
            }
            catch (Exception exc)
            {
                logger.Error("can't add device node " + folder + " : " + exc.Message);
            }

            return null;
        }

        /// <summary>
        /// "Phone (abc)" gives "Phone"; a name with no "(" is returned whole.
        /// </summary>
        private string device_node_to_friendly_name(string dir_name)
        {
            var idx = dir_name.IndexOf("(");
            if (idx >= 0)
                return dir_name.Substring(0, idx).Trim();
            else
                return dir_name;
        }
        /// <summary>
        /// "Phone (abc)" has "(" at 6, so Substring(7, 11 - 6 - 2) gives "abc"; the last character
        /// is dropped on the assumption that it is ")".
        /// </summary>
        private string device_node_to_unique_id(string dir_name)
        {
            var idx = dir_name.IndexOf("(");
            if (idx >= 0)
                return dir_name.Substring(idx + 1, dir_name.Length - idx - 2).Trim();
            else
                return dir_name;
        }

        private void build_my_device_node(observable_folder_node root, DirectoryInfo dir)
        {
            var name = dir.Name;
            // Directories without "(" carry no id and are logged and skipped.
            if (name.IndexOf("(") >= 0)
            {
                var friendly_name = device_node_to_friendly_name(name);
                var unique_id = device_node_to_unique_id(name);

                var device_child = root.add_child_link(dir.FullName);
                device_child.dummy_name = friendly_name;
                device_child.tag = unique_id;

                try
                {
                    // Sorted newest first and grouped by calendar day; ToList forces every parse,
                    // so one non-numeric subfolder throws before any date child is added, and the
                    // device node is left with none.
                    var date_dirs = dir.EnumerateDirectories("*").Select(d => new { name = d.Name, date = new DateTime(long.Parse(d.Name)) })
                        .OrderByDescending(d => d.date).GroupBy(d => d.date.Date);
                    foreach (var day_group in date_dirs.ToList())
                    {
                        var same_day_dirs = day_group.ToList();
                        for (var i = 0; i < same_day_dirs.Count; i++)
                        {
                            var d = same_day_dirs[i];
                            // Three folders on one day become "date (1)" through "date (3)",
                            // newest first; a lone folder gets no suffix.
                            device_child.add_child_link(dir.FullName + @"\" + d.name).dummy_name = d.date.ToString("d") + (same_day_dirs.Count > 1 ? " (" + (i + 1) + ")" : "");
                        }
                    }
                }
                catch (Exception exc)
                {
                    logger.Error("can't build mydevice node " + name + ":" + exc.Message);
                }
            }
            else
            {
                logger.Error("Invalid My Device " + name);

            }
        }
        public void build_my_shortcuts_nodes(observable_folder_node shortcuts_root)
        {
            // Shortcuts whose directory no longer exists are left out before any node is built.
            var existing_shortcuts = sett.inst.folder_shortcuts.Where(Directory.Exists).ToList();
            foreach (var sh in existing_shortcuts)
                try
                {
                    var di = new DirectoryInfo(sh);
                    shortcuts_root.add_child_link(sh).dummy_name = di.Name + " (" + di.Parent.FullName + ")";
                }
                catch { }
            shortcuts_root.is_visible = shortcuts_root.children.Count > 0;
        }

        public void build_my_albums_nodes(observable_folder_node albums_root)
        {
            // Albums are not listed in this tree, so the root stays hidden.
            albums_root.is_visible = false;
        }
    }
}
