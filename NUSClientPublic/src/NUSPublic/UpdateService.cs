/*
 * Serves cached update files to remote callers. Submit downloads a file from its URL into a folder
 * under CacheRoot named by the uuid, skipping the download when the file exists and recache is
 * off, and then records the submitted details under that uuid. DownloadInfo copies that record and
 * adds whether the file is present, its size and its MD5 checksum. Download then returns the file
 * in blocks from an offset the caller chooses, and flags the last one. Hello and Download throw
 * CachingLocationNotPresentException when CacheRoot is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace NUSPublic
{
  /// <summary>
  /// The update cache service that a caching probe publishes over .NET Remoting (tcp://ip:port/UpdateService).
  /// Files are cached below CacheRoot, one folder per location and uuid, and are read back in blocks.
  /// </summary>
  public class UpdateService : MarshalByRefObject
  {
    /// <summary>
    /// Submitted details per uuid; a later Submit for the same uuid replaces the earlier record.
    /// Every access locks on this dictionary.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _updates = new Dictionary<string, Dictionary<string, string>>();

    public UpdateService(string cacheRoot)
    {
      CacheRoot = cacheRoot;
    }

    public string CacheRoot { get; private set; }

    public override object InitializeLifetimeService()
    {
      // A null lease keeps the remoted object alive for the life of the process instead of letting
      // it expire after idle time.
      return null;
    }

    public void Hello()
    {
      if (!Directory.Exists(CacheRoot))
        throw new CachingLocationNotPresentException();
    }

    public void Submit(string uuid, string url, string filename, string name, string sizeNeededInBytes, string kbs, string version, string architecture, string language, bool recache)
    {
      // A submission without a file name is cached under the last segment of its URL.
      if (string.IsNullOrEmpty(filename))
        filename = Path.GetFileName(new Uri(url).LocalPath);
      var info = new Dictionary<string, string>
      {
        { "uuid", uuid }, { "url", url }, { "filename", filename }, { "name", name }, { "size", sizeNeededInBytes },
        { "kbs", kbs }, { "version", version }, { "architecture", architecture }, { "language", language }
      };
      var folder = Path.Combine(CacheRoot, uuid);
      var target = Path.Combine(folder, filename);
      // An existing file is reused unless recache is set. Because the download happens before the
      // record is stored, a failed download throws and leaves any earlier record unchanged.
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

    /// <summary>
    /// The submitted details plus what a download needs: isupdatepresent, cachedLocation, sizeinbytes and checksum (MD5, lower-case hex).
    /// An unknown uuid gives only isupdatepresent False.
    /// </summary>
    public Dictionary<string, string> DownloadInfo(string uuid)
    {
      Dictionary<string, string> info;
      lock (_updates)
      {
        if (!_updates.ContainsKey(uuid))
          return new Dictionary<string, string> { { "uuid", uuid }, { "isupdatepresent", bool.FalseString } };
        // The record is copied so the keys added below don't change the stored record, and so the
        // file checks run outside the lock.
        info = new Dictionary<string, string>(_updates[uuid]);
      }
      var path = Path.Combine(Path.Combine(CacheRoot, uuid), info["filename"]);
      var present = File.Exists(path);
      info["isupdatepresent"] = present.ToString();
      info["cachedLocation"] = info["filename"];
      // A 1500-byte file gives sizeinbytes "1500" and a 32-character checksum; a missing file
      // gives "0" and an empty checksum.
      info["sizeinbytes"] = present ? new FileInfo(path).Length.ToString(CultureInfo.InvariantCulture) : "0";
      info["checksum"] = present ? Md5(path) : string.Empty;
      return info;
    }

    private static string Md5(string path)
    {
      using (var md5 = MD5.Create())
      using (var stream = File.OpenRead(path))
        return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
    }

    public byte[] Download(string uuid, string location, long offset, int size, out bool lastBlock)
    {
      if (!Directory.Exists(CacheRoot))
        throw new CachingLocationNotPresentException();
      // Path.GetFileName keeps only the last segment of location, so "sub\a.msi" is looked up as
      // "a.msi" in the uuid folder.
      var path = Path.Combine(Path.Combine(CacheRoot, uuid), Path.GetFileName(location));
      if (!File.Exists(path))
        throw new InvalidLocationException(path);
      using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
      {
        stream.Seek(offset, SeekOrigin.Begin);
        // The buffer is clamped to what remains of the file. With size 4096 at offset 9000 of a
        // 10000-byte file, the buffer holds 1000 bytes; an offset at or past the end gives 0.
        var buffer = new byte[Math.Max(0, Math.Min(size, stream.Length - offset))];
        var read = stream.Read(buffer, 0, buffer.Length);
        // In the example above, 9000 + 1000 >= 10000, so lastBlock is true.
        lastBlock = offset + read >= stream.Length;
        // Read may return fewer bytes than asked for, so a short read is copied into an array of
        // exactly the bytes read.
        if (read == buffer.Length)
          return buffer;
        var result = new byte[read];
        Array.Copy(buffer, result, read);
        return result;
      }
    }
  }
}
