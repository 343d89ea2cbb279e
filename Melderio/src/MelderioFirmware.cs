/*
 * Keeps local copies of three firmware images (bootloader, main and wifi) in the Personal folder,
 * with a firmware.json that lists their versions. DownloadLatest gets the current version list
 * from MelderioCloud and writes it. It then downloads each image whose version differs from the
 * previously saved list, and any failure deletes all four files. GetSavedVersions and the GetSaved
 * methods read the files back and return null when one is missing or unreadable; ClearAllSaved
 * removes all four.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Melderio
{
    /// <summary>
    /// OptIn limits serialization to the three JsonProperty fields. DisallowNull makes
    /// deserialization throw when any of them is null, and GetSavedVersions turns that into null.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MelderioFirmware
    {
        [JsonProperty("bootloader", Required = Required.DisallowNull)]
        public string Bootloader;

        [JsonProperty("main", Required = Required.DisallowNull)]
        public string Main;

        [JsonProperty("wifi", Required = Required.DisallowNull)]
        public string WiFi;

        /// <summary>
        /// Logs the message and returns null instead of throwing when the cloud call fails.
        /// </summary>
        public static async Task<MelderioFirmware> GetLatestVersions()
        {
            try {
                return await MelderioCloud.GetFirmware();
            } catch (Exception e) {
                Log.WriteLine($"failed to get fw {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// Any failure, such as a missing file or JSON that does not fit, yields null.
        /// DownloadLatest then treats all three images as out of date.
        /// </summary>
        public static MelderioFirmware GetSavedVersions()
        {
            var fwFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "firmware.json");

            try
            {
                return JsonConvert.DeserializeObject<MelderioFirmware>(File.ReadAllText(fwFile));
            }
            catch (Exception) { }

            return null;
        }

        public static async Task DownloadLatest()
        {
            var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // This is read before the new list overwrites firmware.json, so the comparisons below
            // use the versions that were saved earlier.
            var savedFw = GetSavedVersions();

            try
            {
                var fw = await GetLatestVersions();

                if (fw != null)
                {
                    // The new version list is written before the images are downloaded. If a
                    // download throws or comes back empty, the catch deletes it again, so the
                    // versions never claim images that are not there.
                    File.WriteAllText(Path.Combine(documentsPath, "firmware.json"), JsonConvert.SerializeObject(fw));
                }
                else
                {
                    // When the cloud gives no version list, nothing is written or deleted, and the
                    // existing files stay as they were.
                    return;
                }

                // The versions are compared as exact strings. An image is fetched when no list was
                // saved or when its version differs. Example: if the saved Main is A and the
                // latest is B, and the other two match, only main.fw is downloaded.
                if (savedFw == null || !savedFw.Bootloader.Equals(fw.Bootloader))
                {
                    var bootloader = await MelderioCloud.DownloadBootloader(fw.Bootloader, null);
                    // A null or empty download counts as a failure, like a download that throws.
                    if (bootloader != null && bootloader.Length > 0) {
                        File.WriteAllBytes(Path.Combine(documentsPath, "bootloader.fw"), bootloader);
                    } else {
                        throw new InvalidDataException("empty bootloader.fw");
                    }
                }

                if (savedFw == null || !savedFw.Main.Equals(fw.Main))
                {
                    var main = await MelderioCloud.DownloadMain(fw.Main, null);
                    if (main != null && main.Length > 0)
                    {
                        File.WriteAllBytes(Path.Combine(documentsPath, "main.fw"), main);
                    }
                    else
                    {
                        throw new InvalidDataException("empty main.fw");
                    }
                }

                if (savedFw == null || !savedFw.WiFi.Equals(fw.WiFi))
                {
                    var wifi = await MelderioCloud.DownloadWifi(fw.WiFi, null);
                    if (wifi != null && wifi.Length > 0)
                    {
                        File.WriteAllBytes(Path.Combine(documentsPath, "wifi.fw"), wifi);
                    }
                    else
                    {
                        throw new InvalidDataException("empty wifi.fw");
                    }
                }

                Log.WriteLine("saved fw check done");
            }
            catch (Exception e) {
                // All four files are deleted, not only the one that failed, so no version list is
                // left pointing at missing images. The next DownloadLatest finds no saved list and
                // fetches all three. File.Delete does nothing for a file that is not there, so the
                // deletions go on when only some of the files exist.
                Log.WriteLine($"failed to save melderio fw locally {e.Message}");

                try
                {
                    File.Delete(Path.Combine(documentsPath, "firmware.json"));
                    File.Delete(Path.Combine(documentsPath, "bootloader.fw"));
                    File.Delete(Path.Combine(documentsPath, "main.fw"));
                    File.Delete(Path.Combine(documentsPath, "wifi.fw"));
                }
                catch (Exception ex) {
                    Log.WriteLine($"failed to delete downloaded melderio fw {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Swallows any error, so ClearAllSaved goes on with the remaining files.
        /// </summary>
        private static void ClearSaved(string file)
        {
            try
            {
                File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), file));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// With firmware.json gone, the next DownloadLatest sees no saved versions and downloads
        /// all three images.
        /// </summary>
        public static void ClearAllSaved()
        {
            ClearSaved("bootloader.fw");
            ClearSaved("main.fw");
            ClearSaved("wifi.fw");
            ClearSaved("firmware.json");
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be read.
        /// </summary>
        private static byte[] GetSaved(string file)
        {
            try
            {
                return File.ReadAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), file));
            }
            catch (Exception) { }

            return null;
        }

        public static byte[] GetSavedBootloader()
        {
            return GetSaved("bootloader.fw");
        }

        public static byte[] GetSavedMain()
        {
            return GetSaved("main.fw");
        }

        public static byte[] GetSavedWifi()
        {
            return GetSaved("wifi.fw");
        }
    }
}
