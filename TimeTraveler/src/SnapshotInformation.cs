/*
 * Holds one snapshot's public fields and converts its trigger kind between three forms: exact
 * names are parsed into the enum, the enum is rendered as display text, and the enum is mapped
 * onto the service's own TriggerType. The three static helpers are independent of one another and
 * never read the instance fields.
 */
namespace TimeTraveler
{
    using TimeInformation;
    /// <summary>
    /// Client-side copy of one snapshot's data. TriggerType values are cast from the service's
    /// numbers, so they must stay numerically aligned with WcfSnapshotInformation.TriggerType.
    /// </summary>
    public struct SnapshotInformation
    {
        public enum TriggerType
        {
            None = 0,
            UserEvent = 1,
            ScheduleEvent = 2,
            UserRequest = 3,
            SystemEvent = 4,
        }

        /// <summary>
        /// Because this is a struct with public fields, assigning it copies all seven values, so
        /// editing a copy leaves the source unchanged.
        /// </summary>
        public string m_snapshotId;
        public System.DateTime m_time;
        public ulong m_size;
        public string m_attributes;
        public TriggerType m_triggerType;
        public string m_rule;
        public uint m_sequenceNumber;

        /// <summary>
        /// The match is exact and case-sensitive; any other text, and null, gives None.
        /// </summary>
        public static TriggerType StringToTrigger(string triggerName)
        {
            if (triggerName == "UserEvent")
            {
                return TriggerType.UserEvent;
            }
            if (triggerName == "ScheduleEvent")
            {
                return TriggerType.ScheduleEvent;
            }
            if (triggerName == "UserRequest")
            {
                return TriggerType.UserRequest;
            }
            if (triggerName == "SystemEvent")
            {
                return TriggerType.SystemEvent;
            }
            // The accepted names are the member names, so StringToTrigger(t.ToString()) returns t
            // for every member, with None reached through this fallback.
            return TriggerType.None;
        }

        /// <summary>
        /// None and SystemEvent share the same display text; values outside the enum give "None".
        /// </summary>
        public static string TriggerToString(TriggerType type)
        {
            switch (type)
            {
                case TriggerType.None:
                    // The display texts differ from the member names, so passing this output back
                    // to StringToTrigger gives None; for example, "User event" has a space.
                    return "Windows event";
                case TriggerType.UserEvent:
                    return "User event";
                case TriggerType.ScheduleEvent:
                    return "Schedule event";
                case TriggerType.UserRequest:
                    return "User request";
                case TriggerType.SystemEvent:
                    return "Windows event";
                default:
                    // Reached only by casting an undefined number, for example (TriggerType)9.
                    return "None";
            }
        }

        /// <summary>
        /// Each member is matched to the service member of the same name, so undefined values such
        /// as (TriggerType)7 become the service's None.
        /// </summary>
        public static WcfSnapshotInformation.TriggerType ConvertTriggerType(TriggerType type)
        {
            switch (type)
            {
                case TriggerType.None:
                    return WcfSnapshotInformation.TriggerType.None;
                case TriggerType.UserEvent:
                    return WcfSnapshotInformation.TriggerType.UserEvent;
                case TriggerType.ScheduleEvent:
                    return WcfSnapshotInformation.TriggerType.ScheduleEvent;
                case TriggerType.UserRequest:
                    return WcfSnapshotInformation.TriggerType.UserRequest;
                case TriggerType.SystemEvent:
                    return WcfSnapshotInformation.TriggerType.SystemEvent;
                default:
                    return WcfSnapshotInformation.TriggerType.None;
            }
        }
    }
}
