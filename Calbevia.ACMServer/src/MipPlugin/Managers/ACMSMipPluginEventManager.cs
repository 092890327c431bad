/*
 * Receives event batches from the server client and fires them through the base ACEventManager.
 * Each batch is first checked against this manager's system id. When diagnostics are on, each
 * event is stamped with a running sequence number, its predecessor and two high-precision
 * timestamps. Errors from conversion and firing are logged and not rethrown.
 */
using Calbevia.ACMServer.Plugins;
using NLog;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using VideoOS.Platform;
using VideoOS.Platform.AccessControl.Plugin;

namespace Calbevia.ACMServer.MipPlugin.Managers
{
    public class ACMSMipPluginEventManager : ACEventManager
    {
        #region Fields

        private ISystem _system;
        /// <summary>
        /// The lock makes reading and incrementing the counter one step, so concurrent calls to the
        /// handler cannot hand out the same number.
        /// </summary>
        private object _previousSequenceNumberLock = new object();
        /// <summary>
        /// Starts at 0, so the first stamped event gets 1, with 0 as its previous number. The count
        /// runs on across batches for the manager's lifetime.
        /// </summary>
        private ulong _previousSequenceNumber;
        private static Logger s_oLogger = LogManager.GetCurrentClassLogger();
        private static Logger s_BoundaryLogger = LogManager.GetLogger("logMIPSDK");

        #endregion

        #region Properties

        private static Logger Logger => s_oLogger;

        private static Logger BoundaryLogger => s_BoundaryLogger;

        private ISystem System => _system;

        /// <summary>
        /// Off by default; when set, each event gets the four extra properties added in the
        /// handler.
        /// </summary>
        public bool DiagnosticsPerformanceMetricsEnabled { get; set; } = false;

        #endregion

        #region Methods

        internal ACMSMipPluginEventManager(ISystem system)
        {
            _system = system;
        }

        #region Event Detection

        internal void Client_OnEventsOccured(object sender, ACMSEventsOccurredEventArgs e)
        {
            // Taken first, before any checks, so MipPluginCaptureTime marks arrival in the
            // handler. The value is a Windows FILETIME count of 100-nanosecond intervals.
            SafeNativeMethods.GetSystemTimePreciseAsFileTime(out long sfileTime);
            // The sender must be a boxed Guid. The cast sits outside the try, so any other sender
            // type throws to the caller.
            var senderSysId = (Guid)sender;
            try
            {
                // A batch for another system is logged and dropped.
                if (senderSysId != System.Id)
                {
                    Logger.Error("ERROR: OnEventsOccured: Expected System Id:{0} Got:{1}", senderSysId, System.Id);
                    return;
                }

                try
                {
                    ACEventsOccurredEventArgs aee;

                    if (DiagnosticsPerformanceMetricsEnabled && e?.ACEvents != null)
                    {
                        // Read once per batch, so every event in a batch shares the same processed
                        // time.
                        SafeNativeMethods.GetSystemTimePreciseAsFileTime(out long prfileTime);

                        // Add sequence # and timestamps for perf analysis
                        foreach (var evt in e.ACEvents)
                        {
                            ulong prevSeq, seq;
                            lock (_previousSequenceNumberLock)
                            {
                                prevSeq = _previousSequenceNumber;
                                // For example, with the counter at 41, prevSeq becomes 41 and seq
                                // becomes 42, and the counter is left at 42.
                                seq = ++_previousSequenceNumber;
                            }
                            // Concat builds a new sequence that replaces Properties; all four
                            // values are stored as decimal strings.
                            evt.Properties = evt.Properties.Concat(new[] { new ACMSProperty("MipPluginProcessedSequenceNumber", seq.ToString()),
                                                                           new ACMSProperty("MipPluginProcessedPreviousSequenceNumber", prevSeq.ToString()),
                                                                           new ACMSProperty("MipPluginCaptureTime", sfileTime.ToString()),
                                                                           new ACMSProperty("MipPluginProcessedTime", prfileTime.ToString())
                            });
                        }
                    }
                    // Converting after stamping lets ToAC see the added properties.
                    aee = e.ToAC();

                    BoundaryLogger.Trace("ACEventManager.FireEventsOccurred: {0} event{1}", aee.ACEvents.Count(), (aee.ACEvents.Count() == 1 ? "" : "s"));
                    base.FireEventsOccurred(aee.ACEvents);
                    BoundaryLogger.Trace("ACEventManager.FireEventsOccurred: complete");

                    Logger.Info("OnEventsOccured Method: Received {0} events", aee.ACEvents.Count());
                    if (Logger.IsTraceEnabled)
                    {
                        Logger.Trace("OnEventsOccured Method:\r\n{0}", aee.ACEvents.ToPrint());
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "ERROR: OnEventsOccured");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ERROR: OnEventsOccured");
            }

        }

        #endregion

        #endregion
        [SuppressUnmanagedCodeSecurity]
        private static class SafeNativeMethods
        {
            /// <summary>
            /// Calls the Windows API directly, since the framework's clock calls give no FILETIME
            /// with this precision.
            /// </summary>
            [DllImport("kernel32.dll", EntryPoint = "GetSystemTimePreciseAsFileTime", SetLastError = true)]
            internal static extern void GetSystemTimePreciseAsFileTime(out long value);
        }
    }
}
