/*
 * Answers state queries and passes state-change notifications from the server client to the base
 * ACStateManager. GetStates blocks on the client and returns an empty sequence if the call fails.
 * A change batch is checked against this system's id, then fired on a background task, so the
 * client's handler returns without waiting for the platform.
 */
using Calbevia.ACMServer.Plugins;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VideoOS.Platform;
using VideoOS.Platform.AccessControl.Plugin;

namespace Calbevia.ACMServer.MipPlugin.Managers
{
    public class ACMSMipPluginStateManager : ACStateManager
    {
        #region Fields

        private ISystem _system;

        #endregion

        private static Logger BoundaryLogger { get; } = LogManager.GetLogger("logMIPSDK");

        private static Logger Logger { get; } = LogManager.GetCurrentClassLogger();

        #region Properties



        #endregion

        #region Methods

        internal ACMSMipPluginStateManager(ISystem system)
        {
            _system = system;
        }

        public override IEnumerable<ACState> GetStates(System.Collections.Generic.IEnumerable<string> operationableInstanceIds)
        {
            // Starting with an empty sequence means a failed call returns empty, not null.
            IEnumerable<ACState> states = Enumerable.Empty<ACState>();
            try
            {
                // GetAwaiter().GetResult() rethrows the task's own exception instead of an
                // AggregateException. The Select is deferred, so each ToAC runs when the caller
                // enumerates the result, outside this try.
                states = _system.Client
                    .SystemPostGetStates(_system.Id, operationableInstanceIds)
                    .GetAwaiter().GetResult()
                    .Select(s => s.ToAC());
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ERROR - ACMSMipPluginStateManager.GetStates()");
            }
            return states;
        }

        #region OwnEvents

        internal void Client_OnStatesChanged(object sender, ACMSStatesChangedEventArgs e)
        {
            if (e == null || e.ACStates == null)
            {
                return;
            }

            foreach (var state in e.ACStates)
            {
                // A blank instance id is only logged; that state is still published with the rest.
                if (string.IsNullOrWhiteSpace(state.OperationableInstanceId))
                {
                    Logger.Warn("ACMSMipPluginStateManager.Client_OnStatesChanged() - Invalid instance id.");
                }
            }

            // The cast to Guid is outside any try, so a sender of another type throws to the
            // caller.
            PublishACStateChange((System.Guid)sender, e.ACStates);
        }

        private void PublishACStateChange(System.Guid systemId, IEnumerable<ACMSState> states)
        {
            // Returns early when the batch is null or empty.
            if (null == states || states.Count() <= 0)
            {
                return;
            }

            try
            {
                // A batch for another system is logged and dropped.
                if (systemId != _system.Id)
                {
                    Logger.Error("ERROR: OnStatesChanged: Expected System Id:{0} Got:{1}", systemId, _system.Id);
                    return;
                }

                // StartNew queues the firing and returns at once. Separate batches can therefore
                // reach FireStatesChanged in any order, and the states sequence is enumerated
                // later, on the task.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // Deferred, so each Count() below and the base class's enumeration run
                        // ToAC again over the states.
                        var x = states.Select(s => s.ToAC());

                        BoundaryLogger.Trace("ACEventManager.FireStatesChanged: {0} state change{1}",
                                              x.Count(),
                                              (x.Count() == 1 ? "" : "s"));
                        base.FireStatesChanged(x);
                        BoundaryLogger.Trace("ACEventManager.FireStatesChanged: complete");

                        Logger.Info("OnStatesChanged Method: Received {0} states", x.Count());
                        if (Logger.IsTraceEnabled)
                        {
                            Logger.Trace("OnStatesChanged Method:\r\n{0}", x.ToPrint());
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors inside the task are logged here; the outer catch only sees
                        // failures to start it.
                        Logger.Error(ex, "ERROR: OnStatesChanged");
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ERROR: OnStatesChanged");
            }

        }

        #endregion

        #endregion
    }
}
