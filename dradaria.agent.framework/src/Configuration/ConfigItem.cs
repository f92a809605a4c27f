/*
 * Holds one configuration entry: a name, an id, an attribute list and a pointer list. These are
 * passed once to the constructor and read back through the getters. The constructor checks nothing
 * beyond logging. A null name or id is logged as an error but still stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace dradaria.agent.framework.Configuration
{
	public class ConfigItem
	{
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ConfigItem)));

		protected IList att;
		protected string id;
		protected string name;
		protected IList pointers;

		public ConfigItem(string name, string id, IList att, IList pointers)
		{

			try
			{
				// id
				this.id = id; 
				if(id == null)
					Logger.Error("ConfigItem:Constructor: id cannot be null, check the config xml");			
				// name
				this.name = name; 
				if(name == null)
					Logger.Error("ConfigItem:Constructor: name cannot be null, check the config xml");			

				// attributes
				if (att != null)
				{
                    // Each element of att is cast to KeyValuePair<string,string[]>. An element of
                    // another type throws, and the catch below logs it. In that case att and
                    // pointers stay unassigned, because they are only set after both loops.
                    foreach (KeyValuePair<string,string[]> attribute in att)
					{
                        string[] values = attribute.Value;
						// Only the first value of each attribute is logged, and only when the
						// array is non-empty and that value is non-null.
						if(values.Length > 0 && values[0] != null)
						{
							if(Logger.IsDebugEnabled)
								Logger.Debug("ConfigItem:Constructor:Key/value=" + attribute.Key + "/" + values[0]);
						}

					}
				}
				else
				{
					if(Logger.IsDebugEnabled)
						Logger.Debug("ConfigItem:Constructor: Attributes are null for" + name + "/" + id);
				}
				// pointers
				if (pointers != null)
				{
					// Pointers are expected as KeyValuePair<string,string>. A mismatched element
					// takes the same exception path as the attributes.
					foreach(KeyValuePair<string,string> pointer in pointers)
					{
						if(Logger.IsDebugEnabled)
							Logger.Debug("ConfigItem:Constructor: Key/value=" + pointer.Key + "/" + pointer.Value);
					}
				}
				else
				{
					if(Logger.IsDebugEnabled)
						Logger.Debug("ConfigItem:Constructor: Pointers are null for" + name + "/" + id);
				}

				this.att = att;
				this.pointers = pointers; 
			}	
            catch (Exception e)
			{
				Logger.Error("ConfigItem:Constructor:",e);
			}
		}

		/// <summary>
		/// Returns the list instance given to the constructor, not a copy, or null if none was
		/// stored.
		/// </summary>
		public IList getAttributes()
		{
			return att;
		}

		public string getID()
		{
			return id;
		}

		public string getName()
		{
			return name;
		}

		public IList getPointers()
		{
			return pointers;
		}

	}
	// end class ConfigItem 
}
