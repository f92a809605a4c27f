/*
 * Tracks, per UNC path, which task IDs hold a reference to it in one process-wide static
 * dictionary; the count is the number of distinct task IDs, and a path is dropped once its last
 * task is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace dradaria.agent.framework.util
{
    public class NetworkShareFileCopyManager
    {
        private static Dictionary<String, List<int>> m_refList = new Dictionary<string,List<int>>();
        public static object nsfcmLock = new object();

        public static void incrementFileReference(String UNCPATH, int taskID)
        {
            if (m_refList.ContainsKey(UNCPATH))
            {
                // A task already listed for the path is not added again, so repeated increments
                // from one task count once.
                if (!m_refList[UNCPATH].Contains(taskID))
                {
                    m_refList[UNCPATH].Add(taskID);
                }
            }
            else
            {
                List<int> nl = new List<int>();
                nl.Add(taskID);
                m_refList.Add(UNCPATH, nl);
            }
        }

        public static void decrementFileReference(String UNCPATH, int taskID)
        {
            if (m_refList.ContainsKey(UNCPATH))
            {
                if (m_refList[UNCPATH].Contains(taskID))
                    m_refList[UNCPATH].Remove(taskID);

                // Removing the last task deletes the key, so getFileReferenceCount then returns 0
                // through its missing-key branch.
                if (m_refList[UNCPATH].Count == 0)
                    m_refList.Remove(UNCPATH);
            }
        }

        public static long getFileReferenceCount(String UNCPath)
        {
            if (m_refList.ContainsKey(UNCPath) && m_refList[UNCPath] != null)
                return m_refList[UNCPath].Count;
            else
                return 0;
        }
    }
}
