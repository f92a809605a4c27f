using System;
using System.Collections.Generic;
using System.Threading;
using PolicyExecutionEngine;
using PolicyExecutor;

namespace TorreDex
{
    /// <summary>
    /// The policy queue. Policies run one at a time, in the order they were queued, on one
    /// background thread that AmpReader executes them on.
    /// </summary>
    public sealed class PolicyHandler
    {
        private const string MODULE = "PolicyHandler";
        private static readonly PolicyHandler instance = new PolicyHandler();

        private readonly Queue<Policy> m_Queue = new Queue<Policy>();
        private readonly object m_QueueLock = new object();
        private Thread m_Worker;

        private PolicyHandler()
        {
        }

        public static PolicyHandler Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Queues the policy and starts the worker thread on first use.
        /// </summary>
        public void EnqueuePolicy(Policy policy)
        {
            lock (m_QueueLock)
            {
                m_Queue.Enqueue(policy);
                if (m_Worker == null)
                {
                    m_Worker = new Thread(work);
                    m_Worker.IsBackground = true;
                    m_Worker.Name = "PolicyHandler";
                    m_Worker.Start();
                }
                Monitor.Pulse(m_QueueLock);
            }
        }

        /// <summary>
        /// Drops the policies still waiting; each ends as done with an error saying it never ran.
        /// </summary>
        public void Clear()
        {
            lock (m_QueueLock)
            {
                while (m_Queue.Count > 0)
                {
                    Policy policy = m_Queue.Dequeue();
                    Logger.Info("Cleared from queue: " + policy.PolicyInstanceID, MODULE);
                    ResultsStore.SetError(policy.PolicyInstanceID, "Policy removed from the queue before it ran.");
                    ResultsStore.SetExitCode(policy.PolicyInstanceID, 1);
                    ResultsStore.UpdateStatus(policy.PolicyInstanceID, PolicyStatus.Done);
                }
            }
        }

        private void work()
        {
            while (true)
            {
                Policy policy;
                lock (m_QueueLock)
                {
                    while (m_Queue.Count == 0)
                    {
                        Monitor.Wait(m_QueueLock);
                    }
                    policy = m_Queue.Dequeue();
                }
                Logger.Info("Dequeued PolicyName: " + policy.PolicyName + " Instance: " + policy.PolicyInstanceID, MODULE);
                AmpReader.Instance.Execute(policy);
            }
        }
    }
}
