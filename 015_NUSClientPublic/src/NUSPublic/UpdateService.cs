using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace NUSPublic
{
  /// <summary>
  /// The update cache service that a caching probe publishes over .NET Remoting (tcp://ip:port/UpdateService).
  /// Files are cached below CacheRoot, one folder per location and uuid, and are read back in blocks.
  /// </summary>
  public class UpdateService : MarshalByRefObject
  {
    private readonly Dictionary<string, Dictionary<string, string>> _updates = new Dictionary<string, Dictionary<string, string>>();

    public UpdateService(string cacheRoot)
    {
      CacheRoot = cacheRoot;
    }

    public string CacheRoot { get; private set; }

    public override object InitializeLifetimeService()
    {
      return null;
    }

    public void Hello()
    {
      if (!Directory.Exists(CacheRoot))
        throw new CachingLocationNotPresentException();
    }

    public void Submit(string uuid, string url, string filename, string name, string sizeNeededInBytes, string kbs, string version, string architecture, string language, bool recache)
    {
      var info = new Dictionary<string, string>
      {
        { "uuid", uuid }, { "url", url }, { "filename", filename }, { "name", name }, { "size", sizeNeededInBytes },
        { "kbs", kbs }, { "version", version }, { "architecture", architecture }, { "language", language }
      };
      var folder = Path.Combine(CacheRoot, uuid);
      var target = Path.Combine(folder, filename);
      if (recache || !File.Exists(target))
      {
        Directory.CreateDirectory(folder);
        using (var client = new WebClient())
          client.DownloadFile(url, target);
      }
      lock (_updates)
        _updates[uuid] = info;
    }

    public List<string> ListAllUpdates()
    {
      lock (_updates)
        return new List<string>(_updates.Keys);
    }

    public Dictionary<string, string> DownloadInfo(string uuid)
    {
      lock (_updates)
        return _updates.ContainsKey(uuid) ? new Dictionary<string, string>(_updates[uuid]) : new Dictionary<string, string>();
    }

    public byte[] Download(string uuid, string location, long offset, int size, out bool lastBlock)
    {
      if (!Directory.Exists(CacheRoot))
        throw new CachingLocationNotPresentException();
      var path = Path.Combine(Path.Combine(CacheRoot, uuid), Path.GetFileName(location));
      if (!File.Exists(path))
        throw new InvalidLocationException(path);
      using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
      {
        stream.Seek(offset, SeekOrigin.Begin);
        var buffer = new byte[Math.Max(0, Math.Min(size, stream.Length - offset))];
        var read = stream.Read(buffer, 0, buffer.Length);
        lastBlock = offset + read >= stream.Length;
        if (read == buffer.Length)
          return buffer;
        var result = new byte[read];
        Array.Copy(buffer, result, read);
        return result;
      }
    }
  }
}
