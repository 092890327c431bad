/*
 * Passes MIP connection requests for one system to the ACM server client: connect, disconnect,
 * configuration-update notices and credential checks. Each call blocks, and failures are logged
 * and swallowed. Connection state flows the other way: Client_OnSystemConnectionStateChanged
 * passes the server's connected flag on to the base class notification. A successful credential
 * check also asks the system's configuration manager to invalidate that user's configuration.
 */
using System;

using Calbevia.ACMServer.Plugins;

using NLog;
using VideoOS.Platform.AccessControl.Plugin;

using Calbevia.ACMServer.Client;

namespace Calbevia.ACMServer.MipPlugin.Managers
{
    /// <summary>
    /// Callback signature that pairs a controller URI with whether that controller is connected.
    /// </summary>
    public delegate void AccessControllerConnectedStateChange(Uri uri, bool connected);

    public class ACMSMipPluginConnectionManager : ACConnectionManager
    {
        internal ACMSMipPluginConnectionManager( ISystem system )
        {
            _system = system;
        }

        /// <summary>
        /// ApplyConfiguration in the configuration manager calls this on the system's
        /// ConnectionManager after the server accepts a configuration. Here the notice goes on to
        /// the server, and errors are only logged.
        /// </summary>
        public void OnConfigurationUpdate()
        {
            Logger.Info( "OnConfigurationUpdate Method" );

            try
            {
                Logger.Info( "OnConfigurationUpdate Method" );

                _system.Client.SystemOnConfigurationUpdate(_system.Id).GetAwaiter().GetResult();
            }
            catch ( Exception ex )
            {
                Logger.Error( ex, "ERROR: Connect: ACMServer SystemOnConfigurationUpdate for {0} threw an error", _system.Id );
            } // catch
        } // OnConfigurationUpdate

        public override void Connect()
        {
            try
            {
                Logger.Info( "Connect Method" );

                // Errors are only logged, so this method never reports a failed connect to its
                // caller.
                _system.Client.SystemConnect( _system.Id ).GetAwaiter().GetResult();
            }
            catch ( Exception ex )
            {
                Logger.Error( ex, "ERROR: Connect: ACMServer SystemConnect for {0} threw an error", _system.Id );
            } // catch
        } // Connect

        public override void Disconnect()
        {
            try
            {
                Logger.Info( "Disonnect Method" );

                _system.Client.SystemDisconnect( _system.Id ).GetAwaiter().GetResult();
            }
            catch ( Exception ex )
            {
                Logger.Error( ex, "ERROR: Disconnect: ACMServer SystemDisconnect for {0} threw an error", _system.Id );
            } // catch
        } // Disconnect

        /// <summary>
        /// Handles the client's connection-state event and passes its Connected flag on
        /// synchronously, on the thread that raised the event.
        /// </summary>
        internal void Client_OnSystemConnectionStateChanged( object sender, ACMSSystemConnectionStateChangedEventArgs e )
        {
            BoundaryLogger.Trace( "ACConnectionManager.FireACSystemConnectionStateChanged: {0}connected", e.Connected ? "" : "not " );

            FireACSystemConnectionStateChanged( e.Connected );

            BoundaryLogger.Trace( "ACConnectionManager.FireACSystemConnectionStateChanged: complete" );
        } // OnConnectionStateChanged

        public override ACUserCredentialsValidationResult ValidateUserCredentials( string username, string password )
        {
            try
            {
                Logger.Trace( "ValidateUserCredentials()" );

                // Blocks on the server's answer. Any failure, including an unreachable server,
                // ends in the catch and is reported as invalid credentials.
                var valid = _system.Client.ValidateUserCredentials( _system.Id, username, password).Result;

                // The configuration is invalidated only after a successful check, so a rejected
                // login raises no configuration change.
                if ( valid ) 
                {
                    _system.ConfigurationManager.InvalidateConfiguration(username);
                }

                return new ACUserCredentialsValidationResult(valid);
            }
            catch ( Exception ex )
            {
                Logger.Error( ex, "ERROR: ValidateUserCredentials()" );

                return new ACUserCredentialsValidationResult(false);
            } // catch
        } // ValidateUserCredentials

        private static Logger Logger
        {
            get
            {
                return s_oLogger;
            }
        }

        private static Logger BoundaryLogger
        {
            get
            {
                return s_BoundaryLogger;
            }
        }

        private static Logger s_oLogger = LogManager.GetCurrentClassLogger();

        private static Logger s_BoundaryLogger = LogManager.GetLogger( "logMIPSDK" );

        private ISystem _system;
    }
}
