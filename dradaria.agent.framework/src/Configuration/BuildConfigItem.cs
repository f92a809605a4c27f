/*
 * Turns an array of T_Config records into a ConfigHolder by sorting each record into a
 * single-value or multi-value config item. populate walks the array in order and hands each record
 * to populateTConfig, which splits its complexValues into pointer and complex entries, then picks
 * the item kind from itemtype. Both result lists are instance fields, so a second populate call
 * appends every item again to the lists already filled.
 */
using dradaria.agent.framework.serverproxy;
using System;
using System.Collections.Generic;

namespace dradaria.agent.framework.Configuration
{
    public class BuildConfigItem
    {
        private T_Config[] cfg;

        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(CreateXMLConfigFile)));

        private List<MultiValueConfigItem> multiConfigItems = new List<MultiValueConfigItem>();
        private List<SingleValueConfigItem> singleConfigItems = new List<SingleValueConfigItem>();

        public BuildConfigItem(T_Config[] cfg)
        {
            this.cfg = cfg;
        }

        /// <summary>
        /// Yields one item per record in cfg, in array order; a null cfg throws before any item is
        /// built.
        /// </summary>
        public ConfigHolder populate()
        {
            for (int i = 0; i < cfg.Length; i++)
            {
                populateTConfig(cfg[i]);
            }

            return new ConfigHolder(singleConfigItems, multiConfigItems);
        }

        private void populateTConfig(T_Config cfgItem)
        {
            List<KeyValuePair<String, String[]>> tempComplexItemList = new List<KeyValuePair<String, String[]>>();
            List<KeyValuePair<String, String>> pointerItemList = new List<KeyValuePair<string, string>>();
            
            String displayname = cfgItem.key2;
            String name = cfgItem.key1;
            

            try
            {
                foreach (T_Config complexConfig in cfgItem.complexValues)
                {
                    // A pointer entry must carry exactly one value; entries with zero or several
                    // values are reported on the console and dropped, while every other valuetype
                    // keeps its whole values array. A null valuetype or complexValues throws here.
                    if (complexConfig.valuetype.Equals("pointer"))
                    {
                        String[] values = complexConfig.values;
                        if (values.Length == 0 || values.Length > 1)
                        {
                            Console.WriteLine("Pointer is bad size 0-" + complexConfig.key1 + "/" + complexConfig.key2);
                            continue;
                        }
                        pointerItemList.Add(new KeyValuePair<string, string>(complexConfig.key1, values[0]));
                    }
                    else
                    {
                        String[] values = complexConfig.values;
                        tempComplexItemList.Add(new KeyValuePair<String,String[]>(complexConfig.key1, values));
                    }
                }
            }
            catch(Exception e)
            {
               Logger.Error("populateTConfig:Error:",e);
               // Logged and rethrown, so one bad record stops populate and no ConfigHolder is
               // returned.
               throw e;
            }

            String[] vals = cfgItem.values;

            if (cfgItem.itemtype != null)
            {
                if (cfgItem.itemtype.Equals("multivalue"))
                {
                    multiConfigItems.Add(new MultiValueConfigItem(name, displayname, tempComplexItemList,pointerItemList, vals));
                    return;
                }
                else if (cfgItem.itemtype.Equals("singlevalue"))
                {
                    // Only the first value is kept: values {"a","b"} give "a", and a null or empty
                    // array gives null.
                    singleConfigItems.Add(new SingleValueConfigItem(name, displayname, tempComplexItemList, pointerItemList, (vals != null && vals.Length > 0) ? vals[0] : null));
                    return;
                }
                else
                {
                    // Any other itemtype string falls back to a single-value item built the same
                    // way as singlevalue.
                    singleConfigItems.Add(new SingleValueConfigItem(name, displayname, tempComplexItemList, pointerItemList, (vals != null && vals.Length > 0) ? vals[0] : null));

                    if (Logger.IsDebugEnabled)
                        Logger.Debug("populateTConfig: itemtype not single/multi for configitem:" + cfgItem.key1);
                }
                return;
               
            }
            else
            {
                // Unlike the typed branches, a missing itemtype keeps a value only when there is
                // exactly one non-null value, so {"a","b"} yields null here rather than "a".
                if (vals != null && vals.Length == 1 && vals[0] != null)
                    singleConfigItems.Add(new SingleValueConfigItem(name, displayname, tempComplexItemList, pointerItemList, vals[0]));
                else
                    singleConfigItems.Add(new SingleValueConfigItem(name, displayname, tempComplexItemList, pointerItemList, null));

                if (Logger.IsDebugEnabled)
                    Logger.Debug("populateTConfig: itemtype is NULL for configitem:" + cfgItem.key1);
            }
        }
    }
}
