/*
 * Fetches a JSON update manifest over HTTP, compares its version name with the installed app
 * version and, when the manifest is newer, shows a dialog with the changelog that can open the
 * package download link. CheckForUpdate does the fetch, parsing and comparison, then passes the
 * version name, changelog and force flag to ShowUpdateDialog. Any exception ends the check without
 * a dialog.
 */
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Newtonsoft.Json.Linq;

namespace pkteachers
{
    public class AppUpdateChecker
    {
        private static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Read on every access, so setting UPDATE_INFO_URL in the environment replaces the
        /// built-in manifest address.
        /// </summary>
        private static string VersionUrl => System.Environment.GetEnvironmentVariable("UPDATE_INFO_URL") ?? "https://updates.example/install_hybrid/TeachersPortalSystem.json";

        public async Task CheckForUpdate()
        {
            try
            {
                var response = await httpClient.GetAsync(VersionUrl);
                // A non-success status shows its code in an alert and skips parsing.
                if (!response.IsSuccessStatusCode)
                {
                    await Application.Current.MainPage.DisplayAlert(
                        "Error", 
                        $"Failed to load update info. Server returned: {response.StatusCode}", 
                        "OK");
                    return;
                }

                var json = await response.Content.ReadAsStringAsync();
                var data = JObject.Parse(json);

                var latestVersionCode = data["version_code"].Value<int>();
                var versionName = data["version_name"].Value<string>();
                var changelog = data["changelog"].Values<string>().ToList();
                var forceUpdate = data["force_update"].Value<bool>();

                var currentVersion = new System.Version(AppInfo.VersionString); // e.g. "1.0.0"
                // The comparison goes field by field, so 1.0.9 is older than 1.1.0; a name that is
                // not dotted numbers throws and ends the check.
                var latestVersion = new System.Version(versionName);

                if (currentVersion < latestVersion)
                {
                    await ShowUpdateDialog(versionName, changelog, forceUpdate);
                }
            }
            catch (System.Exception)
            {
                // Handle exception silently without logging
            }
        }

        private async Task ShowUpdateDialog(string versionName, List<string> changelog, bool forceUpdate)
        {
            // The leading "- " in the message plus this separator puts each entry on its own
            // bulleted line, so ["Fix","New"] gives "- Fix\n- New".
            string changes = string.Join("\n- ", changelog);
            string message = $"New version ({versionName}) available!\n\nChanges:\n- {changes}";

            // A forced update has only one button and opens the link once it is dismissed,
            // whatever the user does.
            if (forceUpdate)
            {
                await Application.Current.MainPage.DisplayAlert("Update Required", message, "Update");
                await Launcher.OpenAsync("https://updates.example/install_hybrid/com.drareno.pkteachers.apk"); // Your APK URL
            }
            else
            {
                // With two buttons DisplayAlert returns true only for "Update".
                var userConfirmed = await Application.Current.MainPage.DisplayAlert("Update Available", message, "Update", "Later");
                if (userConfirmed)
                {
                    await Launcher.OpenAsync("https://updates.example/install_hybrid/com.drareno.pkteachers.apk"); // Your APK URL
                }
            }
        }
    }
}
