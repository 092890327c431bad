// Stand-in for the VMS SDK (VideoOS.Platform.dll): a plain replacement written from the MIP plugin's calls only.
// The alarm repository is an in-memory list that a host fills with AddAlarm.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace VideoOS.Platform.AccessControl.Alarms
{
    #region Interfaces

    public interface IACAlarmData
    {
        Guid Id { get; }
    }

    /// <summary>
    /// A VMS alarm raised for an access control event, with its current state and last update.
    /// </summary>
    public interface IACAlarm : IACAlarmData
    {
        string ExternalEventId { get; }

        string ExternalEventTypeId { get; }

        string ExternalSourceId { get; }

        int StateId { get; }

        string StateName { get; }

        IACAlarmUpdate Update { get; }
    }

    public interface IACAlarmUpdate
    {
        string Comment { get; }

        string Operator { get; }

        int StateId { get; }

        string StateName { get; }

        DateTime Timestamp { get; }
    }

    #endregion

    #region Data classes

    public class ACAlarm : IACAlarm
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string ExternalEventId { get; set; }

        public string ExternalEventTypeId { get; set; }

        public string ExternalSourceId { get; set; }

        public int StateId { get; set; }

        public string StateName { get; set; }

        public IACAlarmUpdate Update { get; set; }
    }

    public class ACAlarmUpdate : IACAlarmUpdate
    {
        public string Comment { get; set; }

        public string Operator { get; set; }

        public int StateId { get; set; }

        public string StateName { get; set; }

        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// A change asked of an alarm: its new state.
    /// </summary>
    public class ACAlarmUpdateRequest
    {
        public int State { get; set; }
    }

    public class AlarmChangedEventArgs : EventArgs
    {
        public AlarmChangedEventArgs(IACAlarm alarm)
        {
            Alarm = alarm;
        }

        public IACAlarm Alarm { get; }
    }

    #endregion

    #region Repository

    /// <summary>
    /// The VMS alarms of access control events. UpdateAlarm changes an alarm's state, records the
    /// update and raises AlarmChanged.
    /// </summary>
    public static class ACAlarmRepository
    {
        private static readonly object s_oLock = new object();
        private static readonly List<ACAlarm> s_lstAlarms = new List<ACAlarm>();

        public static event EventHandler<AlarmChangedEventArgs> AlarmChanged;

        /// <summary>
        /// Names of the alarm states by id, used for StateName when a state is set.
        /// </summary>
        public static ConcurrentDictionary<int, string> StateNames { get; } = new ConcurrentDictionary<int, string>();

        public static void AddAlarm(ACAlarm alarm)
        {
            lock (s_oLock)
            {
                s_lstAlarms.Add(alarm);
            }
        }

        /// <summary>
        /// The alarms raised for the event, oldest first; with newestOnly only the last one added.
        /// </summary>
        public static IEnumerable<IACAlarmData> GetAlarmsForEvent(string externalEventId, bool newestOnly)
        {
            lock (s_oLock)
            {
                var alarms = s_lstAlarms.Where(a => a.ExternalEventId == externalEventId).ToList();
                return newestOnly ? alarms.Skip(Math.Max(0, alarms.Count - 1)).ToList() : alarms;
            }
        }

        public static void UpdateAlarm(Guid id, ACAlarmUpdateRequest request)
        {
            ACAlarm alarm;
            lock (s_oLock)
            {
                alarm = s_lstAlarms.FirstOrDefault(a => a.Id == id);
                if (alarm == null)
                    throw new ArgumentException($"No alarm with id {id}.", nameof(id));

                StateNames.TryGetValue(request.State, out string stateName);
                alarm.StateId = request.State;
                alarm.StateName = stateName;
                alarm.Update = new ACAlarmUpdate { StateId = request.State, StateName = stateName, Timestamp = DateTime.UtcNow };
            }

            AlarmChanged?.Invoke(null, new AlarmChangedEventArgs(alarm));
        }
    }

    #endregion
}
