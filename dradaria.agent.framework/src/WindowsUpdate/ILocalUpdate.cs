using System.Collections.Generic;

namespace dradaria.agent.framework.WindowsUpdate
{
    /// <summary>
    /// Adds the updates installed on the machine that the list does not already hold.
    /// </summary>
    public interface ILocalUpdate
    {
        void GetInstalledUpdates(ref List<UpdateInfo> updates);
    }
}
