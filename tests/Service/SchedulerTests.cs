using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using TimeInformation;
using Xunit;
using TimeBasedTask = TimeInformation.Scheduler.TimeBasedTask;
using PeriodType = TimeInformation.Scheduler.TimeBasedTask.PeriodType;

namespace Tests.Service
{
    public class SchedulerTests
    {
        static TimeSpan NextRun(TimeBasedTask task, DateTime now)
        {
            MethodInfo nextRun = typeof(TimeBasedTask).GetMethod("NextRun", BindingFlags.NonPublic | BindingFlags.Instance);
            return (TimeSpan)nextRun.Invoke(task, new object[] { now });
        }

        static TimeBasedTask Task(DateTime startOn, DateTime stopOn, PeriodType period, long frequency, TimeSpan startAt, TimeSpan stopAt)
        {
            return new TimeBasedTask("every", new Scheduler.SnapshotCallbackTask("C"), startOn, stopOn, period, frequency, startAt, stopAt);
        }

        [Fact]
        public void NextRunStepsByPeriodInsideTheDailyWindowAndStopsAfterTheStopDate()
        {
            DateTime day = new DateTime(2026, 3, 2);
            DateTime none = DateTime.MinValue;
            TimeSpan unset = TimeSpan.MinValue;

            // Before the start date: the wait until the start, whatever the period.
            Assert.Equal(TimeSpan.FromHours(2), NextRun(Task(day.AddDays(1), none, PeriodType.Weekly, 1, unset, unset), day.AddHours(22)));
            // Every 2 hours from 08:00, between 08:00 and 18:00: 09:30 waits for 10:00.
            TimeBasedTask hourly = Task(day, none, PeriodType.Hourly, 2, new TimeSpan(8, 0, 0), new TimeSpan(18, 0, 0));
            Assert.Equal(TimeSpan.FromMinutes(30), NextRun(hourly, day.AddHours(9.5)));
            // Past the window the next run is at 08:00 the next day.
            Assert.Equal(TimeSpan.FromHours(13), NextRun(hourly, day.AddHours(19)));
            // Daily at 06:00.
            Assert.Equal(TimeSpan.FromHours(20), NextRun(Task(day, none, PeriodType.Daily, 1, new TimeSpan(6, 0, 0), unset), day.AddDays(3).AddHours(10)));
            // Past the stop date there is no next run.
            Assert.Equal(TimeSpan.MaxValue, NextRun(Task(day, day.AddDays(1), PeriodType.Seconds, 30, unset, unset), day.AddDays(3)));
        }

        [Fact]
        public void AStopDateBeforeTheStartDateIsRefused()
        {
            DateTime day = new DateTime(2026, 3, 2);
            Assert.Throws<Scheduler.InvalidArgumentException>(() =>
                new TimeBasedTask("late", new Scheduler.SnapshotCallbackTask("C"), day, day.AddDays(-1), PeriodType.Daily, 1));
            Assert.Throws<Scheduler.InvalidArgumentException>(() =>
                new TimeBasedTask("zero", new Scheduler.SnapshotCallbackTask("C"), PeriodType.Daily, 0));
        }

        [Fact]
        public void ScheduleRoundTripsThroughXmlAndLeavesOutTasksMarkedForDeletion()
        {
            DateTime day = new DateTime(2026, 3, 2);
            Scheduler.Schedule schedule = new Scheduler.Schedule();
            schedule.AddTask(Task(day, day.AddDays(5), PeriodType.Hourly, 3, new TimeSpan(8, 0, 0), new TimeSpan(18, 0, 0)));
            TimeBasedTask gone = new TimeBasedTask("gone", new Scheduler.SnapshotCallbackTask("D"), PeriodType.Daily, 1);
            gone.MarkForDeletion = true;
            schedule.AddTask(gone);
            schedule.AddTask(new TimeBasedTask("daily", new Scheduler.SnapshotCallbackTask("E"), PeriodType.Daily, 1));

            XmlSerializer serializer = new XmlSerializer(typeof(Scheduler.Schedule));
            StringWriter text = new StringWriter();
            serializer.Serialize(text, schedule);
            Scheduler.Schedule read = (Scheduler.Schedule)serializer.Deserialize(new StringReader(text.ToString()));

            Scheduler.Task task;
            Assert.True(read.GetTask("C", out task));
            TimeBasedTask hourly = (TimeBasedTask)task;
            Assert.Equal("every", hourly.Name);
            Assert.Equal(PeriodType.Hourly, hourly.Period);
            Assert.Equal(3, hourly.Frequency);
            Assert.Equal(day, hourly.StartOn);
            Assert.Equal(day.AddDays(5).Date + new TimeSpan(0, 23, 59, 59), hourly.StopOn);
            Assert.Equal(new TimeSpan(18, 0, 0), hourly.StopAt);
            Assert.False(read.GetTask("D", out task));
            Assert.True(read.GetTask("E", out task));
            Assert.Equal("daily", task.Name);
        }
    }
}
