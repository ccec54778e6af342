/*
 * Maps an algorithm name to a registered factory by exact string comparison with each factory's
 * Name, scanning in registration order, and builds the algorithm from that factory.
 */
using System.Collections.Generic;
using ZenbeRix;

namespace Versioning
{
    internal class AlgorithmFactory
    {
        public static Algorithm Create(string name, string volumeName, 
            List<string> rules,
            List<string> exclusions, Dictionary<string, string> parameters)
        {
            foreach (Factory factory in m_factories)
            {
                if (factory.Name == name)
                {
                    // The as cast gives null for any non-Algorithm result, and the no-version
                    // factory always returns null, so a caller can get null even when CanCreate
                    // reported true.
                    return factory.Create(volumeName, rules, exclusions, parameters) as Algorithm;
                }
            }
            return null;
        }

        public static bool CanCreate(string name)
        {
            foreach (Factory factory in m_factories)
            {
                if (factory.Name == name)
                {
                    return true;
                }
            }
            return false;
        }

        public static void Register(Factory factory)
        {
            // Duplicate names are kept; the earliest registered match wins.
            m_factories.Add(factory);
        }

        static AlgorithmFactory()
        {
            m_factories = new List<Factory>();
            m_factories.Add(new NoVersionAlgorithm.ConcreteFactory());
            m_factories.Add(new AllVersionsAlgorithm.ConcreteFactory());
            m_factories.Add(new SignificantVersionsAlgorithm.ConcreteFactory());
        }

        static List<Factory> m_factories;
    }
}
