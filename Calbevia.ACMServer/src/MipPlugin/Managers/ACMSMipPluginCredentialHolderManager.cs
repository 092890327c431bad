/*
 * Adapts the server client's credential-holder calls to the platform's ACCredentialHolderManager.
 * It fetches single holders together with their pictures, runs searches, and passes change and
 * invalidation events from the client on to the base class. Init is meant to be called after
 * construction to read the system's image-override and search flags. Until it succeeds, image
 * override is false and search is reported as supported. Each public and event method blocks on
 * the client's tasks through .Result, and logs failures instead of rethrowing them, so a failed
 * call returns null.
 */
using Calbevia.ACMServer.MipPlugin.Helpers;
using Calbevia.ACMServer.Plugins;
using NLog;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using VideoOS.Platform;
using VideoOS.Platform.AccessControl.Plugin;

namespace Calbevia.ACMServer.MipPlugin.Managers
{
    public class ACMSMipPluginCredentialHolderManager : ACCredentialHolderManager
    {
        #region Fields

        private ISystem _system;
        /// <summary>
        /// Stays false until Init reads the system; it is reported through
        /// CredentialHolderImageOverrideEnabled.
        /// </summary>
        private bool m_fCredentialHolderImageOverrideEnabled;
        /// <summary>
        /// Starts as true, so search is still reported as supported if Init fails or is never
        /// called.
        /// </summary>
        private bool m_fCredentialHolderSearchSupported = true;
        private static Logger s_oLogger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The logger named "logMIPSDK" is used here only to trace calls into the base class's Fire
        /// methods, keeping those crossings apart from ordinary logging.
        /// </summary>
        private static Logger s_BoundaryLogger = LogManager.GetLogger("logMIPSDK");

        #endregion

        #region Properties

        private static Logger Logger => s_oLogger;

        private static Logger BoundaryLogger => s_BoundaryLogger;

        public override bool CredentialHolderImageOverrideEnabled
        {
            get { return m_fCredentialHolderImageOverrideEnabled; }
        }

        public override bool CredentialHolderSearchSupported
        {
            get { return m_fCredentialHolderSearchSupported; }
        }

        #endregion

        #region Methods

        internal ACMSMipPluginCredentialHolderManager(ISystem system)
        {
            _system = system;
        }

        internal void Init()
        {
            try
            {
                // .Result blocks until the server answers. A faulted task throws an
                // AggregateException, which the catch below logs, leaving both flags at their
                // defaults.
                var sys = _system.Client.SystemGetById(_system.Id).Result;
                m_fCredentialHolderImageOverrideEnabled = sys.CredentialHolderImageOverrideEnabled;
                m_fCredentialHolderSearchSupported = sys.CredentialHolderSearchSupported;
                Logger.Info($"System Init - System: { sys.Id}, Search Supported: { m_fCredentialHolderSearchSupported}, Image Override: { CredentialHolderImageOverrideEnabled}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ERROR: ACMSMipPluginCredentialHolderManager Ctor: Getting ACMServer system info failed for {0}", _system.Id);
            }
        }

        #region GetCredentialHolder

