/*
 * Named factory contract building a per-volume object from rules, exclusions and parameters.
 */
using System.Collections.Generic;

namespace Versioning
{
    interface Factory
    {
        object Create(string volumeName, List<string> rules, List<string> exclusions, Dictionary<string, string> parameters);
        string Name { get; }
    }
}
