using System;
using System.Collections.Generic;
using System.Text;
using System.Resources;
using System.Reflection;
using ZenbeRix;

namespace Versioning
{
    /// <summary>
    /// A NoVersionAlgorithm. It doesn't do anything.
    /// This is the "Snapshot only" policy where the policy handles snapshots.
    /// </summary>
    public static class NoVersionAlgorithm
    {
        /// <summary>
        /// The algorithm name.
        /// </summary>
        public static string Name
        {
            // The name comes from the resources, so matching factory names depends on the loaded
            // culture.
            get { return s_resources.GetString("NoVersionAlgorithm"); }
        }

        /// <summary>
        /// Validate parameter. This algorithm has no parameters.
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
            public string Name
            {
                get { return NoVersionAlgorithm.Name; }
            }

            public object Create(string volumeName, List<string> rules,
                List<string> exclusions, Dictionary<string, string> parameters)
            {
                // No algorithm object is created, so no file monitor runs on the drive for this
                // policy.
                return null;
            }
        }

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
