/*
 * Loads, holds and saves the plugin's connection-profile settings as JSON. On first use, the
 * static constructor scans every profile directory for this plugin type under
 * Constants.PROFILES_ROOT_DIR. It reads each directory's settings file into a PluginDefinition and
 * keeps the highest-versioned one, with its directory, in static state. That shared definition
 * feeds the derived paths for the data folder, NLog file and database file, and the new-to-old id
 * mapping used after upgrades. Save writes it back to the same directory through a temporary file,
 * and other profiles can be read by name without replacing it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Timers;

using NLog;

using Calbevia.ACMServer.Plugins;

using Calbevia.DotNet.Json;
using Calbevia.DotNet.Json.Linq;

using VideoOS.Helpers.Plugins;

namespace Calbevia.ACMServer.MipPlugin.Settings
{
    /// <summary>
    /// Settings for one connection profile, stored in the JSON file under the "PluginDefinition"
    /// property. HostName and Type are overwritten from the profile's directory path on every read.
    /// </summary>
    public class PluginDefinition
    {
        /// <summary>
        /// This is the unique identifier of the ACM Plugin Definition
        /// </summary>
        [Description( "This is the unique identifier of the ACM Plugin Definition" )]
        public Guid Id { get; set; }



        /// <summary>
        /// This is the type of the ACM Plugin Definition
        /// </summary>
        [Description( "This is the type of the ACM Plugin Definition" )]
        public string Type { get; set; }

        /// <summary>
        /// This is the host name of the ACM Plugin Definition
        /// </summary>
        [Description( "This is the host name of the ACM Plugin Definition" )]
        public string HostName { get; set; }

        /// <summary>
        /// This is the name of the ACM Plugin Definition
        /// </summary>
        [Description( "This is the name of the ACM Plugin Definition" )]
        public string Name { get; set; }

        /// <summary>
        /// This is the manufacturer of the ACM Plugin Definition
        /// </summary>
        [Description( "This is the manufacturer of the ACM Plugin Definition" )]
        public string Manufacturer { get; set; }

        /// <summary>
        /// This is the version of the ACM Plugin Definition
        /// </summary>
        [Description( "This is the version of the ACM Plugin Definition" )]
        public string Version { get; set; }

        /// <summary>
        /// This is the list of supported ACM Plugins
        /// </summary>
        [Description( "This is the list of supported ACM Plugins" )]
        public List<ACMSPluginBase> Plugins { get; set; }

        /// <summary>
        /// This is the URI to connect to the ACM Server
        /// </summary>
        [Description( "This is the URI to connect to the ACM Server" )]
        public string Uri { get; set; }

        /// <summary>
        /// This is the username to login to the ACM Server
        /// </summary>
        [Description( "This is the username to login to the ACM Server" )]
        public string Username { get; set; }

        /// <summary>
        /// This is the password to login to the ACM Server
        /// </summary>
        [Description( "This is the password to login to the ACM Server" )]
        [JsonEncrypt]
        public string Password { get; set; }



        /// <summary>
        /// This is the map of new to old ids.
        /// </summary>
        [Description( "This is the map of new to old ids." )]
        public Dictionary<Guid,Guid> UpgradeIdMap { get; set; }
    }

    /// <summary>
    /// Static holder of the selected definition. The instance part only offers property-change
    /// notification.
    /// </summary>
    public class ACMSPluginSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Static initializers such as this one and the version strings run before the static
        /// constructor body, so they are already set when Load runs from it.
        /// </summary>
        private static Logger Logger { get; } = LogManager.GetCurrentClassLogger( );

        /// <summary>
        /// Occurs when property changed holds the event handler that is executed when a property changes..
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;



        /// <summary>
        /// The only settings format version. A file is read only when its "Version" equals this
        /// one.
        /// </summary>
        private static readonly string s_strVersion_v1_0 = "1.0";

        private static readonly string s_strVersion_Latest = s_strVersion_v1_0;



        /// <summary>
        /// Runs once, on first access to any static member, so Definition is filled in, or left
        /// null, before any caller reads it.
        /// </summary>
        static ACMSPluginSettings( )
        {
            s_oPluginDef = null;

            s_PluginDefDir = null;



            // A missing profile directory or an unreadable settings file leaves Definition null
            // instead of failing type initialization.
            Load( );
        }

        /// <summary>
        /// Null when no profile directory yielded a readable definition of the expected version.
        /// </summary>
        [JsonIgnore]
        public static PluginDefinition Definition
        {
            get
            {
                return ( s_oPluginDef );
            }
        }

        /// <summary>
        /// The directory the selected definition was read from, and the one Save writes back to.
        /// </summary>
        [JsonIgnore]
        public static string PluginDefDir
        {
            get
            {
                return ( s_PluginDefDir );
            }
        }



        [JsonIgnore]
        public static Version SettingsVersion
        {
            get
            {
                // Returns a new Version parsed from "1.0" on each call. Version equality compares
                // every component, so a file's "1.0" matches but "1.0.0" does not.
                return new Version( s_strVersion_Latest );
            }
        }

        [JsonIgnore]
        public static string SettingsAssemblyPath
        {
            get
            {
                // CodeBase is a file URI, so it is turned into a local path before the directory
                // is taken.
                Uri uriPath = new Uri( Assembly.GetAssembly( typeof( ACMSPluginSettings ) ).GetName( false ).CodeBase );

                return ( Path.GetDirectoryName( uriPath.LocalPath ) );
            } // get
        }

        /// <summary>
        /// ReadJsonConfig derives the plugin type from this directory.
        /// </summary>
        [JsonIgnore]
        public static string ExecutingAssemblyPath
        {
            get
            {
                Uri uriPath = new Uri( Assembly.GetExecutingAssembly( ).GetName( false ).CodeBase );

                return ( Path.GetDirectoryName( uriPath.LocalPath ) );
            } // get
        }

        [JsonIgnore]
        public static string CommonApplicationDataPath
        {
            get
            {
                // Builds CommonApplicationData\VideoOS\ACMServerPlugin\<Definition.Id>. Definition
                // must be loaded, or reading its Id throws.
                string strPath = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ), "VideoOS", "ACMServerPlugin", Definition.Id.ToString( ) );

                // The folder is created on demand, so callers always receive a directory that
                // exists.
                if ( !Directory.Exists( strPath ) )
                {
                    Directory.CreateDirectory( strPath );
                } // if

                return ( strPath );
            }
        }

        [JsonIgnore]
        public static string ConfigFileName
        {
            get
            {
                return ( "ACMServerPluginSettings.json" );
            }
        }

        [JsonIgnore]
        public static string ConfigFilePath
        {
            get
            {
                // Places the settings file name in the assembly directory. ReadJsonConfigSettings
                // and WriteJsonConfig combine the same name with a profile directory.
                return Path.Combine( SettingsAssemblyPath, ConfigFileName );
            }
        }

        [JsonIgnore]
        public static string NLogConfigFileName
        {
            get
            {
                return ( "ACMServerPluginNLog.xml" );
            }
        }

        [JsonIgnore]
        public static string NLogConfigFilePath
        {
            get
            {
                // The NLog file and the database file both live in the per-definition data folder,
                // so both also need Definition.
                return Path.Combine( CommonApplicationDataPath, NLogConfigFileName );
            }
        }

        [JsonIgnore]
        public static string ACMSPluginDatabaseFilePath
        {
            get
            {
                return Path.Combine( CommonApplicationDataPath, ACMSPluginDatabaseFileName );
            }
        }

        [JsonIgnore]
        public static string ACMSPluginDatabaseFileName
        {
            get
            {
                return ( "ACMSPlugin.sdf" );
            }
        }



        /// <summary>
        /// The three wrappers differ only in the function name and label they log, and all use the
        /// same UpgradeIdMap.
        /// </summary>
        public static Guid GetOldPluginDefId( Guid newPluginDefId ) => GetOldId( "GetOldPluginDefId", "plugin def", newPluginDefId );

        public static Guid GetOldPluginId( Guid newPluginId ) => GetOldId( "GetOldPluginId", "plugin", newPluginId );

        public static Guid GetOldSystemId( Guid newSystemId ) => GetOldId( "GetOldSystemId", "system", newSystemId );



        public static void Load( )
        {
            ReadJsonConfig( );
        } // Load

        /// <summary>
        /// Reads a named profile of the same plugin type and leaves Definition unchanged.
        /// </summary>
        public static PluginDefinition Load( string connProfileName )
        {
            return ( ReadJsonConfig( connProfileName ) );
        } // Load

        /// <summary>
        /// When nothing was loaded, both arguments are null, and WriteJsonConfig only logs.
        /// </summary>
        public static void Save( )
        {
            WriteJsonConfig( s_PluginDefDir, s_oPluginDef );
        } // Save

        /// <summary>
        /// Raises PropertyChanged for the named property when a handler is subscribed.
        /// </summary>
        internal void FirePropertyChanged( string strProperyName )
        {
            if ( null != PropertyChanged )
            {
                PropertyChanged( this, new PropertyChangedEventArgs( strProperyName ) );
            }
        }

        /// <summary>
        /// Returns null when the file is missing, the version differs or there is no
        /// "PluginDefinition" property. It also returns null when parsing fails or the "Version"
        /// property is absent, because the exception is caught. Every null result ends in the error
        /// log below.
        /// </summary>
        internal static PluginDefinition ReadJsonConfigSettings( string pluginDir )
        {
            PluginDefinition oPluginDef = null;

            try
            {
                var fiFile = new FileInfo( Path.Combine( pluginDir, ConfigFileName ) );
                if ( fiFile.Exists )
                {
                    JObject job = JObject.Parse( File.ReadAllText( fiFile.ToString( ) ) );

                    // Created with UseEncryptionAttribute, like WriteJsonConfig's serializer, so
                    // members marked JsonEncrypt, such as Password, are handled the same way on
                    // both sides.
                    var serializer = JsonSerializer.Create( new JsonSerializerSettings( ) { UseEncryptionAttribute = true } );



                    // A missing "Version" property makes Property return null, so this line throws
                    // and the catch below logs it.
                    if ( SettingsVersion == Version.Parse( job.Property( "Version" ).ToObject( typeof( String ) ) as string ) )
                    {
                        JProperty p = job.Property( "PluginDefinition" );
                        if ( null != p )
                        {
                            oPluginDef = p.Value.ToObject( typeof( PluginDefinition ), serializer ) as PluginDefinition;
                        } // if
                    } // if
                } // if
            }
            catch ( Exception fnEx )
            {
                Logger.Error( fnEx, "Error in ReadJsonConfig" );
            } // catch

            if ( oPluginDef != null )
            {
                // The path layout is .../Type/HostName: for a directory ending in X\Y, HostName
                // becomes "Y" and Type becomes "X", replacing any values stored in the file.
                oPluginDef.HostName = Path.GetFileName( pluginDir );
                oPluginDef.Type = Path.GetFileName( Directory.GetParent( pluginDir ).ToString( ) );
            } // if
            else
            {
                Logger.Error( "ACMSPluginSettings.ReadJsonConfigSettings() - Failed to create plugin definition." );
            } // else

            return ( oPluginDef );
        } // ReadJsonConfigSettings

        /// <summary>
        /// Returns Guid.Empty on every failure, so callers must treat Empty as "not found".
        /// </summary>
        private static Guid GetOldId( string fnName, string idTypeStr, Guid newId )
        {
            if ( Guid.Empty == newId )
            {
                Logger.Error( "ACMSPluginSettings.{0}() - Invalid new {1} id.", fnName, idTypeStr );

                return ( Guid.Empty );
            } // if

            // If no definition, or if no map, then assume upgrading from same version and don`t use the map. 



            if ( ( s_oPluginDef == null ) || ( s_oPluginDef.UpgradeIdMap == null ) )
            {
                return ( newId );
            } // if

            Guid oldId = Guid.Empty;

            // A hit that maps to Guid.Empty counts as missing. With the map {A→B, C→Empty}, A
            // gives B, while C and any unmapped id give Guid.Empty.
            if ( s_oPluginDef.UpgradeIdMap.TryGetValue( newId, out oldId ) && ( Guid.Empty != oldId ) )
            {
                return ( oldId );
            }

            Logger.Error( "ACMSPluginSettings.{0}() - Failed to find old {1} id for new id = \"{2}\".", fnName, idTypeStr, newId.ToString() );



            return ( Guid.Empty );
        } // GetOldId

        private static void ReadJsonConfig( )
        {
            // The plugin type comes from the executing assembly's directory and names the
            // subfolder of PROFILES_ROOT_DIR to scan.
            string strPluginType = PluginUtils.GetPluginTypeForMipPlugin( ExecutingAssemblyPath );

            if ( String.IsNullOrWhiteSpace( strPluginType ) )
            {
                Logger.Error( "ACMSPluginSettings.ReadJsonConfig() - Failed to get plugin type for assy path = \"{0}\".", ExecutingAssemblyPath );

                return;
            } // if

            PluginDefinition oPluginDef = null;

            Version oMipPluginDefVersion = null;
            Version oLatestMipPluginDefVersion = null;



            // Either early return here leaves Definition null.
            string strPluginTypeDir = Path.Combine( Constants.PROFILES_ROOT_DIR, strPluginType );

            if ( !Directory.Exists( strPluginTypeDir ) )
            {
                Logger.Error( "ACMSPluginSettings.ReadJsonConfig() - No connection profiles dir = \"{0}\".", strPluginTypeDir );

                return;
            } // if

            // Each subdirectory is one installed connection profile. The one with the highest
            // Version wins; on equal versions the first one enumerated is kept.
            foreach ( string dir in Directory.GetDirectories( strPluginTypeDir ) )
            {
                oPluginDef = ReadJsonConfigSettings( dir );

                // A definition whose Version is absent or malformed is skipped like an unreadable one.
                if ( oPluginDef == null || !Version.TryParse( oPluginDef.Version, out oMipPluginDefVersion ) )
                {
                    Logger.Error( "ACMSPluginSettings.ReadJsonConfig() - Null plugin definition or version for dir = \"{0}\".", dir );

                    continue;
                } // if

                // The first usable definition seeds the running best version that later
                // directories are compared against.
                if ( s_oPluginDef == null  )
                {
                    s_PluginDefDir = dir;
                    s_oPluginDef = oPluginDef;
                    oLatestMipPluginDefVersion = oMipPluginDefVersion;
                }
                else
                {
                    if ( oMipPluginDefVersion > oLatestMipPluginDefVersion )
                    {
                        s_PluginDefDir = dir;
                        s_oPluginDef = oPluginDef;
                        oLatestMipPluginDefVersion = oMipPluginDefVersion;
                    } // if
                } // else
            } // foreach
        } // ReadJsonConfig

        /// <summary>
        /// Needs Definition to be loaded, because its Type picks the folder the named profile is
        /// read from.
        /// </summary>
        private static PluginDefinition ReadJsonConfig( string connProfileName )
        {
            PluginDefinition oPluginDef = null;


            if ( String.IsNullOrWhiteSpace( connProfileName ) )
            {
                Logger.Error( "ACMSPluginSettings.ReadJsonConfig( connProfileName ) - The connection profile name must not be null or blank." );

                return ( oPluginDef );
            } // if

            if ( s_oPluginDef == null )
            {
                Logger.Error( "ACMSPluginSettings.ReadJsonConfig( connProfileName ) - Null plugin definition." );

                return ( oPluginDef );
            } // if

            // For Type "X" and the name "Z", this reads PROFILES_ROOT_DIR\X\Z, a sibling of the
            // selected profile.
            string pluginDir = Path.Combine( Constants.PROFILES_ROOT_DIR, s_oPluginDef.Type, connProfileName );
            oPluginDef = ReadJsonConfigSettings( pluginDir );

            if ( oPluginDef == null )
            {
                Logger.Error( "ACMSPluginSettings.ReadJsonConfig( connProfileName ) - Null plugin definition for dir = \"{0}\".", pluginDir );
            } // if

            return ( oPluginDef );
        } // ReadJsonConfig

        private static void WriteJsonConfig( string pluginDir, PluginDefinition pluginDef )
        {
            // A blank directory or a null definition is logged, and nothing is written.
            if ( String.IsNullOrWhiteSpace( pluginDir ) || ( null == pluginDef ) )
            {
                Logger.Error( "ACMSPluginSettings.ReadJsonConfig() - Invalid args. PluginDir = \"{0}\", pluginDef = {1}.", pluginDir, pluginDef );

                return;
            } // if

            // The temporary file is this path plus ".tmp". FileMode.Create below truncates any
            // such file left by an earlier failed save.
            string strConfigFile = Path.Combine( pluginDir, ConfigFileName );

            try
            {
                // Written to a temporary file that then replaces the config, so a serialization or
                // write failure leaves the old config whole; the failure reaches the caller.
                using ( System.IO.FileStream fs = File.Open( strConfigFile + ".tmp", System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read ) )
                {
                    using ( System.IO.StreamWriter sw = new System.IO.StreamWriter( fs ) )
                    {
                        // Uses the two-property shape ReadJsonConfigSettings expects: "Version"
                        // holds SettingsVersion and "PluginDefinition" holds the definition.
                        var jobj = JObject.FromObject( new { Version = SettingsVersion.ToString( ), PluginDefinition = pluginDef }, JsonSerializer.Create( new JsonSerializerSettings( ) { SerializeComments = true, UseEncryptionAttribute = true } ) );
                        sw.WriteLine( jobj.ToString( Formatting.Indented ) );
                        
                        // Closing flushes and releases the temporary file before
                        // ReplaceWithWritten moves it into place. The outer using then disposes a
                        // stream that is already closed.
                        sw.Close( );
                    } // using
                } // using

                ReplaceWithWritten( strConfigFile + ".tmp", strConfigFile );
            }
            catch ( Exception fnEx )
            {
                Logger.Error( fnEx, "Error in WriteJsonConfig" );

                throw;
            } // catch
        } // WriteJsonConfig

        /// <summary>
        /// Puts a fully written temporary file in the place of a settings or cache file, so a
        /// failed write leaves the old file whole.
        /// </summary>
        internal static void ReplaceWithWritten( string strTempFile, string strFile )
        {
            // File.Replace needs an existing destination, so the first save falls back to
            // File.Move.
            if ( File.Exists( strFile ) )
            {
                // The backup name is null, so no copy of the old file is kept.
                File.Replace( strTempFile, strFile, null );
            }
            else
            {
                File.Move( strTempFile, strFile );
            } // else
        } // ReplaceWithWritten

        /// <summary>
        /// The selected definition, shared by all static members. It stays null until a profile
        /// loads.
        /// </summary>
        private static PluginDefinition s_oPluginDef;

        private static string s_PluginDefDir;
    }
}
