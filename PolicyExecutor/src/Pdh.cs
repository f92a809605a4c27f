/*
 * Wraps the Windows PDH lookup that turns a performance counter index into its counter name.
 */
using System.Text;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace PolicyExecutor
{
   public class Pdh
   {
      /// <summary>
      /// The import uses the ANSI character set, so the machine name is marshalled as an LPStr and
      /// the name buffer holds single-byte text.
      /// </summary>
      [DllImport("pdh.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
      private extern static long PdhLookupPerfNameByIndex([MarshalAs(UnmanagedType.LPStr)] string MachineName, uint dwNameIndex, System.Text.StringBuilder lpNameBuffer, ref uint nNameBufferSize);

      public static string LookupCounterNameByIndex(uint NameIndex)
      {
         // Size and the StringBuilder capacity are both 1024 characters. A null machine name makes
         // the lookup use the local computer.
         uint size = 1024;
         System.Text.StringBuilder temp = new System.Text.StringBuilder(1024);
         PdhLookupPerfNameByIndex(null, NameIndex, temp, ref size);            
         return temp.ToString();
      }
   }
}
