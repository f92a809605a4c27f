/*
 * Holds a named set of single-value and multi-value config items and finds them by ID. getCfg
 * looks through the single-value items first and then the multi-value ones, and turns a
 * multi-value match into a single-value item so that callers such as the XML writer can treat both
 * kinds alike. Each lookup scans its array in order, takes the first exact, case-sensitive ID
 * match and skips null entries.
 */
using System;
using System.Collections.Generic;

namespace dradaria.agent.framework.Configuration
{
	/// <summary>
	/// Serializable object
	/// Holder of the ConfigUtil data
	/// </summary>
	public class ConfigHolder
	{
		private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ConfigHolder)), null, null);
		
		
			
		private MultiValueConfigItem[] multiCfg;
		private SingleValueConfigItem[] singleCfg;
        private String name;

		/// <summary>
		/// Both lists are copied into arrays, so later changes to the lists are not seen here; this
		/// overload leaves the name null.
		/// </summary>
		public ConfigHolder(List<SingleValueConfigItem> singleValues, List<MultiValueConfigItem> multiValues)
		{
			singleCfg = singleValues.ToArray();
			multiCfg = multiValues.ToArray();
		}

        public ConfigHolder(String name, List<SingleValueConfigItem> singleValues, List<MultiValueConfigItem> multiValues)
        {
            this.name = name;
            singleCfg = singleValues.ToArray();
            multiCfg = multiValues.ToArray();
        }

        public String Name
        {
            get { return name; }
            set { name = value; }
        }

		/// <summary>
		/// Returns the internal array itself, so changes to its elements show up in every later
		/// lookup.
		/// </summary>
		public MultiValueConfigItem[] getMultiValueItems()
		{
			return multiCfg;
		}

		public  SingleValueConfigItem[] getSingleValueItems()
		{
			return singleCfg;
		}

        public SingleValueConfigItem getCfg(String id)
        {
            SingleValueConfigItem singleCfg = getSingleValue(id);

            if (singleCfg != null)
                return singleCfg;

            MultiValueConfigItem multiCfg = getMultiValue(id);

            // The multi-value item is wrapped using its name, two null arguments and its ID, with
            // the ID passed again as the last argument; each call builds a new object.
            if (multiCfg != null)
                return new SingleValueConfigItem(multiCfg.getName(), multiCfg.getID(), null, null, multiCfg.getID());

            return null;
        }

        private SingleValueConfigItem getSingleValue(String id)
        {
            for (int i = 0; i < singleCfg.Length; i++)
            {
                // A null entry makes getName throw; the catch only logs that, and the null check
                // below then skips the entry.
                try
                {
                    debug(singleCfg[i].getName(), 4);
                }
                catch (Exception)
                {
                    debug("getSingleValue:Name is Null for index:" + i, 5);
                }
                if ((singleCfg[i] != null) && (singleCfg[i].getID() != null) && (singleCfg[i].getID().Equals(id)))
                {
                    return singleCfg[i];
                }
            }
            return null;
        }

        private MultiValueConfigItem getMultiValue(String id)
        {
            for (int i = 0; i < multiCfg.Length; i++)
            {
                try
                {
                    debug("getMultiValue:Name :" + multiCfg[i].getName(), 4);
                }
                catch (Exception)
                {
                    debug("getMultiValue:Name is Null for index:" + i, 5);
                }
                if ((multiCfg[i] != null) && (multiCfg[i].getID() != null) && (multiCfg[i].getID().Equals(id)))
                {
                    return multiCfg[i];
                }
            }
            return null;
        }

        private void debug(String msg, int level)
        {
            // Only level 5 messages reach the logger, and only when debug logging is enabled.
            if ((level == 5) && (Logger.IsDebugEnabled))
                Logger.Debug(msg);

        }
	}
}
