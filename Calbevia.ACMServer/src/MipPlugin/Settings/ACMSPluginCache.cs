/*
 * Persists two JSON caches in a plugin directory: the list of ACMSPlugin definitions, and their
 * icons stored as Base64 image text. Each file holds a Version field and a payload array. Readers
 * accept a file only when its Version parses equal to SettingsVersion, currently 1.0. Writers
 * build the JSON in a .tmp file beside the cache and pass it to
 * ACMSPluginSettings.ReplaceWithWritten. The read and write methods log failures instead of
 * throwing: a failed plugin read yields null, and a failed icon read yields an empty or partial
 * list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Calbevia.ACMServer.MipPlugin.Helpers;
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Json;
using Calbevia.DotNet.Json.Linq;
using NLog;
using VideoOS.Platform.AccessControl.Plugin;

namespace Calbevia.ACMServer.MipPlugin.Settings
{
    public class ACMSPluginCache
    {
        #region Private Classes

        /// <summary>
        /// Serialized shape of one icon entry: its key and the encoded image bytes.
        /// </summary>
        private class IconData
        {
            public string Key { get; set; }
            public string IconBase64 { get; set; }
        }

        #endregion

        #region Logger

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Constants

        private static readonly string s_strVersion_v1_0 = "1.0";
        /// <summary>
        /// The version written to new files and required of files being read.
        /// </summary>
        private static readonly string s_strVersion_Latest = s_strVersion_v1_0;

        #endregion

        #region Public Properties

        /// <summary>
        /// Parsed on each access. Readers compare by Version equality, so a file marked "1.0.0"
        /// does not match: its build part is 0, whereas "1.0" has none (-1).
        /// </summary>
        public static Version SettingsVersion { get { return Version.Parse(s_strVersion_Latest); } }

        public static string CacheAssemblyPath
        {
            get
            {
                // CodeBase is a file URI; Uri.LocalPath turns it into a local path, and its
                // directory is returned.
                var uri = new Uri(Assembly.GetAssembly(typeof(ACMSPluginCache)).GetName(false).CodeBase);
                return Path.GetDirectoryName(uri.LocalPath);
            }
        }

        public static string ExecutingAssemblyPath
        {
            get
            {
                var uri = new Uri(Assembly.GetExecutingAssembly().GetName(false).CodeBase);
                return Path.GetDirectoryName(uri.LocalPath);
            }
        }

        public static string PluginCacheFileName
        {
            get { return "ACMServerPluginCache.json"; }
        }

        public static string IconCacheFileName
        {
            get { return "ACMServerPluginIconsCache.json"; }
        }

        #endregion

        #region Public Static Methods

        public static List<ACMSPlugin> ReadJsonPluginCache(string pluginDir)
        {
            // Stays null when the file is missing, its version differs, Plugins is absent or
            // reading fails.
            List<ACMSPlugin> pluginList = null;
            try
            {
                FileInfo fileInfo = new FileInfo(Path.Combine(pluginDir, PluginCacheFileName));
                if (fileInfo.Exists)
                {
                    JObject jsonObj = JObject.Parse(File.ReadAllText(fileInfo.ToString()));
                    var serializer = JsonSerializer.Create(new JsonSerializerSettings
                    {
                        UseEncryptionAttribute = true
                    });


                    // A missing Version property makes this throw; the catch logs it and the
                    // method returns null.
                    if (SettingsVersion == Version.Parse(jsonObj.Property("Version").ToObject(typeof(string)) as string))
                    {
                        // App settings were successfully deserialized
                        var prop = jsonObj.Property("Plugins");
                        if (prop != null)
                        {
                            pluginList = prop.Value.ToObject(typeof(List<ACMSPlugin>), serializer) as List<ACMSPlugin>;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error in ReadJsonPluginCache");
            }

            return pluginList;
        }

        public static void WriteJsonPluginCache(string pluginDir, List<ACMSPlugin> pluginList)
        {
            // A blank directory or null list is logged and nothing is written.
            if (string.IsNullOrWhiteSpace(pluginDir) || pluginList == null)
            {
                Logger.Error("ACMSPluginCache.ReadJsonConfig() - Invalid args. PluginDir = \"{0}\", pluginDef = {1}.", pluginDir, pluginList);
                return;
            }

            try
            {
                // Written to a temporary file that then replaces the cache, so a failure partway
                // through leaves the old cache whole.
                using (FileStream fs = File.Open(Path.Combine(pluginDir, PluginCacheFileName) + ".tmp", FileMode.Create, FileAccess.Write, FileShare.Read))
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    // Uses the same UseEncryptionAttribute setting as the reader. The object
                    // written carries Version and Plugins, the two properties ReadJsonPluginCache
                    // looks for.
                    var serializer = JsonSerializer.Create(new JsonSerializerSettings
                    {
                        SerializeComments = true,
                        UseEncryptionAttribute = true
                    });

                    JObject jcache = JObject.FromObject(
                        new { Version = SettingsVersion.ToString(), Plugins = pluginList }, serializer
                    );

                    sw.WriteLine(jcache.ToString(Formatting.Indented));
                    sw.Close();
                }

                // Runs after the using blocks have closed the temporary file.
                ACMSPluginSettings.ReplaceWithWritten(Path.Combine(pluginDir, PluginCacheFileName) + ".tmp", Path.Combine(pluginDir, PluginCacheFileName));
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error in WriteJsonPluginCache");
            }
        }

        public static List<ACIconInfo> ReadJsonIconCache(string pluginDir)
        {
            // Starts empty, so callers get an empty list rather than null when the file is
            // missing, unreadable or of another version.
            List<ACIconInfo> retVal = new List<ACIconInfo>();

            // Icon data is stored internally to a file in Base64 text format for space savings.
            // This is internal business logic and should be kept from plugins
            List<IconData> iconData = null;
            try
            {
                FileInfo fileInfo = new FileInfo(Path.Combine(pluginDir, IconCacheFileName));
                if (fileInfo.Exists)
                {
                    JObject jsonObj = JObject.Parse(File.ReadAllText(fileInfo.ToString()));
                    var serializer = JsonSerializer.Create(new JsonSerializerSettings
                    {
                        UseEncryptionAttribute = true
                    });

                    if (SettingsVersion == Version.Parse(jsonObj.Property("Version").ToObject(typeof(string)) as string))
                    {
                        // App settings were successfully deserialized
                        var prop = jsonObj.Property("Icons");
                        if (prop != null)
                        {
                            // A null Icons value leaves iconData null, which returns the empty
                            // list below.
                            iconData = prop.Value.ToObject(typeof(List<IconData>), serializer) as List<IconData>;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error in ReadJsonIconCache");
            }

            if (iconData == null)
            {
                return retVal;
            }

            // Convert Base64 data into images
            foreach (var kv in iconData)
            {
                // A bad Base64 string or an undecodable image is logged and skipped; the other
                // icons are still returned.
                try
                {
                    // GDI+ reads a bitmap's source stream for as long as the bitmap lives, so the
                    // stream is left open; a MemoryStream holds no handle.
                    Image icon = new Bitmap(new MemoryStream(Convert.FromBase64String(kv.IconBase64)));
                    retVal.Add(new ACIconInfo(kv.Key, icon));
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error in ReadJsonIconCache");
                }
            }

            return retVal;
        }

        public static void WriteJsonIconCache(string pluginDir, List<ACIconInfo> iconList)
        {
            // Invalid arguments are logged and no file is written.
            if (string.IsNullOrWhiteSpace(pluginDir) || iconList == null)
            {
                Logger.Error("ACMSPluginCache.WriteJsonIconCache() - Invalid args. PluginDir = \"{0}\", iconList = {1}.", pluginDir, iconList);
                return;
            }

            // Icon data is stored internally to a file in Base64 text format for space savings.
            // This is internal business logic and should be kept from plugins
            List<IconData> iconData = new List<IconData>();
            foreach (var icon in iconList)
            {
                try
                {
                    using (MemoryStream iconMemStream = new MemoryStream())
                    {
                        // Saving with the image's RawFormat keeps its own format; a format with
                        // no encoder (an .ico) is saved as PNG. Icons that fail to encode are left
                        // out of the file rather than stopping the write.
                        icon.Icon.Save(iconMemStream, System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().Any(c => c.FormatID == icon.Icon.RawFormat.Guid) ? icon.Icon.RawFormat : System.Drawing.Imaging.ImageFormat.Png);
                        string strBase64 = Convert.ToBase64String(iconMemStream.ToArray());

                        // Keys are kept as given; entries sharing a key are all written.
                        iconData.Add(new IconData { Key = icon.Key, IconBase64 = strBase64 });
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error in WriteJsonIconCache");
                }
            }

            try
            {
                // Written to a temporary file that then replaces the cache, as the plugin cache is.
                using (FileStream fs = File.Open(Path.Combine(pluginDir, IconCacheFileName) + ".tmp", FileMode.Create, FileAccess.Write, FileShare.Read))
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    var serializer = JsonSerializer.Create(new JsonSerializerSettings
                    {
                        SerializeComments = true,
                        UseEncryptionAttribute = true
                    });

                    // An empty Icons array is written too, so a list in which every icon failed to
                    // encode still replaces the previous cache.
                    JObject jcache = JObject.FromObject(
                        new { Version = SettingsVersion.ToString(), Icons = iconData }, serializer
                    );

                    sw.WriteLine(jcache.ToString(Formatting.Indented));
                    sw.Close();
                }

                // Same temporary-then-replace step as the plugin cache.
                ACMSPluginSettings.ReplaceWithWritten(Path.Combine(pluginDir, IconCacheFileName) + ".tmp", Path.Combine(pluginDir, IconCacheFileName));
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error in WriteJsonIconCache");
            }
        }

        #endregion


    }
}
