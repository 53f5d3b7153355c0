/*
 * Sends usage events to Mixpanel and a new-subscription notice to a feedback web form. Each public
 * method builds a fresh client and uses fingerprint.value() as both distinct_id and unique_id. It
 * fills the event properties from the shared settings singleton sett.inst and calls Track once,
 * logging any exception from that block as Fatal instead of passing it on. Start and close events
 * are dropped for the machine whose fingerprint equals sett.self_unique_id unless send_self_stats
 * is on; subscribe and question events have no such check. send_start_stats also advances a run
 * counter kept in the registry.
 */
using Mixpanel;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Reflection;
using common.util;
using common.global_sett;

namespace common_unobf
{
    public static class mixpanel
    {
        /// <summary>
        /// Posts three form fields to the feedback endpoint. If post_html_page returns false, only
        /// a Fatal log entry is written; nothing is retried or reported to the caller. It is called
        /// only from send_subscribe_stats, after the Mixpanel event.
        /// </summary>
        private static void send_subscribe_as_email()
        {
            // With user_name N and user_email E, the description reads "new subscription N / E
            // /referral: " followed by the referral value.
            var tag_to_val = new Dictionary<string, string>()
            {
                ["user_email"] = common.global_sett.sett.inst.user_email,
                ["description"] = "new subscription " + common.global_sett.sett.inst.user_name + " / " + common.global_sett.sett.inst.user_email + " /referral: " + common.global_sett.sett.inst.referral,
                ["category"] = "new subscription",
            };
            if (common.util.common_util.post_html_page("https://feedback.example/feedback.php", tag_to_val) == false)
            {
                logger.Fatal("could not send subscribe as email");
                return;
            }
        }

        /// <summary>
        /// Logger named after the type that declares this field, found by reflection, so every
        /// method here logs under this class.
        /// </summary>
        private static log4net.ILog logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// A client is created per event, so no client state carries over between calls.
        /// </summary>
        private static MixpanelClient new_client()
        {
            return new MixpanelClient("YOUR_MIXPANEL_TOKEN", null, null);
        }

        /// <summary>
        /// True when this machine's fingerprint equals the fixed self id in settings.
        /// </summary>
        private static bool is_self()
        {
            return fingerprint.value() == common.global_sett.sett.self_unique_id;
        }

