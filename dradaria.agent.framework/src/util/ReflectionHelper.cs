using System;
using System.Reflection;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Calls members of objects whose types are only known at run time (types of assemblies loaded
    /// by path). Exceptions of the called member come out wrapped in TargetInvocationException.
    /// </summary>
    public static class ReflectionHelper
    {
        /// <summary>
        /// Calls the public instance method name without arguments and returns its result.
        /// </summary>
        public static object InvokeMember(object target, string name)
        {
            return InvokeMember(target, name, BindingFlags.InvokeMethod, null);
        }

        /// <summary>
        /// Calls, reads or writes the public instance member name as invokeAttr says
        /// (InvokeMethod, GetField, GetProperty, ...) with the given arguments.
        /// </summary>
        public static object InvokeMember(object target, string name, BindingFlags invokeAttr, params object[] args)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target", "No object to call " + name + " on.");
            }
            return target.GetType().InvokeMember(name, invokeAttr | BindingFlags.Public | BindingFlags.Instance, null, target, args);
        }
    }
}
