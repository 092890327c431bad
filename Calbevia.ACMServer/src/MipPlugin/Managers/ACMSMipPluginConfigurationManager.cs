/*
 * Connects the MIP access-control configuration manager to the ACM server client for one system.
 * Calls from MIP go to the client synchronously, and every failure is logged and swallowed: apply,
 * start and cancel of fetches, and enable or disable of instances and event types. Fetch results
 * come back through the two Client_On handlers. These drop events for other systems, log
 * summaries, convert the event data and raise the base class notifications on a thread-pool task.
 * CurrentConfiguration keeps the last applied configuration, and InvalidateConfiguration lets code
 * outside this class raise a per-user configuration change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Calbevia.ACMServer.Client;
using Calbevia.ACMServer.Plugins;
using Calbevia.ACMServer.MipPlugin.Settings;

using NLog;
using VideoOS.Platform.AccessControl.Plugin;

namespace Calbevia.ACMServer.MipPlugin.Managers
{
    public class ACMSMipPluginConfigurationManager : ACConfigurationManager
    {
        /// <summary>
        /// Receives the system whose Id and Client every call uses, and the configuration to report
        /// until ApplyConfiguration replaces it.
        /// </summary>
        internal ACMSMipPluginConfigurationManager( ISystem system, ACConfiguration configuration )
        {
            Logger.Info( "ACMSPluginConfigurationManager Ctor" );

            this.System = system;
            this.CurrentConfiguration = configuration;
        } // Ctor

        /// <summary>
        /// Handles the client's fetch-status event. Nothing in this class subscribes it, so the
        /// subscription is made by its owner.
        /// </summary>
        internal void Client_OnFetchConfigurationStatusChanged( object sender, ACMSFetchConfigurationStatusChangedEventArgs e )
        {
            try
            {
                // Events for any other system are logged and ignored, so this manager never raises
                // another system's results.
                if ( e.SystemId != System.Id )
                {
                    Logger.Error( "ERROR: OnFetchConfigurationStatusChanged: Expected System Id:{0} Got:{1}", e.SystemId, System.Id );

                    return;
                } // if

                // Counts and fetch time are logged only when the event carries a configuration.
                // The rest of the handler runs either way.
                if ( null != e.Configuration )
                {
                    Logger.Info( "OnFetchConfigurationStatusChanged Method Id:{0} Received ACMSConfiguration: {{Commands: {1}, Events: {2}, States: {3}, Units: {4}, UnitTypes: {5}}}",
                                 e.SystemId,
                                 e.Configuration.CommandTypes.Count( ), e.Configuration.EventTypes.Count( ), e.Configuration.StateTypes.Count( ), e.Configuration.Units.Count( ), e.Configuration.UnitTypes.Count( ) );

                    // RequestStart is subtracted from DateTime.UtcNow, so the printed fetch time
                    // is only right when RequestStart is a UTC time.
                    Logger.Info( String.Format( "OnFetchConfigurationStatusChanged Method Id:{0} Configuration fetch took {1}", e.SystemId, DateTime.UtcNow - e.Configuration.RequestStart ) );
                } // if

                // ToPrint is evaluated as an argument before Trace is called, so the guard keeps
                // the full dump from being built when trace logging is off.
                if ( Logger.IsTraceEnabled )
                {
                    Logger.Trace( "OnFetchConfigurationStatusChanged Method Id:{0} Received ACMSConfiguration:\r\n{1}", e.SystemId, e.ToPrint( ) );
                } // if

                // The conversion runs on the calling thread, so a conversion failure reaches the
                // outer catch instead of being lost inside the task.
                var args = e.ToAC( );

                // The base-class notification is raised on a thread-pool task, so this handler
                // returns without waiting for subscribers. The task is never awaited, so its own
                // try/catch is the only place its exceptions are seen.
                Task.Factory.StartNew( () =>
                {
                    try
                    {
                        BoundaryLogger.Trace( "ACConfigurationManager.FireFetchConfigurationStatusChanged" );

                        FireFetchConfigurationStatusChanged( args );

                        BoundaryLogger.Trace( "ACConfigurationManager.FireFetchConfigurationStatusChanged: complete" );
                    }
                    catch ( Exception ex )
                    {
                        Logger.Error( ex, "ERROR: FireFetchConfigurationStatusChanged" );
                    } // catch
                } );
            }
            catch ( Exception ex )
            {
                Logger.Error( ex, "ERROR: OnFetchConfigurationStatusChanged" );
            } // catch
        } // OnFetchConfigurationStatusChanged

        /// <summary>
        /// Same flow as the handler above, for per-user configuration fetches, and it raises the
        /// personalized notification instead.
        /// </summary>
        internal void Client_OnFetchPersonalizedConfigurationStatusChanged( object sender, ACMSFetchPersonalizedConfigurationStatusChangedEventArgs e )
        {
            try
            {
                if ( e.SystemId != System.Id )
                {
                    Logger.Error( "ERROR: OnFetchPersonalizedConfigurationStatusChanged: Expected System Id:{0} Got:{1}", e.SystemId, System.Id );

                    return;
                } // if

                if ( null != e.Configuration )
                {
                    Logger.Info( "OnFetchPersonalizedConfigurationStatusChanged Method Id:{0} Received ACMSConfiguration: {{Commands: {1}, Events: {2}, States: {3}, Units: {4}, UnitTypes: {5}}}",
                                 e.SystemId,
                                 e.Configuration.CommandTypes.Count( ), e.Configuration.EventTypes.Count( ), e.Configuration.StateTypes.Count( ), e.Configuration.Units.Count( ), e.Configuration.UnitTypes.Count( ) );

                    Logger.Info( String.Format( "OnFetchPersonalizedConfigurationStatusChanged Method Id:{0} Personalized configuration fetch took {1}", e.SystemId, DateTime.UtcNow - e.Configuration.RequestStart ) );
                } // if

                if ( Logger.IsTraceEnabled )
                {
                    Logger.Trace( "OnFetchPersonalizedConfigurationStatusChanged Method Id:{0} Received ACMSConfiguration:\r\n{1}", e.SystemId, e.ToPrint( ) );
                } // if

                var args = e.ToAC( );

                Task.Factory.StartNew( () =>
                {
                    try
                    {
                        BoundaryLogger.Trace( "ACConfigurationManager.FireFetchPersonalizedConfigurationStatusChanged" );

                        FireFetchPersonalizedConfigurationStatusChanged( args );

                        BoundaryLogger.Trace( "ACConfigurationManager.FireFetchPersonalizedConfigurationStatusChanged: complete" );
                    }
                    catch ( Exception ex )
                    {
                        Logger.Error( ex, "ERROR: OnFetchPersonalizedConfigurationStatusChanged" );
                    } // catch
                } );
            }
            catch ( Exception ex )
            {
                Logger.Error( ex, "ERROR: OnFetchPersonalizedConfigurationStatusChanged" );
            } // catch
        } // OnFetchPersonalizedConfigurationStatusChanged

        /// <summary>
        /// Converts the configuration with ToACMS and sends it, blocking until the server answers.
        /// Any exception from the conversion, the server or the follow-up call is logged and
        /// swallowed, so the caller cannot tell a failed apply from a successful one.
        /// </summary>
        public override void ApplyConfiguration( ACConfiguration configuration )
        {
            try
            {
                Logger.Info( "ApplyConfiguration Method" );

                this.System.Client.SystemPostApplyConfiguration( this.System.Id, configuration.ToACMS( ) ).GetAwaiter( ).GetResult( );

                // Stored only once the server has taken it, so a failed call keeps the old one.
                this.CurrentConfiguration = configuration;

                // Runs only after the server has accepted and stored the configuration, and tells
                // the system's connection manager that the configuration changed.
                this.System.ConnectionManager.OnConfigurationUpdate( );

            } // try
            catch ( Exception ec )
            {
                Logger.Error( ec, "ERROR: ApplyConfiguration" );
            } // catch
        } // ApplyConfiguration

        /// <summary>
        /// Only asks the server to begin a fetch. Fetched configurations reach this class through
        /// the fetch-status handlers above, not through this method.
        /// </summary>
        public override void StartFetchConfiguration( )
        {
            try
            {
                Logger.Info( "StartFetchConfiguration Method" );

                this.System.Client.SystemStartFetchConfiguration( this.System.Id ).GetAwaiter().GetResult();
            }
            catch ( Exception ec )
            {
                Logger.Error( ec, "ERROR: StartFetchConfiguration" );
            } // catch
        } // StartFetchConfiguration

        public override void CancelFetchConfiguration( )
        {
            try
            {
                Logger.Info( "CancelFetchConfiguration Method" );

                this.System.Client.SystemCancelFetchConfiguration( this.System.Id ).GetAwaiter().GetResult();
            }
            catch ( Exception ec )
            {
                Logger.Error( ec, "ERROR: CancelFetchConfiguration" );
            } // catch
        } // CancelFetchConfiguration

        /// <summary>
        /// Returns the server's answer. Any exception, including a faulted task, returns false, so
        /// false means either a refusal or an error.
        /// </summary>
        public override bool StartFetchPersonalizedConfiguration( string userName, string password, string configVersion )
        {
            try
            {
                Logger.Trace( "StartFetchPersonalizedConfiguration()" );

                return ( this.System.Client.SystemStartFetchPersonalizedConfiguration( this.System.Id, userName, password, configVersion ).Result );
            }
            catch ( Exception ec )
            {
                Logger.Error( ec, "ERROR: StartFetchPersonalizedConfiguration" );

                return ( false );
            } // catch
        } // StartFetchPersonalizedConfiguration

        public override void CancelFetchPersonalizedConfiguration( string userName )
        {
            try
            {
                Logger.Trace( "CancelFetchPersonalizedConfiguration()" );
                
                this.System.Client.SystemCancelFetchPersonalizedConfiguration( this.System.Id, userName ).GetAwaiter().GetResult();
            }
            catch ( Exception ec )
            {
                Logger.Error( ec, "ERROR: CancelFetchPersonalizedConfiguration" );
            } // catch
        } // CancelFetchPersonalizedConfiguration

        /// <summary>
        /// The (instance id, enabled) pairs are passed to the client unchanged.
        /// </summary>
        public override void OperationableInstanceEnabledStateChanged( IEnumerable<Tuple<string, bool>> acOperationableInstances )
        {
            try
            {
                Logger.Trace( "OperationableInstanceEnabledStateChanged()" );

                // The sequence is enumerated here for logging and again by the client, so a lazily
                // built sequence is evaluated twice.
                foreach ( Tuple<string, bool> operationableInstance in acOperationableInstances )
                {
                    // Item2 picks the prefix: true logs "enabling instance X" and false logs
                    // "disabling instance X".
                    Logger.Debug( "OperationableInstanceEnabledStateChanged: {0}abling instance {1}", operationableInstance.Item2 ? "en" : "dis", operationableInstance.Item1 );
                } // foreach
                
                this.System.Client.OperationableInstanceEnabledStateChanged( this.System.Id, acOperationableInstances ).GetAwaiter().GetResult();
            }
            catch ( Exception ec )
            {
                Logger.Error( ec, "ERROR: CancelFetchPersonalizedConfiguration" );
            } // catch
        } // OperationableInstanceEnabledStateChanged

        /// <summary>
        /// Same as the method above, for event types and without per-item logging.
        /// </summary>
        public override void EventTypeEnabledStateChanged( IEnumerable<Tuple<string, bool>> acEventTypes )
        {
            try
            {
                Logger.Trace( "EventTypeEnabledStateChanged()" );

                this.System.Client.EventTypeEnabledStateChanged( this.System.Id, acEventTypes ).GetAwaiter().GetResult();
            }
            catch ( Exception ec )
            {
                Logger.Error( ec, "ERROR: EventTypeEnabledStateChanged" );
            } // catch
        } // EventTypeEnabledStateChanged



        /// <summary>
        /// Current configuration.
        /// </summary>
        public ACConfiguration CurrentConfiguration
        {
            // Set only by the constructor and ApplyConfiguration. The fetch handlers never update
            // it.
            get; private set;
        } // public

        /// <summary>
        /// Invalidates the current configuration for the specified user.
        /// </summary>
        /// <param name="username">The user for whom to invalidate the current configuration, or empty string for the common configuration.</param>
        public void InvalidateConfiguration( string username )
        {
            // Raises the notification synchronously on the caller's thread, unlike the fetch
            // handlers. ValidateUserCredentials in the connection manager calls this method on the
            // system's ConfigurationManager after a successful check.
            BoundaryLogger.Trace( "ACConfigurationManager.FirePersonalizedConfigurationChanged: {0}", username );

            FirePersonalizedConfigurationChanged( username );

            BoundaryLogger.Trace( "ACConfigurationManager.FirePersonalizedConfigurationChanged: complete" );
        } // InvalidateConfiguration

        private static Logger Logger
        {
            get
            {
                return s_oLogger;
            }
        }

        /// <summary>
        /// A separate logger named "logMIPSDK" traces each call into a base-class Fire method, so
        /// NLog rules can route those calls apart from the class log.
        /// </summary>
        private static Logger BoundaryLogger
        {
            get
            {
                return s_BoundaryLogger;
            }
        }

        private static Logger s_oLogger = LogManager.GetCurrentClassLogger( );

        private static Logger s_BoundaryLogger = LogManager.GetLogger( "logMIPSDK" );

        /// <summary>
        /// Supplies the Id sent with every client call and the Client itself. It is set once, in
        /// the constructor.
        /// </summary>
        private ISystem System { get; set; }
    }
} // namespace
