/*
 * Static helpers: GetFileStream keeps retrying to open a file that may be held by another process,
 * and a serialization binder and an assembly-resolve handler redirect type and assembly lookups to
 * the executing assembly.
 */
using System;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Runtime.Serialization;

namespace dradaria.agent.framework
{
    public class Util
    {
        public static FileStream GetFileStream(String fileName, FileMode mode)
        {
            FileStream fs = null;
            // Up to 50 attempts with a 200 ms sleep before each one, including the first, so a
            // file that never opens costs about 10 s and returns null; every exception from the
            // open is swallowed.
            for (int i = 0; i < 50; i++)
            {
                Thread.Sleep(200);
                try
                {

                    fs = File.Open(fileName, mode);
                }
                catch
                {
                    ;

                }
                if (fs != null)
                    break;
            }
            return fs;
        }

        /// <summary>
        /// Resolves the assembly and type names read from a serialized stream to a Type during
        /// deserialization.
        /// </summary>
        private class SBinder : SerializationBinder
        {
            public override Type BindToType(String assemblyName, String typeName)
            {
                Type typeToDeserialize = null;
                // Types whose name contains "branovik" are bound to the executing assembly whatever
                // assembly the stream names. Returns null when the type cannot be found.
                if (typeName.Contains("branovik"))
                {
                    assemblyName = Assembly.GetExecutingAssembly().FullName;
                }


                // Get the type using the typeName and assemblyName
                typeToDeserialize = Type.GetType(String.Format("{0}, {1}",
                    typeName, assemblyName));

                return typeToDeserialize;
            }

        }

        /// <summary>
        /// Answers every assembly resolution request with the executing assembly, whatever name
        /// args asks for.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(Object sender, ResolveEventArgs args)
        {
            return Assembly.GetExecutingAssembly();
        }
        #region Constructor

        public Util()
        {
        }
        #endregion
    }

}
