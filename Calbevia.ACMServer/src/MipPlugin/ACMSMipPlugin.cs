/*
 * Wraps one plugin hosted by an ACMServer as a VideoOS access-control plugin (ACPlugin). Name,
 * version, categories and property definitions come from an ACMSPlugin record. That record is
 * fetched through m_client and kept in _plugin, and a JSON cache in the plugin definition
 * directory is used when the server returns nothing; icons have their own JSON cache.
 * ValidateProperties and the string overload of GenerateAccessControlSystem do not use m_client:
 * they build a client from a named connection profile. Server calls are made synchronously
 * (.Result, .Wait, GetAwaiter().GetResult()) and mostly run inside ExceptionHelper.TryCatch with a
 * logging label.
 */
using Calbevia.ACMServer.Client;
using Calbevia.ACMServer.MipPlugin.Helpers;
using Calbevia.ACMServer.MipPlugin.Settings;
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Extensions;
using Calbevia.DotNet.Logging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using VideoOS.Platform.AccessControl.Plugin;

namespace Calbevia.ACMServer.MipPlugin
{
    public class ACMSMipPlugin : ACPlugin
    {

        /// <summary>
        /// Client built from the default definition in the constructor. Metadata, icon, Init and
        /// Close calls go through it.
        /// </summary>
        private ACMServerClient m_client;

        /// <summary>
        /// Set only after a successful server fetch. A record read from the cache file is returned
        /// but not stored here, so every GetPlugin call tries the server again until one fetch
        /// succeeds.
        /// </summary>
        private ACMSPlugin _plugin;
        /// <summary>
        /// Server-side plugin id, exposed as AcmSvrId. The host-facing Id is mapped from it.
        /// </summary>
        private Guid _pluginId;
        /// <summary>
        /// When it is not blank, the parameterless GenerateAccessControlSystem uses it once and
        /// then clears it.
        /// </summary>
        private string m_ConnProfileName;

        /// <summary>
        /// Lookup order is the _plugin cache, then the server, then the cache file. A server hit
        /// also writes the fresh record into the cache file. If no source yields the id, this
        /// throws, so callers such as Name and Version throw too.
        /// </summary>
        private ACMSPlugin GetPlugin()
        {
            ACMSPlugin plugin = _plugin;

            if (plugin == null)
            {
                    ExceptionHelper.TryCatch(Logger, "ACMSMipPlugin ctor", () =>
                    {
                        plugin = m_client.PluginGetById(_pluginId).Result;
                    });

                    if (plugin != null)
                    {
                        _plugin = plugin; 


                        // We ware able to contact ACMS.  Update plugin cache file
                        ExceptionHelper.TryCatch(Logger, "ACMSPluginCache Read/Write", () =>
                        {
                            var lstDefPlguins = ACMSPluginCache.ReadJsonPluginCache(ACMSPluginSettings.PluginDefDir);

                            lstDefPlguins = lstDefPlguins ?? new List<ACMSPlugin>();
                            // Only the first entry with this id is replaced, in place, so the
                            // order of the other entries is kept and repeat fetches do not add
                            // duplicates.
                            var plg = lstDefPlguins.Where(p => p.Id == _pluginId).FirstOrDefault();

                            if (plg != null)
                            {
                                var pos = lstDefPlguins.IndexOf(plg);  
                                lstDefPlguins[pos] = plugin;
                            }
                            else
                            {
                                lstDefPlguins.Add(plugin);  
                            }

                            ACMSPluginCache.WriteJsonPluginCache(ACMSPluginSettings.PluginDefDir, lstDefPlguins);
                        });
                    }
                    else
                    {
                        // We were not able to contact ACMS.  Try reading from the plugin cache file
                        ExceptionHelper.TryCatch(Logger, "ACMSPluginCache Read", () =>
                        {
                            var lstDefPlguins = ACMSPluginCache.ReadJsonPluginCache(ACMSPluginSettings.PluginDefDir);

                            lstDefPlguins = lstDefPlguins ?? new List<ACMSPlugin>();
                            plugin = lstDefPlguins.Where(p => p.Id == _pluginId).FirstOrDefault();
                        });
                    }
        
                // The throw is outside any TryCatch. Because the constructor calls this method,
                // constructing the plugin fails when neither the server nor the cache knows the
                // id.
                if (plugin == null)
                        throw new ApplicationException($"Could not retreive plugin by id '{_pluginId}'. Is ACMServer started?");
            }

            return plugin;
        }

