using System;

namespace PolicyExecutor
{
    /// <summary>
    /// Container for the exception types thrown while starting the external PowerShell session. The
    /// types are nested, so catch them as PolicyExecutorExceptions.TypeName.
    /// </summary>
    public class PolicyExecutorExceptions
    {
        /// <summary>
        /// The startProcess function in the ScriptActivity class attempted to start
        /// an external powershell session and could not process one or more Start Parameters.
        /// This could be as simple as an unhandled character in an activity path
        /// or file, switch, or other progress option.
        /// </summary>
        public class StartParametersInvalidException : Exception
        {
            // construction
            /// <summary>
            /// The startProcess function in the ScriptActivity class attempted to start
            /// the external powershell session and could not process one or more Start Parameters.
            /// </summary>
            public StartParametersInvalidException()
                : base()
            {
            }

            /// <summary>
            /// The startProcess function in the ScriptActivity class attempted to start
            /// the external powershell session and could not process one or more Start Parameters.
            /// </summary>
            /// <param name="message">Message for the exception</param>
            public StartParametersInvalidException(string message)
                : base(message)
            {
            }

            /// <summary>
            /// The startProcess function in the ScriptActivity class attempted to start
            /// the external powershell session and could not process one or more Start Parameters.
            /// </summary>
            /// <param name="message">Message for the exception</param>
            /// <param name="innerException">Inherites a nested exception from the base class</param>
            public StartParametersInvalidException(string message, Exception innerException) :
                base(message, innerException)
            {
            }
        }

        /// <summary>
        /// The startProcess function in the ScriptActivity class attempted to start
        /// the external powershell session and could not process the impersonation parameters.
        /// This could be as simple as an invalid password being entered.
        /// </summary>
        public class ImpersonationFailedException : Exception
        {
            // construction
            /// <summary>
            /// The startProcess function in the ScriptActivity class attempted to start
            /// the external powershell session and could not process the impersonation parameters
            /// </summary>
            public ImpersonationFailedException()
                : base()
            {
            }

            /// <summary>
            /// The startProcess function in the ScriptActivity class attempted to start
            /// the external powershell session and could not process the impersonation parameters
            /// </summary>
            /// <param name="message">Message for the exception</param>
            public ImpersonationFailedException(string message)
                : base(message)
            {
            }
            /// <summary>
            /// The startProcess function in the ScriptActivity class attempted to start
            /// the external powershell session and could not process the impersonation parameters
            /// </summary>
            /// <param name="message">Message for the exception</param>
            /// <param name="innerException">Message for the inner exception</param>
            public ImpersonationFailedException(string message, Exception innerException) :
                base(message, innerException)
            {
            }
        }

        /// <summary>
        /// A policy was launched that has the IsImpersonated flag set to true but the
        /// launched Policy did not call ScriptActivity.resetImpersonationRequirement
        /// before  <i> System.Diagnostics.Process.Start <i/> is called in the run
        /// method of the Derived type.
        /// A policy can also throw this exception if the level of the logged in user is not
        /// high enough to perform an impersonation action.
        /// </summary>
        public class PolicyRequiresImpersonationException : Exception
        {
            // construction
            /// <summary>
            /// A policy was launched that has the IsImpersonated flag set to true but the
            /// launched Policy did not call ScriptActivity.resetImpersonationRequirement
            /// before  <i> System.Diagnostics.Process.Start <i/> is called in the run
            /// method of the Derived type.
            /// </summary>
            public PolicyRequiresImpersonationException()
                : base()
            {
            }

            /// <summary>
            /// A policy was launched that has the IsImpersonated flag set to true but the
            /// launched Policy did not call ScriptActivity.resetImpersonationRequirement
            /// before  <i> System.Diagnostics.Process.Start <i/> is called in the run
            /// method of the Derived type.
            /// </summary>
            /// <param name="message">Message for the exception</param>
            public PolicyRequiresImpersonationException(string message)
                : base(message)
            {
            }
            /// <summary>
            /// A policy was launched that has the IsImpersonated flag set to true but the
            /// launched Policy did not call ScriptActivity.resetImpersonationRequirement
            /// before  <i> System.Diagnostics.Process.Start <i/> is called in the run
            /// method of the Derived type.
            /// </summary>
            /// <param name="message">Message for the exception</param>
            /// <param name="innerException">Contains the caught exception</param>
            public PolicyRequiresImpersonationException(string message, Exception innerException) :
                base(message, innerException)
            {
            }
        }

        /// <summary>
        /// A policy was launched that has the IsImpersonated flag set to true but the
        /// launched Policy did not call ScriptActivity.resetImpersonationRequirement
        /// before  <i> System.Diagnostics.Process.Start <i/> is called in the run
        /// method of the Derived type.
        /// </summary>
        public class UserCannotImpersonateException : Exception
        {
            // construction
            /// <summary>
            /// A policy was launched that has the IsImpersonated flag set to true but the
            /// launched Policy did not call ScriptActivity.resetImpersonationRequirement
            /// before  <i> System.Diagnostics.Process.Start <i/> is called in the run
            /// method of the Derived type.
            /// </summary>
            public UserCannotImpersonateException()
                : base()
            {
            }

            /// <summary>
            /// A policy was launched that has the IsImpersonated flag set to true but the
            /// launched Policy did not call ScriptActivity.resetImpersonationRequirement
            /// before  <i> System.Diagnostics.Process.Start <i/> is called in the run
            /// method of the Derived type.
            /// </summary>
            /// <param name="message">Message for the exception</param>
            public UserCannotImpersonateException(string message)
                : base(message)
            {
            }
            /// <summary>
            /// A policy was launched that has the IsImpersonated flag set to true but the
            /// launched Policy did not call ScriptActivity.resetImpersonationRequirement
            /// before  <i> System.Diagnostics.Process.Start <i/> is called in the run
            /// method of the Derived type.
            /// </summary>
            /// <param name="message">Message for the exception</param>
            /// <param name="innerException">Contains the caught exception</param>
            public UserCannotImpersonateException(string message, Exception innerException) :
                base(message, innerException)
            {
            }
        }


        /// <summary>
        /// An execution process has been started and the Shell argument has been set
        /// to PowerShell but the runspaces that are available must be at least the specific
        /// version deemed necessary for some policies to run. They may use the new host methods
        /// or they may use a function or method that is available in 2008 that is not avaialble
        /// back in 2005.
        /// </summary>
        public class PowerShellVersionException : Exception
        {
            // construction
            /// <summary>
            /// An execution process has been started and the Shell argument has been set
            /// to PowerShell but the runspaces that are available must be at least the specific
            /// version deemed necessary for some policies to run. They may use the new host methods
            /// </summary>
            public PowerShellVersionException()
                : base()
            {
            }

            /// <summary>
            /// An execution process has been started and the Shell argument has been set
            /// to PowerShell but the runspaces that are available must be at least the specific
            /// version deemed necessary for some policies to run. They may use the new host methods
            /// </summary>
            /// <param name="message">Message for the exception</param>
            public PowerShellVersionException(string message)
                : base(message)
            {
            }
            /// <summary>
            /// An execution process has been started and the Shell argument has been set
            /// to PowerShell but the runspaces that are available must be at least the specific
            /// version deemed necessary for some policies to run. They may use the new host methods
            /// </summary>
            /// <param name="message">Message for the exception</param>
            /// <param name="innerException">Contains the caught exception</param>
            public PowerShellVersionException(string message, Exception innerException) :
                base(message, innerException)
            {
            }
        }
    }
}
