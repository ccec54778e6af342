using System;
using System.Collections.Generic;
using System.Text;
using System.Resources;
using System.Reflection;
using ZenbeRix;
using TimeInformation;

namespace Versioning
{
    /// <summary>
    /// This AllVersionsAlgorithm creates a snapshot of each change that is 
    /// after an inactivity period. So infrequent changes result in a snapshot
    /// of each change. 
    /// This must be assigned via the admin window.
    /// </summary>
    public class AllVersionsAlgorithm : Algorithm
    {
        /// <summary>
        /// Private constructor for AlgorithmFactory to call. This is
        /// how the AlgorithmFactory is extensible to create different
        /// algorithms.
        /// </summary>
        /// <param name="volumeName">The volume on which to assign the algorithm.</param>
        /// <param name="rules">The rules used by the file monitor</param>
        /// <param name="exclusions">The exclusions used by the file monitor</param>
        /// <param name="parameters">A dictionary containing the parameters 
        /// (for use by the constructor)</param>
        private AllVersionsAlgorithm(string volumeName, List<string> rules,
            List<string> exclusions, Dictionary<string, string> parameters) :
            base(volumeName, rules, exclusions)
        {
        }
        /// <summary>
        /// The algorithm name.
        /// </summary>
        public static string Name
        {
           // A resource lookup, so the name depends on the current UI culture.
           get { return s_resources.GetString("AllVersionsAlgorithm"); }
        }

        /// <summary>
        /// Override of CommandName property. This is used to locate the
        /// algorithms in the Admin window.
        /// </summary>
        public override string CommandName {get { return Name; } }


        /// <summary>
        /// Empty constructor. Subclasses of Algorithm use this empty constructor to
        /// initialize the object before cloning.
        /// </summary>
        private AllVersionsAlgorithm() { }

        /// <summary>
        /// Clone the AllVersionsAlgorithm and its parents.
        /// </summary>
        /// <returns></returns>
        public override Algorithm Clone()
        {
            // Made with the empty constructor so Clone(Algorithm) can fill the base fields and
            // attach its own FileMonitor.
            AllVersionsAlgorithm retVal = new AllVersionsAlgorithm();
            Clone(retVal);
            return retVal;
        }

        /// <summary>
        /// This is called by the file monitor when a change is detected.
        /// </summary>
        /// <param name="rule">The rule that flagged the change.</param>
        public override void Execute(string rule)
        {
            Recorder.LogMessage(Recorder.Severity.kInformational,
                "AllVersionsAlgorithm for drive " + VolumeName + " Execute");
            base.Execute(rule);

            // ProcessFile is set by the base Execute and decides whether this change is handled.
            if (!ProcessFile)
            {
                return;
            }
            DateTime currentTime = System.DateTime.Now;
            TimeSpan timeDifference;
            if (m_timeOfLastActivity == DateTime.MinValue)
            {
                // MinValue marks the first change, which always produces a snapshot.
                timeDifference = TimeSpan.MinValue;
            }
            else
            {
                timeDifference = currentTime - m_timeOfLastActivity;
            }
            // Updated even for changes that get ignored, so steady edits less than a minute apart
            // keep putting off the next snapshot indefinitely.
            m_timeOfLastActivity = currentTime;
            Recorder.LogMessage(Recorder.Severity.kInformational,
                "Time difference is " + timeDifference.ToString());

            // Example: changes at 10:00:00 and 10:00:40 give one snapshot; a third at 10:02:00
            // gives another.
            if (timeDifference != TimeSpan.MinValue &&
                timeDifference < new TimeSpan(0, 1, 0))
            {
                Recorder.LogMessage(Recorder.Severity.kInformational,
                    "Ignoring change because too close to previous one");
                return;
            }

            CreateSnapshot(VolumeName, rule);
        }

        /// <summary>
        /// To enable/disable the algorithm...
        /// Nothing configurable relative to this algorithm so all values
        /// are invalid.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public static void ValidateParameter(string name, string value)
        {
            // Always throws: this policy accepts no parameters.
            throw new VersioningException(
                String.Format(s_resources.GetString("AlgorithmNoParameter"),
                    Name, name));
        }

        public class ConcreteFactory : Factory
        {
            // refers to the parent object
            public string Name
            {
                get { return AllVersionsAlgorithm.Name; }
            }

            // Create - calls the private constructor
            public object Create(string volumeName, List<string> rules,
                List<string> exclusions, Dictionary<string, string> parameters)
            {
                return new AllVersionsAlgorithm(volumeName, rules, 
                    exclusions, parameters);
            }
        }

        /// <summary>
        /// The time of last activity.
        /// </summary>
        private DateTime m_timeOfLastActivity = DateTime.MinValue;

        /// <summary>
        /// Manage the lifetime of the resource manager object. Since this is static,
        /// it should really only be loaded once per domain but should be
        /// visible to all subtypes.
        /// </summary>
        private static ResourceManager s_resources =
            new ResourceManager("Versioning.Properties.Resources",
                    Assembly.GetExecutingAssembly());
    }
}
