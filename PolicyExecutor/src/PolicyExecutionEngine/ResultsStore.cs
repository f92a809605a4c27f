using System;
using System.Collections.Generic;
using System.Linq;
using PolicyExecutor;

namespace PolicyExecutionEngine
{
    /// <summary>
    /// Thrown when a policy instance is not found in the ResultsStore.
    /// </summary>
    public class PolicyNotFoundException : System.Exception
    {
        public PolicyNotFoundException() { }
        public PolicyNotFoundException(String message) : base(message) { }
        public PolicyNotFoundException(String message, System.Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// The ResultsStore class holds all the policies run on the engine.
    /// </summary>
    public class ResultsStore
    {
        /// <summary>
        /// ResultsDirectory defines the locaiton to save the agentx log.
        /// </summary>
        public static string ResultsDirectory { get; set; }

        /// <summary>
        /// The store is static, so all policy runs in the process share it and every access goes
        /// through storeLock.
        /// </summary>
        private static Dictionary<String, Policy> store = new Dictionary<String, Policy>();
        private static readonly object storeLock = new object();

        /// <summary>
        /// Add a policy to the ResultsStore collection.
        /// </summary>
        /// <param name="strPolicyInstanceId">The policy instanid to reference.</param>
        /// <param name="pol">A policy object.</param>
        public static void Add(String strPolicyInstanceId, Policy pol)
        {
            // Adding an existing instance ID replaces its policy instead of throwing.
            lock (storeLock)
            {
                if (store.ContainsKey(strPolicyInstanceId))
                    store[strPolicyInstanceId] = pol;
                else
                    store.Add(strPolicyInstanceId, pol);
            }
        }

        /// <summary>
        /// Retrieve a policy from the ResultsStore.
        /// </summary>
        /// <param name="strPolicyInstanceId">The policy instanid to reference.</param>
        /// <returns>A instance of the policy.</returns>
        public static Policy GetPolicy(String strPolicyInstanceId)
        {
            lock (storeLock)
            {
                // Unknown IDs raise PolicyNotFoundException instead of the dictionary's
                // KeyNotFoundException.
                if (!store.ContainsKey(strPolicyInstanceId))
                    throw new PolicyNotFoundException("Policy Instance not found: " + strPolicyInstanceId);

                return store[strPolicyInstanceId];
            }
        }

        /// <summary>
        /// Update the status of the policy in the ResultsStore.
        /// </summary>
        /// <param name="strPolicyInstanceId">The policy instanid to reference.</param>
        /// <param name="status">The PolicyStatus indicator to use.</param>
        public static void UpdateStatus(String strPolicyInstanceId, PolicyStatus status)
        {
            // Every setter checks the key and writes while holding the lock, so the check and the
            // write happen as one step.
            lock (storeLock)
            {
                if (store.ContainsKey(strPolicyInstanceId))
                    store[strPolicyInstanceId].Status = status;
                else
                    throw new PolicyNotFoundException("Policy Instance not found: " + strPolicyInstanceId);
            }
        }

        /// <summary>
        /// Retrieve the status for a policy instance ID.
        /// </summary>
        /// <param name="strPolicyInstanceId">The policy instanid to reference.</param>
        /// <returns>The PolicyStatus indicator to use for the instance.</returns>
        public static PolicyStatus GetStatus(String strPolicyInstanceId)
        {
            lock (storeLock)
            {
                if (store.ContainsKey(strPolicyInstanceId))
                    return store[strPolicyInstanceId].Status;

                throw new PolicyNotFoundException("Policy Instance not found: " + strPolicyInstanceId);
            }
        }

        /// <summary>
        /// Set the start time for a policy instance
        /// </summary>
        /// <param name="strPolicyInstanceId">The policy instanid to reference.</param>
        public static void SetStartTime(String strPolicyInstanceId)
        {
            lock (storeLock)
            {
                if (store.ContainsKey(strPolicyInstanceId))
                    store[strPolicyInstanceId].StartTime = System.DateTime.Now;
                else
                    throw new PolicyNotFoundException("Policy Instance not found: " + strPolicyInstanceId);
            }
        }

        /// <summary>
        /// Retrieve the start time for a policy instance
        /// </summary>
        /// <param name="strPolicyInstanceId">The policy instanid to reference.</param>
        /// <returns>A DateTime object</returns>
        public static System.DateTime GetStartTime(String strPolicyInstanceId)
        {
            lock (storeLock)
            {
                if (store.ContainsKey(strPolicyInstanceId))
                    return store[strPolicyInstanceId].StartTime;

                throw new PolicyNotFoundException("Policy Instance not found: " + strPolicyInstanceId);
            }
        }

        /// <summary>
        /// Set the end time for a policy instance
        /// </summary>
        /// <param name="strPolicyInstanceId">The policy instanid to reference.</param>
        public static void SetEndTime(String strPolicyInstanceId)
        {
            lock (storeLock)
            {
                if (store.ContainsKey(strPolicyInstanceId))
                    store[strPolicyInstanceId].EndTime = System.DateTime.Now;
                else
                    throw new PolicyNotFoundException("Policy Instance not found: " + strPolicyInstanceId);
            }
        }

        /// <summary>
        /// Retrieve the end time for a policy instance
        /// </summary>
        /// <param name="strPolicyInstanceId">The policy instanid to reference.</param>
        /// <returns>A DateTime object</returns>
        public static System.DateTime GetEndTime(String strPolicyInstanceId)
        {
            lock (storeLock)
            {
                if (store.ContainsKey(strPolicyInstanceId))
                    return store[strPolicyInstanceId].EndTime;

                throw new PolicyNotFoundException("Policy Instance not found: " + strPolicyInstanceId);
            }
        }

        /// <summary>
        /// Set the results location for a policy instance
        /// </summary>
        /// <param name="strPolicyInstanceId">The policy instanid to reference.</param>
        /// <param name="strResloc">The string representation of the location of the results for the policy</param>
        public static void SetResultsLocation(String strPolicyInstanceId, String strResloc)
        {
            try
            {
                // Unknown IDs raise PolicyNotFoundException and the store is not changed.
                lock (storeLock)
                {
                    if (store.ContainsKey(strPolicyInstanceId))
                        store[strPolicyInstanceId].ResultsLocation = strResloc;
                    else
                        throw new PolicyNotFoundException("Policy Instance not found: " + strPolicyInstanceId);
                }
            }
            catch (System.Exception e) { throw e; }
        }

        /// <summary>
        /// Retrieve the result location for a policy instance
        /// </summary>
        /// <param name="strPolicyInstanceId">The policy instanid to reference.</param>
        /// <returns>A string</returns>
        public static String GetResultsLocation(String strPolicyInstanceId)
        {
            try { lock (storeLock)
                {
                    if (store.ContainsKey(strPolicyInstanceId))
                        return store[strPolicyInstanceId].ResultsLocation;

                    throw new PolicyNotFoundException("Policy Instance not found: " + strPolicyInstanceId);
                }
            }
            catch (System.Exception e) { throw e; }                        
        }

        /// <summary>
        /// Set the results for a policy instance
        /// </summary>
        /// <param name="strPolicyInstanceId">The policy instanid to reference.</param>
        /// <param name="strResults">The string representation of the results for the policy</param>
        public static void SetResults(String strPolicyInstanceId, String strResults)
        {
            try 
            {
                lock (storeLock)
                {
                    if (store.ContainsKey(strPolicyInstanceId))
                        store[strPolicyInstanceId].Results = strResults;
                    else
                        throw new PolicyNotFoundException("Policy Instance not found: " + strPolicyInstanceId);
                }
            }
            catch (System.Exception e) { throw e; }
        }

        /// <summary>
        /// Retrieve the results for a policy instance
        /// </summary>
        /// <param name="strPolicyInstanceId">The policy instanid to reference.</param>
        /// <returns>A string containing the results.</returns>
        public static String GetResults(String strPolicyInstanceId)
        {
            try 
            { lock (storeLock)
                {
                    if (store.ContainsKey(strPolicyInstanceId))
                        return store[strPolicyInstanceId].Results;

                    throw new PolicyNotFoundException("Policy Instance not found: " + strPolicyInstanceId);
                }
            }
            catch (System.Exception e) { throw e; }
        }

        /// <summary>
        /// Append the error string in a policy instance.
        /// </summary>
        /// <param name="strPolicyInstanceId">The policy instanid to reference.</param>
        /// <param name="strError">The string representation of the error for the policy</param>
        public static void AppendError(String strPolicyInstanceId, String strError)
        {
            try
            {
                lock (storeLock)
                {
                    // Errors build up by concatenation; a null Error plus a string is just that
                    // string.
                    if (store.ContainsKey(strPolicyInstanceId))
                        store[strPolicyInstanceId].Error += strError;
                    else
                    {
                        // Here an unknown ID first gets a new Policy holding the error, and the
                        // exception is thrown after that. The caller sees the exception, but the
                        // entry remains, so later calls for the same ID find it.
                        store.Add(strPolicyInstanceId, new Policy());
                        store[strPolicyInstanceId].Error += strError;
                        throw new PolicyNotFoundException("Policy Instance not found: " + strPolicyInstanceId);
                    }
                }
            }
            catch (System.Exception e) { throw e; }
        }

        /// <summary>
        /// Set the error string in a policy instance
        /// </summary>
        /// <param name="strPolicyInstanceId">The policy instanid to reference.</param>
        /// <param name="strError">The string representation of the error for the policy</param>
        public static void SetError(String strPolicyInstanceId, String strError)
        {
            try 
            { lock (storeLock)
                {
                    if (store.ContainsKey(strPolicyInstanceId))
                        store[strPolicyInstanceId].Error = strError;
                    else
                    {
                        // Like AppendError, an unknown ID gets a new entry holding the error
                        // before the exception is thrown.
                        store.Add(strPolicyInstanceId, new Policy());
                        store[strPolicyInstanceId].Error += strError;
                        throw new PolicyNotFoundException("Policy Instance not found: " + strPolicyInstanceId);
                    }
                }
            }
            catch (System.Exception e) { throw e; }
        }

        /// <summary>
        /// Retrieve the error string for a policy instance
        /// </summary>
        /// <param name="strPolicyInstanceId">The policy instanid to reference.</param>
        /// <returns>A string containing the error.</returns>
        public static String GetError(String strPolicyInstanceId)
        {
            try 
            { lock (storeLock)
                {
                    if (store.ContainsKey(strPolicyInstanceId))
                        return store[strPolicyInstanceId].Error;
                    
                    throw new PolicyNotFoundException("Policy Instance not found: " + strPolicyInstanceId);
                }
            }
            catch (System.Exception e) { throw e; }
        }

        /// <summary>
        /// Retrieve the policyID for a policy instance ID
        /// </summary>
        /// <param name="strPolicyInstanceId">The policy instanid to reference.</param>
        /// <returns>A string ID</returns>
        public static String GetPolicyID(String strPolicyInstanceId)
        {
            try 
            { lock (storeLock)
                {
                    // PolicyID is read-only here; it comes from the Policy object passed to Add.
                    if (store.ContainsKey(strPolicyInstanceId))
                        return store[strPolicyInstanceId].PolicyID;
                    
                    throw new PolicyNotFoundException("Policy Instance not found: " + strPolicyInstanceId);
                }
            }
            catch (System.Exception e) { throw e; }
        }

        /// <summary>
        /// Set the exit code for a policy.
        /// </summary>
        /// <param name="strPolicyInstanceId">The policy instanid to reference.</param>
        /// <param name="iExitCode">The exit code to record for the policy instance</param>
        public static void SetExitCode(String strPolicyInstanceId, int iExitCode)
        {
            try 
            { lock (storeLock)
                {
                    // An exit code is recorded only for an ID already present; unknown IDs throw
                    // and nothing is stored.
                    if (store.ContainsKey(strPolicyInstanceId))
                        store[strPolicyInstanceId].ExitCode = iExitCode;
                    else
                        throw new PolicyNotFoundException("Policy Instance not found: " + strPolicyInstanceId);
                }
            }
            catch (System.Exception e) { throw e; }
        }
    }
}
