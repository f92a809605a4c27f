using System.Collections.Generic;
using System.IO;

namespace dradaria.agent.AVDefenderUtil	
{
	public class DateCompareFileInfo:IComparer<FileInfo>
	{
		/// <summary>
		/// Compares two FileInfo objects by last write time, newest first.
		/// </summary>
		/// <param name="fi1">FileInfo1</param>
		/// <param name="fi2">FileInfo2</param>
		public int Compare(FileInfo fi1,FileInfo fi2) 
		{
			// Equal times return 0, so sort order among them is unspecified. For example, 10:00
			// versus 11:00 returns 1, so 11:00 sorts first.
			if (fi1.LastWriteTime == fi2.LastWriteTime)
			{
				return 0;
			}
			else if (fi1.LastWriteTime < fi2.LastWriteTime)
			{
				return 1;
			}
			else
			{
				return -1;
			}
		}
	}
}
