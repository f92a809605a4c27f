/*
 * Kinds of value an agent handles, from fixed-width signed and unsigned integers to strings,
 * lists, ranges, comparisons and timestamps, plus NotSupported and Null.
 */
using System;
using System.Collections.Generic;

namespace dradaria.agent.framework.wmi.common
{
    public enum AgentDataType
    {
        /// <summary>
        /// NotSupported is 0, so a default-initialized value reads as unsupported.
        /// </summary>
        NotSupported,
        Null,
        Percentage,
        Range,
        Boolean,
        List,
        Compare,
        String,
        StringArray,
        Timestamp,
        Int8,
        Uint8,
        Int16,
        Uint16,
        Int32,
        Uint32,
        Int64,
        Uint64,
        Float
    }
}
