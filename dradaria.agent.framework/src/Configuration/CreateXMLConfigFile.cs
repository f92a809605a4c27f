/*
 * Rebuilds an XML config file from a ConfigHolder's single-value and multi-value items. create
 * starts a fresh document, and WriteSingleValueItems builds the whole tree from the root item,
 * following pointer IDs through the holder and recursing in addNodes. Only after that does
 * AddMultipleValueItems replace placeholder elements with one element per value, because that step
 * queries the finished tree. The document is then saved to the configured file, and the outcome is
 * returned as a ConfigResult.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;


namespace dradaria.agent.framework.Configuration
{
	/// <summary>
	/// This function will accept chunks, and recreate config file based on this chunks
	/// The chunks are MultiValueConfigItem[] and SingleValueConfigItem[]
	/// This is an outcome of processing XML file in OutputFileConfigHolder format to
	/// MultiValueConfigItem[] and SingleValueConfigItem[]
	/// </summary>

	public class CreateXMLConfigFile
	{
		//Logger
		private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(CreateXMLConfigFile)), null, null);

		//Config elements
		SingleValueConfigItem[] configItems;
		XmlDocument doc;
		String filename;
		MultiValueConfigItem[] multiValueConfigItems;

        IList<KeyValuePair<String, String>> rootInnerAttributes;
        ConfigHolder cfgHolder;

		//Constructor
		public CreateXMLConfigFile(OutputFileConfigHolder config)
		{
            cfgHolder = config.getData();
			configItems=config.getData().getSingleValueItems();
			multiValueConfigItems=config.getData().getMultiValueItems();
			filename=config.getFileName();
			// This value replaces the field initializer of 1, because field initializers run
			// before the constructor body.
			rootConfigItemIndex = config.getRootIndex();
            rootInnerAttributes = config.getRootInnerAttributes();
		}

		public ConfigResult create()
		{
			Hashtable result = new Hashtable();
			bool successful = true;
			ConfigResult configResult;
			//Create doc
			try
			{
				doc=new XmlDocument();
				WriteSingleValueItems();
				AddMultipleValueItems();
				debug(doc.InnerXml, 5);
				XmlTextWriter writer= new XmlTextWriter(filename,null);
				writer.Formatting = System.Xml.Formatting.Indented;
				writer.Indentation = 4;
				doc.Save(writer);
				writer.Close();
				result.Add("Filename", filename);
				// If the root was never attached because WriteSingleValueItems caught an error,
				// FirstChild is null and this line throws, so the result becomes FAIL with the
				// exception stored.
				result.Add("Name", doc.FirstChild.Name);
			}
			catch(Exception e)
			{
				Logger.Error(filename, e);
				result.Add("Exception", e);
				successful = false;
			}
			finally
			{
				// On success the table holds Filename and Name, which is the root element's name;
				// on failure it holds the Exception.
				if (successful)
					configResult = new ConfigResult(ConfigResult.Type.SUCCESS, result);
				else
					configResult = new ConfigResult(ConfigResult.Type.FAIL, result);
			}
			return configResult;
		}

		private void AddMultipleValueItems()
		{
			for(int i=0; i<multiValueConfigItems.Length; i++)
			{
				MultiValueConfigItem multiItem = multiValueConfigItems[i];
				updateMultiValueItems(multiItem.getID(), multiItem.getName(),multiItem.getValues());
			}
			return;
		}

        int rootConfigItemIndex = 1;

        private void WriteSingleValueItems()
        {
            try
            {

                // The item at the root index names the root element; an index past the end of the
                // array throws and is only logged, leaving the document empty.
                IList attrList = configItems[rootConfigItemIndex].getAttributes();
                IList pointerList = configItems[rootConfigItemIndex].getPointers();


                XmlNode systemNode = doc.CreateElement(configItems[rootConfigItemIndex].getName());

                
                
                foreach (KeyValuePair<String, String> attr in this.rootInnerAttributes)
                {
                    XmlAttribute atttNode = doc.CreateAttribute(attr.Key);
                    atttNode.Value = attr.Value;
                    systemNode.Attributes.Append(atttNode);
                }

                XmlNode node;
                // Each attribute entry becomes a child element, not an XML attribute, whose text
                // is the first string of its array; null or empty text leaves the element empty.
                if (attrList != null)
                foreach (KeyValuePair<String, String[]> kvp in attrList)
                {
                    String[] nameValue = kvp.Value;
                    String value = nameValue[0];

                    node = doc.CreateElement(kvp.Key);
                    if ((value != null) && (!value.Equals("")))
                        node.InnerText = value;
                    systemNode.AppendChild(node);
                    debug("WriteSingleValueItems:Attribute Name:" + kvp.Key, 5);
                }

                SingleValueConfigItem subConfigItem;
                if (pointerList != null)
                foreach (KeyValuePair<String, String> kvp in pointerList)
                {
                    // Pointer values are IDs resolved through the holder; an ID that matches no
                    // item is skipped, and each item found is written together with its whole
                    // subtree.
                    subConfigItem = cfgHolder.getCfg(kvp.Value);

                    if (subConfigItem != null)
                    {
                        debug("WriteSingleValueItems:Pointer Name:" + subConfigItem.getName(), 5);

                        addNodes(ref subConfigItem, ref systemNode);
                    }
                }
                // The root is attached only after its subtree is complete, so any exception above
                // leaves the document without a root.
                doc.AppendChild(systemNode);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

		
		/// <summary>
		/// Builds the element for n the same way as the root's children, recurses into its
		/// pointers, and appends it to r last; an exception drops only this element and its
		/// subtree, and sibling elements are still written.
		/// </summary>
		private void addNodes(ref SingleValueConfigItem n, ref XmlNode r) {
			try
			{
				debug("addNodes:ConfigItem name is:" + n.getName(), 5);
				XmlNode healthMonitorNode =doc.CreateElement(n.getName());
				String value=n.getValue();
			
				if ((value !=null) && (!value.Equals("")))
					healthMonitorNode.InnerText=value;

				IList attrList=n.getAttributes();
				IList pointerList=n.getPointers();
				
				if (attrList != null)
				{
					foreach (KeyValuePair<String,String[]> kvp in attrList)
					{
						String[] nameValue=kvp.Value;
						String value2=nameValue[0];

						XmlNode att=doc.CreateElement(kvp.Key);
						debug("addNodes:Attribute Name:" + kvp.Key, 5);

						if ((value2 !=null) && ( !value2.Equals("")))
							att.InnerText = value2;
							
						healthMonitorNode.AppendChild(att);
					}
				}

				SingleValueConfigItem subConfigItem;

				if (pointerList != null)
				{
					debug("addNodes:ConfigItem pointer array length=" + pointerList.Count, 5);
					foreach (KeyValuePair<String,String> kvp2 in pointerList)
					{
						
						subConfigItem=cfgHolder.getCfg((String)kvp2.Value);
		
						if (subConfigItem != null)
							addNodes(ref subConfigItem, ref healthMonitorNode);
					}
				}
		
				debug("addNodes:Adding a Node(==>" + healthMonitorNode.Name + " to " + r.Name, 5);
				r.AppendChild(healthMonitorNode);
		
			}
			catch(Exception e)
			{
				Logger.Error("addNodes:UUID/name:" + n.getID() + "/" + n.getName(), e);
			}

		}

		private void updateMultiValueItems(String id, String name,String[] values) {

			// Selects elements named name whose text equals id; for example, name server and id
			// abc match a server element with text abc. A name or id that makes the query invalid
			// throws and is only logged.
			String query="//" + name + "[ text()='" + id + "']";

			try
			{

				XmlNodeList list=doc.SelectNodes(query);

				if (list.Count == 0) //not Existing ID - nothing to do
				{	
					//DO NOTHING
				}
				else //there is node to be replaced
				{
					XmlNode childNode=null;
					XmlNode parentNode=null;
					// Only the last match is kept, so when several elements match, only the last
					// one is replaced.
					foreach (XmlNode x in list)
					{
						childNode=x;
						System.Console.WriteLine(childNode.ParentNode.Name);
						parentNode=childNode.ParentNode;
					}

					parentNode.RemoveChild(childNode);
					
					//Add new child/children
					if (values.Length == 0)
					{
						// An empty value array still leaves one empty element under the parent.
						XmlNode n = doc.CreateElement(name);
						parentNode.AppendChild(n);
					}
					else
					{
						
						// Each value becomes its own element appended at the end of the parent,
						// not at the removed node's position; for example, values a and b give two
						// server elements with those texts.
						for(int i=0;i<values.Length;i++)
						{
							XmlNode n = doc.CreateElement(name);
							if ((values[i] != null) && (!values[i].Equals("")))
								n.InnerText = values[i];
							parentNode.AppendChild(n);
							debug("updateMultiValueItems:values=" + values[i], 5);
	
						}
					}
				}
				
			}
			catch(Exception e)
			{
				Logger.Error("updateMultiValueItems:Query:" + query, e);
			}
		}
		private void debug(String msg, int level) {
			if ((level == 7) && (Logger.IsDebugEnabled))
				Logger.Debug(msg);
		
		}
	}

}