        /// <summary>
        /// Returns null when the server has no such holder or any call fails. Exceptions are
        /// logged, not thrown.
        /// </summary>
        public override ACCredentialHolder GetCredentialHolder(string credentialHolderId)
        {
            ACCredentialHolder ch = null;

            try
            {
                Logger.Info("GetCredentialHolder Method {0}", credentialHolderId);
                // The using block wraps the fetch and conversion, so the callback can log how long
                // they took.
                using (Calbevia.DotNet.Timers.ScopedStopwatch.Start(sw =>
                {
                    Logger.Info("GetCredentialHolder Method: Obtained credentialholder {0} in {1}", credentialHolderId, sw.Elapsed);
                }))
                {
                    var ach = _system.Client
                                     .SystemGetCredentialHolder(_system.Id, credentialHolderId)
                                     .Result;

                    if (ach != null)
                    {
                        // With a picture key, the key-based loader is passed as a delegate, so
                        // ToAC decides whether and when to call it. Without a key, the image is
                        // fetched by holder id at once and passed in as a ready Image.
                        if (ach.PictureKey != null)
                        {
                            ch = ach?.ToAC(GetImageWithImageKey);
                        }
                        else
                        {
                            ch = ach.ToAC(GetImageWithCredentialHolderId(ach.Id));
                        }
                    }
                }
            }
            catch (AggregateException aex)
            {
                Logger.Error(aex, "ERROR: GetCredentialHolder");

                // aexIndex is incremented inside the log call, so aexIndex - 1 in the inner loop
                // names the current outer exception. For example, the second inner exception is
                // logged as #1, and its causes as "#1 Inner #0", "#1 Inner #1".
                int aexIndex = 0;
                foreach (var ex in aex.InnerExceptions)
                {
                    Logger.Error(ex, "ERROR: GetCredentialHolder Aggregate Exception #{0}", aexIndex++);

                    // Follows each InnerException chain to its end, so nested causes are logged
                    // too.
                    var iex = ex.InnerException;
                    int iexIndex = 0;

                    while (iex != null)
                    {
                        Logger.Error(iex, "ERROR: GetCredentialHolder Aggregate Exception #{0} Inner #{1}", (aexIndex - 1), iexIndex++);

                        iex = iex.InnerException;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ERROR: GetCredentialHolder");
            }

            return ch;
        }

        /// <summary>
        /// Any failure yields null, whether the request fails, the task faults or the stream is not
        /// a readable image. The holder is then still returned, just without a picture.
        /// </summary>
        private Image GetImageWithImageKey(string key)
        {
            Image img = null;

            try
            {
                img = Image.FromStream(_system.Client.SystemGetCredentialHolderImage(_system.Id, key).Result);
            }
            catch { }

            return img;
        }

        private Image GetImageWithCredentialHolderId(string credentialHolderId)
        {
            Image img = null;

            try
            {
                img = Image.FromStream(_system.Client.SystemGetImageForCredentialHolder(_system.Id, credentialHolderId).Result);
            }
            catch { }

            return img;
        }

        #endregion

        #region SearchCredentialHolders

        /// <summary>
        /// searchString and searchLimit go to the server filter unchanged. On any failure the
        /// default, null, is returned after logging.
        /// </summary>
        public override ACCredentialHolderSearchResults SearchCredentialHolders(string searchString, int searchLimit)
        {
            ACCredentialHolderSearchResults srchResults = default(ACCredentialHolderSearchResults);
            try
            {
                Logger.Info("SearchCredentialHolders Method {0} {1}", searchString, searchLimit);
                // The lambda captures srchResults, not a copy, so it logs the count assigned
                // inside the block by the time it runs; a null result is logged as 0.
                using (Calbevia.DotNet.Timers.ScopedStopwatch.Start(sw =>
                {
                    Logger.Info("SearchCredentialHolders Method: Obtained {0} results in {1} ",
                                 srchResults?.SearchResults?.Count() ?? 0,
                                 sw?.Elapsed ?? TimeSpan.Zero);
                }))
                {
                    var ach = _system.Client
                        .SystemPostSearchCredentialHolders(_system.Id, new ACMSSearchCredentialHoldersFilter
                        {
                            SearchString = searchString,
                            SearchLimit = searchLimit
                        })
                        .Result;

                    srchResults = ach.ToAC();
                }
                // Checking IsTraceEnabled first avoids building the ToPrint text when trace output
                // is off.
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace("SearchCredentialHolders Method Results:\r\n{0}", srchResults?.ToPrint());
                }
            }
            catch (AggregateException aex)
            {
                Logger.Error(aex, "ERROR: SearchCredentialHolders");

                int aexIndex = 0;
                foreach (var ex in aex.InnerExceptions)
                {
                    Logger.Error(ex, "ERROR: SearchCredentialHolders Aggregate Exception #{0}", aexIndex++);

                    var iex = ex.InnerException;
                    int iexIndex = 0;
                    while (iex != null)
                    {
                        Logger.Error(iex, "ERROR: SearchCredentialHolders Aggregate Exception #{0} Inner #{1}", (aexIndex - 1), iexIndex++);

                        iex = iex.InnerException;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ERROR: SearchCredentialHolders");
            }

            return srchResults;
        }

        #endregion

        #region Event detection

        /// <summary>
        /// Converts each changed holder, loading pictures by key, and fires the batch through the
        /// base class. Errors are logged, not rethrown.
        /// </summary>
        internal void Client_OnCredentialHoldersChanged(object sender, ACMSCredentialHoldersChangedEventArgs e)
        {
            try
            {
                Logger.Info("OnCredentialHoldersChanged Method: Firing {0} credentialholder changes", e.CredentialHolders.Count());

                // Select is deferred, so ToAC and the picture downloads run each time x is
                // enumerated, including the two Count() calls in the trace below, not once up
                // front.
                var x = e.CredentialHolders.Select(c =>
                {
                    return c.ToAC(id =>
                    {
                        // A blank or whitespace key means the holder has no picture, so the server
                        // is not called.
                        if (string.IsNullOrWhiteSpace(id))
                        {
                            return null;
                        }
                        else
                        {
                            try
                            {
                                return Image.FromStream(_system.Client.SystemGetCredentialHolderImage(_system.Id, id).Result);
                            }
                            catch (Exception ex)
                            {
                                // A picture that fails to load is logged and becomes null, so the
                                // other holders in the batch are still fired.
                                Logger.Error(ex, "ERROR: SearchCredentialHolders() - Trying to convert image stream to image.");
                                return null;
                            }
                        }
                    });
                });

                BoundaryLogger.Trace("ACCredentialHolderManager.FireCredentialHoldersChanged: {0} credential holder{1}", x.Count(), (x.Count() == 1 ? "" : "s"));
                base.FireCredentialHoldersChanged(x);
                BoundaryLogger.Trace("ACCredentialHolderManager.FireCredentialHoldersChanged: complete");
            }
            catch (AggregateException aex)
            {
                Logger.Error(aex, "ERROR: OnCredentialHoldersChanged");

                int aexIndex = 0;
                foreach (var ex in aex.InnerExceptions)
                {
                    Logger.Error(ex, "ERROR: OnCredentialHoldersChanged Aggregate Exception #{0}", aexIndex++);

                    var iex = ex.InnerException;
                    int iexIndex = 0;
                    while (iex != null)
                    {
                        Logger.Error(iex, "ERROR: OnCredentialHoldersChanged Aggregate Exception #{0} Inner #{1}", (aexIndex - 1), iexIndex++);

                        iex = iex.InnerException;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ERROR: Client_OnCredentialHoldersChanged");
            }
        }

        /// <summary>
        /// Forwards the invalidated ids to the base class unchanged. A null id list is counted as 0
        /// in the logs.
        /// </summary>
        internal void Client_OnCredentialHoldersInvalidated(object sender, ACMSCredentialHoldersInvalidatedEventArgs e)
        {
            try
            {
                var count = e.CredentialHolderIds?.Count();
                Logger.Info("Client_OnCredentialHoldersInvalidated Method: Firing {0} credentialholder invalidated", count ?? 0);

                // The suffix yields "1 credential holder" but "3 credential holders", and "0
                // credential holders" when the list is null.
                BoundaryLogger.Trace("ACCredentialHolderManager.FireCredentialHoldersInvalidated: {0} credential holder{1}", (count ?? 0), (count ?? 0) == 1 ? "" : "s");

                base.FireCredentialHoldersInvalidated(e.CredentialHolderIds);
                BoundaryLogger.Trace("ACCredentialHolderManager.FireCredentialHoldersInvalidated: complete");
            }
            catch (AggregateException aex)
            {
                Logger.Error(aex, "ERROR: OnCredentialHoldersInvalidated");

                int aexIndex = 0;
                foreach (var ex in aex.InnerExceptions)
                {
                    Logger.Error(ex, "ERROR: OnCredentialHoldersInvalidated Aggregate Exception #{0}", aexIndex++);

                    var iex = ex.InnerException;
                    int iexIndex = 0;
                    while (iex != null)
                    {
                        Logger.Error(iex, "ERROR: OnCredentialHoldersInvalidated Aggregate Exception #{0} Inner #{1}", (aexIndex - 1), iexIndex++);

                        iex = iex.InnerException;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ERROR: Client_OnCredentialHoldersInvalidated");
            }
        }

        #endregion

        #endregion
    }
}
