/*
 * Extends ScriptArgument with a UniqueName. It can be built from explicit values or copied field
 * by field from an existing ScriptArgument.
 */
using System;

namespace PolicyExecutor
{
    public class LinkedArgument : ScriptArgument
    {
        public String UniqueName { get; set; }

        public LinkedArgument() { }

        public LinkedArgument(String strUniqueName, String strName, Type tType, Object objValue, String strDirection, bool bIsRequired)
            : base(strName, tType, objValue, strDirection, bIsRequired)
        {
            UniqueName = strUniqueName;
        }

        /// <summary>
        /// Copies Name, type, Value, Direction and IsRequired from the given argument and adds the
        /// unique name.
        /// </summary>
        public LinkedArgument(ScriptArgument sa, String strUniqueName)
            : base(sa.Name, sa.type, sa.Value, sa.Direction, sa.IsRequired)
        {
            UniqueName = strUniqueName;
        }
    }
}
