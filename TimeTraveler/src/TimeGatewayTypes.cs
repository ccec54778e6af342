/*
 * Defines two plain data types: an enum choosing between two pieces of information, and a snapshot
 * record.
 */
using System;

namespace TimeTraveler
{
    public enum InformationType
    {
        ProductKey = 0,
        EmailAddress = 1
    }

    public struct SnapshotInformation
    {
        public string m_snapshotId;
        public DateTime m_time;
        public string m_attributes;
    }
}
