/*
 * Holds the optional identity fields of a configuration root; each nullable value stays null until
 * set, and the Has methods report whether it was set.
 */
using System;

namespace PriraRen.Parser
{
    public class ConfigurationMetaData
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }

        public DateTime? Generated { get; set; }
        public int? Version { get; set; }

        public bool HasVersion() { return Version != null; }

        public bool HasName() { return Name != null; }

        public bool HasGeneratedTimestamp() { return Generated != null; }
    }
}
