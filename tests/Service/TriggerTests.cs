using TimeInformation;
using Xunit;
using Trigger = TimeInformation.WcfSnapshotInformation.TriggerType;

namespace Tests.Service
{
    public class TriggerTests
    {
        [Fact]
        public void TriggerNamesRoundTripAndUnknownTextIsNone()
        {
            foreach (Trigger trigger in new[] { Trigger.None, Trigger.UserEvent, Trigger.ScheduleEvent, Trigger.UserRequest, Trigger.SystemEvent })
            {
                Assert.Equal(trigger.ToString(), WcfSnapshotInformation.TriggerToString(trigger));
                Assert.Equal(trigger, WcfSnapshotInformation.StringToTrigger(WcfSnapshotInformation.TriggerToString(trigger)));
            }
            Assert.Equal(Trigger.None, WcfSnapshotInformation.StringToTrigger("userevent"));
        }
    }
}
