/*
 * Runs access-control commands for one system on the ACM server and turns the server's reply into
 * the result the MIP access-control framework expects. Both overloads follow the same path. Each
 * presets a failure result, calls the client synchronously and converts its answer with ToAC. On
 * any exception it builds a failure result that carries the exception text, so callers get a
 * result object rather than an exception. A scoped stopwatch logs each call's duration and final
 * result.
 */
using System;

using Calbevia.ACMServer.Plugins;

using Calbevia.DotNet.Timers;

using NLog;
using VideoOS.Platform.AccessControl.Plugin;



namespace Calbevia.ACMServer.MipPlugin.Managers
{
    public class ACMSMipPluginCommandManager : ACCommandManager
    {
        internal ACMSMipPluginCommandManager( ISystem system )
        {
            _system = system;
        }

        public override ACCommandResult ExecuteCommand( string operationableInstanceId, string commandTypeId )
        {
            // The failure is preset so the timing callback has a result to print even when the
            // call throws before oRet is replaced.
            ACCommandResult oRet = new ACCommandResult( false, String.Format( "Error executing system command {0} of type {1}", operationableInstanceId, commandTypeId ) );

            try
            {
                // The lambda captures oRet as a variable, not its current value, so it logs
                // whatever oRet holds when the stopwatch callback runs.
                using ( ScopedStopwatch.Start( ( sw ) =>
                {
                    Logger.Info( "ExecuteCommand Method {0} of type {1} in {2} with return type {3}", operationableInstanceId, commandTypeId, sw.Elapsed, oRet.ToPrintLight( ) );
                } ) )
                {
                    // .Result blocks the calling thread until the server answers. A faulted task
                    // surfaces here as an AggregateException, which the catch below turns into a
                    // failure result.
                    var oComRes = _system.Client.SystemPostExecuteCommand( _system.Id, operationableInstanceId, commandTypeId ).Result;

                    oRet = oComRes.ToAC( );
                } // using
            }
            catch ( Exception ex )
            {
                Logger.Error( ex, "ERROR: ExecuteCommand" );

                oRet = new ACCommandResult( false, String.Format( "Error executing system command {0} of type {1}: {2}", operationableInstanceId, commandTypeId, ex.ToString() ) );
            } // catch



            return ( oRet );
        }

        /// <summary>
        /// Same flow as the overload above, but the server runs the command on behalf of the given
        /// user name and password.
        /// </summary>
        public override ACCommandResult ExecuteCommand( string operationableInstanceId, string commandTypeId, string userName, string password )
        {
            ACCommandResult oRet = new ACCommandResult( false, String.Format( "Error executing system command {0} of type {1}", operationableInstanceId, commandTypeId ) );

            try
            {
                using ( ScopedStopwatch.Start( ( sw ) =>
                {
                    Logger.Info( "Personalized ExecuteCommand Method {0} for user \"{1}\" of type {2} in {3} with return type {4}", operationableInstanceId, userName, commandTypeId, sw.Elapsed, oRet.ToPrintLight( ) );
                } ) )
                {
                    var oComRes = _system.Client.SystemPostExecutePersonalizedCommand( _system.Id, operationableInstanceId, commandTypeId, userName, password ).Result;

                    oRet = oComRes.ToAC( );
                } // using
            }
            catch ( Exception ex )
            {
                Logger.Error( ex, "ERROR: Personalized ExecuteCommand" );

                oRet = new ACCommandResult( false, String.Format( "Error executing system command {0} of type {1} for user \"{2}\": {3}", operationableInstanceId, commandTypeId, userName, ex.ToString( ) ) ); 
            } // catch



            return ( oRet );
        }

        private static NLog.Logger Logger
        {
            get
            {
                // Every access calls ACMSMipPluginDefinition.InitializeLogging before it hands out
                // the shared class logger.
                ACMSMipPluginDefinition.InitializeLogging( );

                return s_oLogger;
            }
        }

        private static Logger s_oLogger = LogManager.GetCurrentClassLogger( );

        private ISystem _system;
    }
}