        public ACMSMipPlugin(Guid pluginId)
        {
            Logger.Info($"ACMServerMipPlugin Ctor PluginId:{pluginId}");

            _pluginId = pluginId;
            m_client = Utils.CreateACMServerClient(ACMSPluginSettings.Definition, false);

            // Called for its side effects: it fills _plugin, refreshes the cache file, and fails
            // construction early for an unknown id.
            GetPlugin();
        }


        /// <summary>
        /// Differs from AcmSvrId: the host sees the id produced by GetOldPluginId, while server
        /// calls use AcmSvrId.
        /// </summary>
        public override Guid Id => ACMSPluginSettings.GetOldPluginId(AcmSvrId);

        public Guid AcmSvrId => _pluginId;

        public override string Name => GetPlugin().Name;

        /// <summary>
        /// Version.Parse throws on a version string that is not in numeric
        /// major.minor[.build[.revision]] form.
        /// </summary>
        public override Version Version => Version.Parse(GetPlugin().Version);

        public override string VersionText => GetPlugin().Version;

        /// <summary>
        /// Fetches "app.ico" from the server on every read, with no caching. Returns null if the
        /// fetch produced no Icon. Otherwise the Icon is disposed once it has been converted to a
        /// Bitmap.
        /// </summary>
        public override Image Icon
        {
            get
            {
                Icon ico = null;

                Logger.Info($"Icon Property get");

                ExceptionHelper.TryCatch(Logger, $"Icon Property: ACMServer PluginGetIconById", () =>
                {
                    using (Stream stream = m_client.PluginGetIconById(AcmSvrId, "app.ico").Result)
                        ico = new Icon(stream);
                });

                if (ico == null)
                    return null;

                using (ico)
                    return ico.ToBitmap();
            }
        }


        /// <summary>
        /// Passes the server id through to the server. A failure is handed to TryCatch, not thrown
        /// from here.
        /// </summary>
        public override void Init()
        {
            Logger.Info($"Init Method");

            ExceptionHelper.TryCatch(Logger, $"ACMServer Init", () =>
            {
                m_client.PluginInit(AcmSvrId).Wait();
            });
        }


        /// <summary>
        /// Uses the id of the cached record, so a plugin whose record never came from the server
        /// sends no close call.
        /// </summary>
        public override void Close()
        {
            Logger.Info($"Close Method");

            ExceptionHelper.TryCatch(Logger, $"ACMServer Close", () =>
            {
                if (_plugin != null)
                {
                    m_client.PluginClose(_plugin.Id).Wait();
                }
            });
        }

        /// <summary>
        /// lstIcons is created only after PluginGetIcons returns. A null list afterwards means that
        /// request did not complete, and the icon cache file is read instead. A non-null list
        /// overwrites the cache even if some single icons failed and were left out.
        /// </summary>
        public override IEnumerable<ACIconInfo> GetIcons()
        {
            Logger.Info($"GetIcons Method");

            List<ACIconInfo> lstIcons = null;

            ExceptionHelper.TryCatch(Logger, $"GetIcons: ACMServer->PluginGetIcons", () =>
            {
                var iconKeys = m_client.PluginGetIcons(AcmSvrId).Result;

                lstIcons = new List<ACIconInfo>();

                if (iconKeys != null)
                {
                    foreach (var iconKey in iconKeys)
                    {
                        Bitmap ico = null;

                        // "app.ico" is matched case-insensitively and skipped here because the
                        // Icon property serves it.
                        if (string.Compare(iconKey.Key, "app.ico", StringComparison.InvariantCultureIgnoreCase) != 0)
                        {
                            ExceptionHelper.TryCatch(Logger, $"GetIcons: ACMServer PluginGetIconById", () =>
                            {
                                ico = new Bitmap(m_client.PluginGetIconById(AcmSvrId, iconKey.Key).Result);
                            });

                            if (ico != null)
                                lstIcons.Add(new ACIconInfo (iconKey.Key, ico));
                        }
                    }
                }
            });

            if (lstIcons == null)
            {
                lstIcons = ACMSPluginCache.ReadJsonIconCache(ACMSPluginSettings.PluginDefDir);
            }
            else
            {
                ACMSPluginCache.WriteJsonIconCache(ACMSPluginSettings.PluginDefDir, lstIcons);
            }

            return lstIcons ?? new List<ACIconInfo>();
        }

