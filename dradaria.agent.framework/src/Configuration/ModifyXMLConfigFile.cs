/*
 * Rewrites an XML configuration file in place. Single-value items replace the text of every node
 * their XPath matches, and multi-value items append new child elements. modify() loads the
 * document into the shared doc field, applies the single-value items and then the multi-value
 * items, and saves to the same filename. Any exception stops the run before the save, and the
 * outcome comes back as a ConfigResult whose data holds the exception under the key "Exception".
 */
using System;
using System.Collections;
using System.Xml;

using log4net;

namespace dradaria.agent.framework.Configuration
{
    public class ModifyXMLConfigFile
    {
        private ModifiableSingleValueConfigItem[] configItems;
        private ModifiableMultiValueConfigItem[] multiValueConfigItems;
        private XmlDocument doc;
        private string filename;

        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(ModifyXMLConfigFile)));

        /// <summary>
        /// A null item array is replaced by an empty one, so the update loops run zero times
        /// instead of throwing.
        /// </summary>
        public ModifyXMLConfigFile(String filename, ModifiableSingleValueConfigItem[] configItems, ModifiableMultiValueConfigItem[] multiValueConfigItems)
        {
            this.filename = filename;

            if (configItems != null)
            {
                this.configItems = configItems;
            }
            else
            {
                this.configItems = new ModifiableSingleValueConfigItem[0];
            }

            if (multiValueConfigItems != null)
            {
                this.multiValueConfigItems = multiValueConfigItems;
            }
            else
            {
                this.multiValueConfigItems = new ModifiableMultiValueConfigItem[0];
            }
        }

        public ConfigResult modify()
        {
            Hashtable externalHash = new Hashtable();
            bool success = true;
            ConfigResult result;
            try
            {
                doc = new XmlDocument();
                // Both update methods query the doc field, so they are only valid after this load.
                doc.Load(filename);

                updateConfigItems();
                updateMultiValueConfigItems();

                // Reached only when both update passes finish. An exception from either pass skips
                // the save, so the file on disk is not rewritten.
                doc.Save(filename);
            }
            catch (Exception e)
            {
                Logger.Error(filename, e);
                externalHash.Add("Exception", e);
                success = false;
            }
            finally
            {
                // The result is built in finally and returned after it. On success the hash is
                // empty; on failure it holds the caught exception.
                if (success)
                {
                    result = new ConfigResult(ConfigResult.Type.SUCCESS, externalHash);
                }
                else
                {
                    result = new ConfigResult(ConfigResult.Type.FAIL, externalHash);
                }
            }
            return result;
        }

        private void updateConfigItems()
        {
            for (int i = 0; i < configItems.Length; i++)
            {
                ModifiableSingleValueConfigItem item = configItems[i];
                String path = item.getPath();

                try
                {
                    // Every node matched by the path gets the same value. A path that matches
                    // nothing is logged and skipped rather than treated as a failure.
                    XmlNodeList elements = doc.SelectNodes(path);
                    if (elements.Count == 0)
                    {
                        Logger.Error("updateConfigItems:error:not found-" + path);
                        continue;
                    }

                    foreach (XmlNode element in elements)
                    {
                        element.InnerText = item.getValue().getValueCurrent();
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Modify:error:", e);
                    // The exception leaves the loop, so later items are not applied, and modify()
                    // reports FAIL.
                    throw e;
                }
            }
        }

        private void updateMultiValueConfigItems()
        {
            for (int j = 0; j < multiValueConfigItems.Length; j++)
            {
                ModifiableMultiValueConfigItem item = multiValueConfigItems[j];
                // Set when the full path already matches nodes. New elements then go beside those
                // nodes, under their parent, instead of inside the matched node.
                bool parentUpdateOnly = false;

                if (item != null)
                {
                    String path = item.getPath();
                    String[] values = item.getValues();

                    try
                    {
                        // For example, if "/a/b/c" matches existing c nodes, new elements are
                        // appended under /a/b. If it matches nothing, "/a/b" itself is selected
                        // and used as the container.
                        XmlNodeList elements = doc.SelectNodes(path);
                        if (elements.Count == 0)
                        {
                            // A path with no '/' gives -1 here, so Substring throws and the whole
                            // modify() call fails.
                            int pos = path.LastIndexOf('/');
                            // remove last
                            String parentpath = path.Substring(0, pos);
                            elements = doc.SelectNodes(parentpath);
                            if (elements.Count == 0)
                            {
                                // Neither path matches, so this item is logged and skipped and
                                // later multi-value items are still applied.
                                Logger.Error("updateMultiValueItems:error:not found-" + path);
                                continue;
                            }
                        }
                        else
                        {
                            parentUpdateOnly = true;
                        }
                        XmlNode parentELement = null;
                        // Only the last matched node survives the loop. With several matches, just
                        // that one node's parent (or that node itself) receives the new elements.
                        foreach (XmlNode element in elements)
                        {
                            if (parentUpdateOnly)
                            {
                                parentELement = element.ParentNode;
                            }
                            else
                            {
                                parentELement = element;
                            }
                        }

                        // Existing matching elements are never removed, so every modify() call
                        // appends another set of elements.
                        if (values.Length == 0)
                        {
                            //found the element, but there's no additional to add, so added empty element.
                            XmlNode newElement = doc.CreateElement(item.getName());
                            parentELement.AppendChild(newElement);
                        }
                        else
                        {
                            for (int i = 0; i < values.Length; i++)
                            {
                                XmlNode newElement = doc.CreateElement(item.getName());

                                // A null or empty value still produces an element; it is just left
                                // with no text.
                                if (values[i] != null && !values[i].Equals(""))
                                {
                                    newElement.InnerText = values[i];
                                }

                                parentELement.AppendChild(newElement);

                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.Debug("updateMultiValueItems:values=" + values[i]);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error("updateMultiValueItems:Query:" + path, e);
                        throw e;
                    }
                }
            }
        }
    }
}