        public static void send_close_stats()
        {
            // Returns early only when both conditions hold: send_self_stats is false and the
            // fingerprint matches. Any other machine, or this one with send_self_stats true, sends
            // the event.
            if (common.global_sett.sett.inst.send_self_stats == false && is_self())
            {
                return;
            }
            logger.Debug("sending close stats");
            try
            {
                var client = new_client();
                var uniq_id = fingerprint.value();
                // Property names of the anonymous object become the event's property keys. The
                // email falls back to "?" only for an empty string; a null email fails the != ""
                // test and is sent as null.
                client.Track("close_app", new
                {
                    distinct_id = uniq_id,
                    time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    unique_id = uniq_id,
                    email = common.global_sett.sett.inst.user_email != "" ? common.global_sett.sett.inst.user_email : "?",
                    version = common.util.common_util.version(),
                    manual_run_index = common.global_sett.sett.inst.manual_run_index,
                    prev_time_spent_in_app_secs = common.global_sett.sett.inst.prev_time_spent_in_app_secs,
                    pic_count = common.global_sett.sett.inst.pic_count,
                    pic_count_unoptimized = common.global_sett.sett.inst.remaining_optimize_pic_count,

                });
            }
            catch (Exception ex)
            {
                // Failures are only logged. The COMPLETE line below is written whether or not
                // Track succeeded.
                logger.Fatal("could not send stats: " + ex.Message);
            }
            logger.Debug("sending close stats - COMPLETE");

        }
        /// <summary>
        /// Sends start_app with settings, OS version, run counter and per-feature usage counts;
        /// run_type is sent unchanged.
        /// </summary>
        public static void send_start_stats(string run_type)
        {
            if (common.global_sett.sett.inst.send_self_stats == false && is_self())
            {
                return;
            }
            logger.Debug("sending startup stats");
            try
            {
                var client = new_client();

                var uniq_id = fingerprint.value();
                // Counter stored under this registry path. It is read for the event and written
                // back incremented after Track returns.
                var run_index = new registry_int("HKCU/Software/phot-awe/run-index");
                // An ExpandoObject is used instead of an anonymous type so feature properties can
                // be added conditionally below.
                dynamic obj = new ExpandoObject();
                obj.distinct_id = uniq_id;
                obj.time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                obj.unique_id = uniq_id;
                obj.email = common.global_sett.sett.inst.user_email != "" ? common.global_sett.sett.inst.user_email : "?";
                obj.version = common.util.common_util.version();
                obj.run_type = run_type;
                // Read before the increment at the end, so the event carries the count as stored
                // before this call.
                obj.run_index = run_index.get();
                obj.ms_store = ms_store.is_on_ms_store;
                obj.os = Environment.OSVersion.Version.ToString();
                obj.manual_run_index = common.global_sett.sett.inst.manual_run_index;
                // In a custom format, "/" is replaced by the current culture's date separator, so
                // the separator can differ between machines; month always comes before day.
                obj.first_run_date = common.global_sett.sett.inst.first_run_date.ToString("MM/dd/yyyy");
                // The same setting is sent under the key prev_time_spent_in_app_secs in close_app,
                // so the two events use different keys for it.
                obj.prev_spent_time_secs = common.global_sett.sett.inst.prev_time_spent_in_app_secs;
                obj.pic_count = common.global_sett.sett.inst.pic_count;
                obj.pic_count_unoptimized = common.global_sett.sett.inst.remaining_optimize_pic_count;
                obj.referral = common.global_sett.sett.inst.referral.ToString();
                obj.channel = common.global_sett.sett.inst.referral_channel;
                // Each feature count is added only when greater than zero, so unused features are
                // absent from the event rather than sent as 0. Every feature's get is called
                // twice, once for the test and once for the stored value.
                if (common.global_sett.sett.inst.features.get(feature_type.z00_timeline_view) > 0)
                {
                    obj.z00_timeline_view = common.global_sett.sett.inst.features.get(feature_type.z00_timeline_view);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z01_folder_view) > 0)
                {
                    obj.z01_folder_view = common.global_sett.sett.inst.features.get(feature_type.z01_folder_view);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z02_effects_view) > 0)
                {
                    obj.z02_effects_view = common.global_sett.sett.inst.features.get(feature_type.z02_effects_view);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z03_world_map_view) > 0)
                {
                    obj.z03_world_map_view = common.global_sett.sett.inst.features.get(feature_type.z03_world_map_view);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z04_no_view) > 0)
                {
                    obj.z04_no_view = common.global_sett.sett.inst.features.get(feature_type.z04_no_view);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z05_full_screen) > 0)
                {
                    obj.z05_full_screen = common.global_sett.sett.inst.features.get(feature_type.z05_full_screen);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z06_view_photo) > 0)
                {
                    obj.z06_view_photo = common.global_sett.sett.inst.features.get(feature_type.z06_view_photo);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z07_zoom) > 0)
                {
                    obj.z07_zoom = common.global_sett.sett.inst.features.get(feature_type.z07_zoom);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z08_main_and_surrounding_photos) > 0)
                {
                    obj.z08_main_and_surrounding_photos = common.global_sett.sett.inst.features.get(feature_type.z08_main_and_surrounding_photos);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z09_edit_filter) > 0)
                {
                    obj.z09_edit_filter = common.global_sett.sett.inst.features.get(feature_type.z09_edit_filter);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z10_edit_sort) > 0)
                {
                    obj.z10_edit_sort = common.global_sett.sett.inst.features.get(feature_type.z10_edit_sort);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z11_clear_filter) > 0)
                {
                    obj.z11_clear_filter = common.global_sett.sett.inst.features.get(feature_type.z11_clear_filter);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z12_toggle_highlights) > 0)
                {
                    obj.z12_toggle_highlights = common.global_sett.sett.inst.features.get(feature_type.z12_toggle_highlights);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z13_use_pin) > 0)
                {
                    obj.z13_use_pin = common.global_sett.sett.inst.features.get(feature_type.z13_use_pin);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z14_clear_pin) > 0)
                {
                    obj.z14_clear_pin = common.global_sett.sett.inst.features.get(feature_type.z14_clear_pin);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z15_share) > 0)
                {
                    obj.z15_share = common.global_sett.sett.inst.features.get(feature_type.z15_share);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z16_share_facebook) > 0)
                {
                    obj.z16_share_facebook = common.global_sett.sett.inst.features.get(feature_type.z16_share_facebook);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z17_share_twitter) > 0)
                {
                    obj.z17_share_twitter = common.global_sett.sett.inst.features.get(feature_type.z17_share_twitter);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z18_edit_settings) > 0)
                {
                    obj.z18_edit_settings = common.global_sett.sett.inst.features.get(feature_type.z18_edit_settings);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z19_slideshow) > 0)
                {
                    obj.z19_slideshow = common.global_sett.sett.inst.features.get(feature_type.z19_slideshow);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z20_rotate) > 0)
                {
                    obj.z20_rotate = common.global_sett.sett.inst.features.get(feature_type.z20_rotate);
                }
                if (common.global_sett.sett.inst.features.get(feature_type.z21_effects_save) > 0)
                {
                    obj.z21_effects_save = common.global_sett.sett.inst.features.get(feature_type.z21_effects_save);
                }

                // The Expando's members become the event properties; the set of keys therefore
                // varies between runs.
                client.Track("start_app", obj);

                // Reached only if building the event and Track did not throw; otherwise the
                // counter stays as it was. The registry is read again here, so a stored 4 is sent
                // as 4 and then written back as 5.
                run_index.set(run_index.get() + 1);
            }
            catch (Exception ex)
            {
                logger.Fatal("could not send stats: " + ex.Message);
            }
            logger.Debug("sending startup stats - COMPLETE");
        }

        /// <summary>
        /// Sends a subscribe event with name and email, then posts the subscription notice.
        /// </summary>
        public static void send_subscribe_stats()
        {
            logger.Debug("sending subscribe stats");
            try
            {
                var client = new_client();

                var uniq_id = fingerprint.value();
                // Unlike the start and close events, this carries user_name and has no self check.
                client.Track("subscribe", new
                {
                    distinct_id = uniq_id,
                    time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    unique_id = uniq_id,
                    email = common.global_sett.sett.inst.user_email != "" ? common.global_sett.sett.inst.user_email : "?",
                    name = common.global_sett.sett.inst.user_name,
                    version = common.util.common_util.version(),

                });
            }
            catch (Exception ex)
            {
                logger.Fatal("could not send stats: " + ex.Message);
            }
            logger.Debug("sending subscribe stats - COMPLETE");
            // Outside the try block, so the notice is attempted even when Track failed, and
            // anything it throws is not caught here.
            send_subscribe_as_email();
            logger.Debug("sending subscribe stats - COMPLETE with email");
        }

        /// <summary>
        /// Sends a question event with the given question and answer text as properties.
        /// </summary>
        public static void send_question_answered(string question, string answer)
        {
            logger.Debug("sending question answer stats");
            try
            {
                var client = new_client();

                var uniq_id = fingerprint.value();
                // Both strings are passed to Track as given, with no check for null or empty
                // values.
                client.Track("question", new
                {
                    distinct_id = uniq_id,
                    time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    unique_id = uniq_id,
                    email = common.global_sett.sett.inst.user_email != "" ? common.global_sett.sett.inst.user_email : "?",
                    name = common.global_sett.sett.inst.user_name,
                    version = common.util.common_util.version(),
                    question= question,
                    answer = answer,

                });
            }
            catch (Exception ex)
            {
                // As with the other events, the exception is logged and the method still finishes
                // normally.
                logger.Fatal("could not send stats: " + ex.Message);
            }
            logger.Debug("sending question answer stats- COMPLETE");
        }

    }
}