        public override IEnumerable<ACCategoryInfo> GetCategories()
        {
            Logger.Info($"GetCategories Method");

            IEnumerable<ACCategoryInfo> acCategories = Enumerable.Empty<ACCategoryInfo>();

            ExceptionHelper.TryCatch(Logger, $"GetCategories: ACMServer Plugin.Categories", () =>
            {
                var plugin = GetPlugin();

                // Null categories, and categories whose ToAC gives null, are dropped. Select and
                // Where are deferred, so ToAC runs when the host enumerates the result, outside
                // this TryCatch.
                acCategories = plugin.Categories != null ? plugin.Categories.Select(c => c?.ToAC()).Where(c => c != null) : Enumerable.Empty<ACCategoryInfo>();
            });

            return acCategories;
        }

        public override IEnumerable<ACPropertyDefinition> GetPropertyDefinitions()
        {
            Logger.Info($"GetPropertyDefinitions Method");

            IEnumerable<ACPropertyDefinition> acProperties = Enumerable.Empty<ACPropertyDefinition>();

            ExceptionHelper.TryCatch(Logger, $"GetPropertyDefinitions: ACMServer Plugin.PropertyDefinitions", () =>
            {
                var plugin = GetPlugin();

                // Same filtering and deferred evaluation as GetCategories.
                acProperties = plugin.PropertyDefinitions != null ? plugin.PropertyDefinitions.Select(p => p?.ToAC()).Where(p => p != null) : Enumerable.Empty<ACPropertyDefinition>();
            });

            return acProperties;
        }

