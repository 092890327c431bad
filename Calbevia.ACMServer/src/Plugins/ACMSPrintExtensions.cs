/*
 * Turns fetch status and alarm objects into multi-line text. The first line starts with a type
 * name, and each later line is indented by 24 spaces. Field labels are padded so that every value
 * starts after the same 52 characters. Each method fills one StringBuilder and returns its text
 * without changing the object.
 */
using System.Linq;
using System.Text;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Extension methods that turn ACMS notifications into aligned multi-line text for logs, in the
    /// layout of ACPrintExtensions. A fetch status is printed as its platform conversion.
    /// </summary>
    public static class ACMSPrintExtensions
    {
        /// <summary>
        /// ifo must not be null, because GetType is called on it first.
        /// </summary>
        public static string ToPrint(this ACMSFetchConfigurationStatusChangedEventArgs ifo)
        {
            var sb = new StringBuilder();
            // Uses the runtime type name, so a personalized status prints its own class name here.
            sb.AppendLine($"{ifo.GetType().Name}");
            sb.AppendLine($"                        SystemId                  : {ifo.SystemId}");
            // The user name and config version lines appear only for the personalized subclass.
            if (ifo is ACMSFetchPersonalizedConfigurationStatusChangedEventArgs personalized)
            {
                sb.AppendLine($"                        UserName                  : {personalized.UserName}");
                sb.AppendLine($"                        ConfigVersion             : {personalized.ConfigVersion}");
            }
            // RequestStart prints only when a configuration is attached.
            if (ifo.Configuration != null)
            {
                sb.AppendLine($"                        RequestStart              : {ifo.Configuration.RequestStart}");
            }
            // When ToAC returns null, Append receives null and adds nothing, so the text ends
            // after the lines above.
            sb.Append(ifo.ToAC()?.ToPrint());
            return sb.ToString();
        }
        public static string ToPrint(this ACMSAlarm ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACMSAlarm               Id                        : {ifo.Id}");
            sb.AppendLine($"                        ExternalEventId           : {ifo.ExternalEventId}");
            sb.AppendLine($"                        ExternalEventTypeId       : {ifo.ExternalEventTypeId}");
            sb.AppendLine($"                        ExternalSourceId          : {ifo.ExternalSourceId}");
            sb.AppendLine($"                        StateId                   : {ifo.StateId}");
            sb.AppendLine($"                        StateName                 : {ifo.StateName}");
            if (ifo.Update != null)
            {
                // A rule of 79 dashes separates the alarm from its update block, which prints only
                // when Update is set.
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.AppendLine($"ACMSAlarmUpdate         StateId                   : {ifo.Update.StateId}");
                sb.AppendLine($"                        StateName                 : {ifo.Update.StateName}");
                sb.AppendLine($"                        Operator                  : {ifo.Update.Operator}");
                // Interpolation formats the DateTime with the current culture and shows no Kind,
                // so UTC and local times look the same.
                sb.AppendLine($"                        Timestamp                 : {ifo.Update.Timestamp}");
                sb.AppendLine($"                        Comment                   : {ifo.Update.Comment}");
            }
            return sb.ToString();
        }
    }
}
