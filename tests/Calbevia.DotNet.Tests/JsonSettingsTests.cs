/*
 * Checks a settings file written and read with the library's JSON serializer. JsonEncrypt members
 * are encrypted only when UseEncryptionAttribute is on, and JsonIgnore members are left out on
 * writing and reading alike. DataContract types keep only their DataMember members, and
 * Description texts become comments written before their properties. Write wraps the settings
 * under PluginDefinition next to a Version, and Read takes both back out, decrypting with an
 * encryption-enabled serializer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

using Calbevia.DotNet.Json;
using Calbevia.DotNet.Json.Linq;

using Xunit;

namespace Calbevia.DotNet.Tests
{
    public class JsonSettingsTests
    {
        /// <summary>
        /// As a DataContract type, only the DataMember Name is written, so NotAMember must not
        /// reach the file.
        /// </summary>
        [DataContract]
        public class Item
        {
            [DataMember]
            [Description("The item's name")]
            public string Name { get; set; }

            public string NotAMember { get; set; }
        }

        /// <summary>
        /// Shaped like the plugin's and the wizard's PluginDefinition.
        /// </summary>
        public class Settings
        {
            [Description("This is the unique identifier")]
            public Guid Id { get; set; }

            [Description("This is the username")]
            public string Username { get; set; }

            [Description("This is the password")]
            [JsonEncrypt]
            public string Password { get; set; }

            [JsonIgnore]
            public string OperationErrorMessage { get; set; }

            /// <summary>
            /// This is static and ignored, and the test asserts its name never appears in the
            /// output.
            /// </summary>
            [JsonIgnore]
            public static string ConfigFileName => "Settings.json";

            public List<Item> Plugins { get; set; }

            public Dictionary<Guid, Guid> UpgradeIdMap { get; set; }
        }

        private static string Write(Settings settings, bool encrypt)
        {
            var serializer = JsonSerializer.Create(new JsonSerializerSettings { SerializeComments = true, UseEncryptionAttribute = encrypt });
            // The anonymous object gives the file its top-level shape. Indented output is what
            // puts the space after each colon that later asserts match.
            return JObject.FromObject(new { Version = "1.0", PluginDefinition = settings }, serializer).ToString(Formatting.Indented);
        }

        private static Settings Read(string text, out string version)
        {
            JObject job = JObject.Parse(text);
            // The version is read without the custom serializer, since only the settings part
            // needs decryption.
            version = job.Property("Version").ToObject(typeof(string)) as string;
            var serializer = JsonSerializer.Create(new JsonSerializerSettings { UseEncryptionAttribute = true });
            // Converting with the encryption-enabled serializer turns the stored Password back
            // into clear text.
            return job.Property("PluginDefinition").Value.ToObject(typeof(Settings), serializer) as Settings;
        }

        [Fact]
        public void SettingsFile_RoundTripsWithPasswordEncryptedIgnoredMemberAbsentAndComments()
        {
            var settings = new Settings
            {
                Id = Guid.NewGuid(),
                Username = "admin",
                Password = "pässword-1234567890-1234567890",
                OperationErrorMessage = "error text",
                Plugins = new List<Item> { new Item { Name = "plugin", NotAMember = "hidden" } },
                UpgradeIdMap = new Dictionary<Guid, Guid> { { Guid.NewGuid(), Guid.NewGuid() } }
            };

            string text = Write(settings, true);

            Assert.DoesNotContain(settings.Password, text);
            Assert.DoesNotContain("OperationErrorMessage", text);
            Assert.DoesNotContain("error text", text);
            Assert.DoesNotContain("ConfigFileName", text);
            Assert.DoesNotContain("hidden", text);
            Assert.Contains("/*This is the password*/", text);
            Assert.Contains("/*The item's name*/", text);
            // The Description comment sits before its property name in the written text.
            Assert.True(text.IndexOf("/*This is the username*/") < text.IndexOf("\"Username\""));

            Settings read = Read(text, out string version);

            Assert.Equal("1.0", version);
            Assert.Equal(settings.Id, read.Id);
            Assert.Equal("admin", read.Username);
            Assert.Equal(settings.Password, read.Password);
            Assert.Null(read.OperationErrorMessage);
            Assert.Equal("plugin", Assert.Single(read.Plugins).Name);
            // Assert.Equal compares the dictionaries entry by entry, so the Guid keys and values
            // both round-trip.
            Assert.Equal(settings.UpgradeIdMap, read.UpgradeIdMap);
        }

        [Fact]
        public void Read_SkipsCommentsAndIgnoredMembers()
        {
            string text = "{ // edited by hand\n \"Version\": \"1.0\",\n \"PluginDefinition\": {\n"
                + " /* The user */ \"Username\": \"admin\",\n \"OperationErrorMessage\": \"from file\" }\n}";

            Settings read = Read(text, out string version);

            Assert.Equal("1.0", version);
            Assert.Equal("admin", read.Username);
            Assert.Null(read.OperationErrorMessage);
        }

        [Fact]
        public void Password_IsWrittenInClearWithoutUseEncryptionAttribute()
        {
            var settings = new Settings { Password = "secret" };

            // Without UseEncryptionAttribute, JsonEncrypt has no effect and the value is written
            // as is.
            Assert.Contains("\"Password\": \"secret\"", Write(settings, false));
        }
    }
}
