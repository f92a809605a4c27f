/*
 * Declares the calls a client makes to the remote update service, from a connectivity check to
 * block-wise file download.
 */
using System.Collections.Generic;

namespace NUSClientPublic
{
  /// <summary>
  /// Defines the methods provided by the update service client
  /// </summary>
  public interface IUpdateService
  {
    void Hello();
    
    void Submit(string uuid, string url, string filename, string name, string sizeNeededInBytes, string kbs, string version, string architecture, string language, bool recache);

    List<string> ListAllUpdates();

    Dictionary<string, string> DownloadInfo(string uuid);

    /// <summary>
    /// In UpdateService, destination must be an existing directory; it then comes back with "\\"
    /// and filename appended.
    /// </summary>
    DownloadStatus Download(string uuid, string location, string filename, long fileSize, string checksum, ref string destination);
  }
}
