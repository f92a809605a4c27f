/*
 * Extends ConfigItem with an array of string values, copied element by element into its own array.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace dradaria.agent.framework.Configuration
{
	public class MultiValueConfigItem : ConfigItem
	{
		private string[] valueArray;
		public MultiValueConfigItem(string name, string id, 
			IList att, IList pointers, string[] values) :
			base (name,id,att,pointers)
		{
			 
				try
				{
					// A null values argument throws here. The catch prints the stack trace, and
					// valueArray stays null.
					valueArray = new string[values.Length];
					for (int i = 0; i < values.Length; i++)
					{
						valueArray[i] = values[i];
					}
				}
				catch(Exception e)
				{
					System.Console.WriteLine(e.StackTrace);
				}
		}

		public string[] getValues()
		{
			return valueArray;
		}

	}
}