        /// <summary>
        /// The profile name is read from the property whose key matches CONN_PROFILE_PROP_NAME,
        /// ignoring case. The profile's settings are loaded from PROFILES_ROOT_DIR/&lt;definition
        /// Type&gt;/&lt;name&gt;. If they load, the server validates the properties through a
        /// client for that profile. Otherwise the result names the profile property and lists the
        /// profile folders that exist. Any exception becomes a result with a null key and the
        /// flattened message.
        /// </summary>
        public override ACPropertyValidationResult ValidateProperties(IEnumerable<ACProperty> properties)
        {
            Logger.Info($"ValidateProperties Method");

            ACMSPropertyValidationResult result = null;

            try
            {
                PluginDefinition def = null;

                string strConnProfileName = properties?.Where(p => string.Equals(p.Key, Constants.CONN_PROFILE_PROP_NAME, StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Value;
                    
                // Do we have an existing connection profile? 
                if (!string.IsNullOrEmpty(strConnProfileName))
                {
                    var strConnProfDir = Path.Combine(Constants.PROFILES_ROOT_DIR, ACMSPluginSettings.Definition.Type, strConnProfileName);
                    
                    if (Directory.Exists(strConnProfDir))
                        def = ACMSPluginSettings.ReadJsonConfigSettings(strConnProfDir);
                }

                // def is still null when the name is blank, the folder is missing, or the settings
                // file yields nothing. All three cases produce the same error.
                if (def != null)
                {
                    ACMServerClient client = Utils.CreateACMServerClient(def, false);

                    result = client.PluginPostValidateProperties(AcmSvrId, properties.ToACMS()).GetAwaiter().GetResult();
                }
                else
                {
                    var availableConectionProfileNames = Enumerable.Empty<string>();

                    try
                    {
                        var strConnProfilesDir = Path.Combine(Constants.PROFILES_ROOT_DIR, ACMSPluginSettings.Definition.Type);

                        if (Directory.Exists(strConnProfilesDir))
                            availableConectionProfileNames = Directory.EnumerateDirectories(strConnProfilesDir, "*", SearchOption.TopDirectoryOnly).Select(p => new DirectoryInfo(p).Name);
                    }
                    catch { }

                    var strErrMsg = "Connection Profile '" + strConnProfileName + "' doesn't exist. Please specify a connection profile from the list below:" +
                                    Environment.NewLine +
                                    string.Join(Environment.NewLine, availableConectionProfileNames.Select(i => "• " + i));

                    Logger.Error($"ACMSMipPlugin.ValidateProperties() - " + strErrMsg);

                    result = new ACMSPropertyValidationResult(Constants.CONN_PROFILE_PROP_NAME, strErrMsg);
                }
            }
            catch (Exception ex)
            {
                result = new ACMSPropertyValidationResult(null, ex.FlattenMessage());
                Logger.Error(ex, "ACMSMipPlugin.ValidateProperties()");
            }

            // Guards against a null result, such as a null reply from the server, by reporting a
            // failed validation.
            result = result ?? new ACMSPropertyValidationResult { ValidatedOk = false };

            var acresult = result.ToAC();

            if (Logger.IsTraceEnabled)
                Logger.Trace("ValidateProperties results={0}", acresult.ToPrint());

            return acresult;
        }

        /// <summary>
        /// With a pending profile name, delegates to the string overload. Otherwise returns a
        /// system with an empty key and no client that carries only this plugin's server id and
        /// name.
        /// </summary>
        public override ACSystem GenerateAccessControlSystem()
        {
            ACSystem sys = null;

            Logger.Info($"GenerateAccessControlSystem Method");

            if (!string.IsNullOrWhiteSpace(m_ConnProfileName))
            {
                sys = GenerateAccessControlSystem(m_ConnProfileName);
                m_ConnProfileName = null;
            }
            else
            {
                ExceptionHelper.TryCatch(Logger, $"GenerateAccessControlSystem", () =>
                {
                    sys = new ACMSMipSystem(Guid.Empty, null, null, AcmSvrId, Name);
                });
            }

            return sys;
        }

        /// <summary>
        /// Returns null for a blank name or a profile with no definition. The system key is
        /// computed locally, and the server is asked to create a system under it. A different id
        /// from the server is only logged. The system is always built with the local key and a
        /// client for this profile.
        /// </summary>
        public ACSystem GenerateAccessControlSystem(string connProfileName)
        {
            ACSystem sys = null;

            ExceptionHelper.TryCatch(Logger, "GenerateAccessControlSystem( string )", () =>
            {
                Logger.Info("GenerateAccessControlSystem( string ) Method");

                if(string.IsNullOrWhiteSpace(connProfileName))
                {
                    Logger.Error("ERROR: GenerateAccessControlSystem( string ): Invalid connection profile name.");
                    return;
                }

                PluginDefinition oPlgDef = ACMSPluginSettings.Load(connProfileName);

                if (oPlgDef == null)
                {
                    Logger.Error("ERROR: GenerateAccessControlSystem( string ): Failed to get plugin definition for connection profile name = {0}.", connProfileName);
                    return;
                }

                ACMServerClient oACMSClient = Utils.CreateACMServerClient(oPlgDef, true);

                Guid gdSystemKey = ComputeSystemKey(Name, connProfileName);

                ExceptionHelper.TryCatch(Logger, "GenerateAccessControlSystem -> SystemCreate", () =>
                {
                    Guid oserverCalculatedGd = oACMSClient.SystemCreate(AcmSvrId, gdSystemKey).Result;

                    if (gdSystemKey != oserverCalculatedGd)
                        Logger.Error("ERROR: GenerateAccessControlSystem( string ): System id doesn't match system created...");

                    Logger.Info("ACMSMipPlugin.GenerateAccessControlSystem( string ) - Using system id = \"{0}\" for connection profile name = \"{1}\".", gdSystemKey.ToString(), connProfileName);
                });

                sys = new ACMSMipSystem(gdSystemKey, oACMSClient, connProfileName, Guid.Empty, null);
            });

            return sys;
        }

        /// <summary>
        /// Both names are upper-cased, so "Doors"/"site1" and "DOORS"/"SITE1" map to the same key.
        /// The same inputs always give the same id. A blank input returns Guid.Empty.
        /// </summary>
        public static Guid ComputeSystemKey(string pluginName, string connProfileName)
        {
            if (string.IsNullOrWhiteSpace(pluginName))
            {
                Logger.Error("ERROR: ComputeSystemKey(): Invalid plugin name.");
                return Guid.Empty;
            }

            if (string.IsNullOrWhiteSpace(connProfileName))
            {
                Logger.Error("ERROR: ComputeSystemKey(): Invalid connection profile name.");
                return Guid.Empty;
            }

            return ACMSPluginDefinition.ComputeUniqueId("System", pluginName.ToUpper(), connProfileName.ToUpper());
        }

        private static ILog Logger { get; } = LogManager.GetLogger(typeof(ACMSMipPlugin));

    }
}
