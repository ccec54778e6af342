using System;
using System.IO;
using System.Reflection;
using System.Threading;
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

        /// <summary>Counts its runs, and does what the case asks after each.</summary>
        class Counting : Scheduler.TaskCallback
        {
            public volatile int Runs;
            public Action After = delegate { };
            public void Run(string taskName) { Runs++; After(); }
            public string Identifier() { return "T"; }
            public System.Xml.Schema.XmlSchema GetSchema() { return null; }
            public void ReadXml(System.Xml.XmlReader reader) { }
            public void WriteXml(System.Xml.XmlWriter writer) { }
        }

        [Fact]
        public void ATaskDueInMoreThanSevenWeeksOrWithNoPeriodStarts()
        {
            // A timer waits at most about 49.7 days.
            TimeBasedTask far = new TimeBasedTask("far", new Scheduler.SnapshotCallbackTask("C"), DateTime.Now.AddDays(60), PeriodType.Daily, 1);
            TimeBasedTask weeks = new TimeBasedTask("weeks", new Scheduler.SnapshotCallbackTask("C"), PeriodType.Weekly, 8);
            far.Start();
            weeks.Start();
            far.Stop();
            weeks.Stop();
            // A task with no period repeats nothing: no run is due any more.
            TimeBasedTask none = new TimeBasedTask("none", new Scheduler.SnapshotCallbackTask("C"), PeriodType.None, 1);
            Assert.True(System.Threading.Tasks.Task.Run(() => none.Start()).Wait(5000), "Start returns");
            Assert.True(none.MarkForDeletion);
        }

        [Fact]
        public void ATaskRunsAgainWhenItsNextRunIsDueAtOnceAndNotAfterItsStop()
        {
            // Stopped while its firing waits for the task, it does not run.
            Counting callback = new Counting();
            TimeBasedTask stopped = new TimeBasedTask("stopped", callback, DateTime.Now.AddMilliseconds(300), PeriodType.Daily, 1);
            // Were it run, its stop date is past: it leaves its disposed timer alone.
            callback.After = () => stopped.StopOn = DateTime.Now.AddDays(-1);
            stopped.Start();
            lock (stopped)
            {
                Thread.Sleep(1000);
                stopped.Stop();
            }
            Thread.Sleep(500);
            Assert.Equal(0, callback.Runs);

            // Every second since four years ago: finding the next second takes longer than a
            // second, so it is past when the timer is set again.
            Counting every = new Counting();
            TimeBasedTask seconds = new TimeBasedTask("seconds", every, DateTime.Now.AddMilliseconds(300), PeriodType.Daily, 1);
            seconds.Start();
            seconds.Period = PeriodType.Seconds;
            seconds.StartOn = DateTime.Now.AddYears(-4);
            seconds.StartAt = TimeSpan.Zero;
            for (int i = 0; i < 150 && every.Runs < 2; i++)
                Thread.Sleep(100);
            seconds.Stop();
            Assert.True(every.Runs >= 2, "runs: " + every.Runs);
        }

        [Fact]
        public void ATaskAddedRightAfterTheStartJoinsTheSavedSchedule()
        {
            string folder = Path.Combine(Path.GetTempPath(), "schedule-" + Guid.NewGuid().ToString("N"));
            Scheduler.Schedule saved = new Scheduler.Schedule();
            saved.AddTask(new TimeBasedTask("c", new Scheduler.SnapshotCallbackTask("C"), PeriodType.Daily, 1));
            using (FileStream file = File.Create(folder + "\\Schedule.xml"))
                new XmlSerializer(typeof(Scheduler.Schedule)).Serialize(file, saved);

            Scheduler scheduler = new Scheduler();
            scheduler.SetFilePath(folder);
            scheduler.Start();
            scheduler.AddTask(new TimeBasedTask("d", new Scheduler.SnapshotCallbackTask("D"), PeriodType.Daily, 1));
            Scheduler.Task task;
            Assert.True(scheduler.GetTask("C", out task));
            Assert.True(scheduler.GetTask("D", out task));
            scheduler.Stop();
            File.Delete(folder + "\\Schedule.xml");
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
