using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using NUSPublic;
using System.Security.Cryptography;

namespace NUSClientPublic
{
  /// <summary>
  /// <see cref="IUpdateService"/>
  /// </summary>
  public class UpdateService : IUpdateService
  {
    private const int DownloadBlockSize = 262144;

    private readonly NUSPublic.UpdateService _o = null;

    public UpdateService(IPAddress ip, int port)
    {
      _o = (NUSPublic.UpdateService)Activator.GetObject(typeof (NUSPublic.UpdateService), GetConnectionString(ip, port));

      if (_o == null)
        throw new ArgumentNullException("Could not get object of type " + typeof(NUSPublic.UpdateService));
    }

    public void Hello()
    {
      if (_o == null)
        throw new ArgumentNullException("Could not get object of type " + typeof(NUSPublic.UpdateService));

      _o.Hello();
    }

    public void Submit(string uuid, string url, string filename, string name, string sizeNeededInBytes, string kbs, string version, string architecture, string language, bool recache)
    {
      if (_o == null)
        throw new ArgumentNullException("Could not get object of type " + typeof(NUSPublic.UpdateService));

      _o.Submit(uuid, url, filename, name, sizeNeededInBytes, kbs, version, architecture, language, recache);
    }

    public List<String> ListAllUpdates()
    {
      if (_o == null)
        throw new ArgumentNullException("Could not get object of type " + typeof(NUSPublic.UpdateService));

      return _o.ListAllUpdates();
    }

    public Dictionary<string, string> DownloadInfo(string uuid)
    {
      if (_o == null)
        throw new ArgumentNullException("Could not get object of type " + typeof(NUSPublic.UpdateService));

      return _o.DownloadInfo(uuid);
    }

    public DownloadStatus Download(string uuid, string location, string filename, long fileSize, string checksum, ref string destination)
    {
      if (!Directory.Exists(destination))
        return DownloadStatus.DestinationNotAvailable;

      destination = destination + "\\" + filename;

      var blockCount = fileSize / DownloadBlockSize;
      var lastBlockSize = (int)(fileSize % DownloadBlockSize);
      if (lastBlockSize == 0)
      {
        lastBlockSize = DownloadBlockSize;
        blockCount--;
      }

      var success = DownloadFileInBlocks(uuid, location, destination, blockCount, lastBlockSize, DownloadBlockSize);

      if (success != DownloadStatus.Complete)
        return success;

      var computedChecksum = GetMD5HashFromFile(destination);

      if (string.CompareOrdinal(checksum, computedChecksum) != 0)
      {
        try
        {
          File.Delete(destination);
        }
        catch (Exception)
        {
        }

        return DownloadStatus.Failed;
      }

      return DownloadStatus.Complete;
    }

    private string GetConnectionString(IPAddress ip, int port)
    {
      return "tcp://" + ip + ":" + port.ToString(NumberFormatInfo.InvariantInfo) + "/UpdateService";
    }

    private DownloadStatus DownloadFileInBlocks(string uuid, string location, string destination, long blockCount, int lastBlockSize, int blockSize)
    {
      if (File.Exists(destination))
      {
        try
        {
          File.Delete(destination);
        }
        catch (Exception)
        {
          return DownloadStatus.CannotDeleteExistingFile;
        }
      }

      FileInfo fileInfo;

      try
      {
        fileInfo = new FileInfo(destination);
      }
      catch (Exception)
      {
        return DownloadStatus.Failed;
      }

      //write download data in steps blockSize to prevent out of memory exceptions
      var success = true;
      bool cachingRelocation = false;
      bool neededFileIsUpdating = false;
      bool invalidLocation = false;
      bool probeLocationNotPresent = false;
      var stream = new FileStream(fileInfo.FullName, FileMode.Create);
      try
      {
        for (long i = 0; i <= blockCount; i++)
        {
          var localOffset = i * blockSize;
          var localSize = blockSize;
          if (i == blockCount)
            localSize = lastBlockSize;

          byte[] byteArray;
          var lastBlock = false;

          try
          {
            byteArray = DownloadInternal(uuid, location, localOffset, localSize, out lastBlock);
          }
          catch (CachingRelocationException)
          {
            success = false;
            cachingRelocation = true;
            break;
          }
          catch (NeededFileIsUpdatingException)
          {
            success = false;
            neededFileIsUpdating = true;
            break;
          }
          catch (InvalidLocationException)
          {
            success = false;
            invalidLocation = true;
            break;
          }
          catch (CachingLocationNotPresentException)
          {
            success = false;
            probeLocationNotPresent = true;
            break;
          }
          catch (Exception e)
          { 
            System.Console.WriteLine("NUSClientPublic:UpdateService.DownloadFileInBlocks {0}", e);
            success = false;
            break;
          }

          if (lastBlock && i != blockCount)
          {
            success = false;
            break;
          }

          if (byteArray == null || byteArray.Length == 0)
          {
            success = false;
            break;
          }

          stream.Write(byteArray, 0, byteArray.Length);
        }

        if (success)
          stream.Flush();
      }
      finally
      {
        if (stream != null)
          stream.Dispose();
      }

      if (!success)
      {
        File.Delete(destination);

        if (cachingRelocation)
          return DownloadStatus.CachingRelocationInProgress;

        if (neededFileIsUpdating)
          return DownloadStatus.NeededFileIsUpdating;

        if (invalidLocation)
          return DownloadStatus.InvalidCacheLocation;

        if (probeLocationNotPresent)
          return DownloadStatus.ProbeCacheLocationNotPresent;
        return DownloadStatus.Failed;
      }

      return DownloadStatus.Complete;
    }

    private byte[] DownloadInternal(string uuid, string location, long offset, int size, out bool lastBlock)
    {
      if (_o == null)
        throw new ArgumentNullException("Could not get object of type " + typeof(NUSPublic.UpdateService));

      return _o.Download(uuid, location, offset, size, out lastBlock);
    }

    /// <summary>
    /// Gets MD5 hash of file
    /// </summary>
    /// <param name="filename">filepath of file</param>
    /// <returns>md5 hash of file</returns>
    private string GetMD5HashFromFile(string filename)
    {
      try
      {
        var file = new FileStream(filename, FileMode.Open);
        var md5 = new MD5CryptoServiceProvider();
        var retVal = md5.ComputeHash(file);
        file.Close();

        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < retVal.Length; i++)
        {
          sb.Append(retVal[i].ToString("x2"));
        }

        return sb.ToString();
      }
      catch (Exception)
      {
      }

      return "";
    }
  }

  public enum DownloadStatus
  {
    /// <summary>
    /// Complete update file successfully received from server
    /// </summary>
    Complete,

    /// <summary>
    /// Destination cannot be found
    /// </summary>
    DestinationNotAvailable,

    /// <summary>
    /// Client cannot delete existing file e.g. file is write protected
    /// </summary>
    CannotDeleteExistingFile,

    /// <summary>
    /// Caching location cannot be found on server. Location was changed in the configuration UI but has not been reloaded on the server.
    /// A reload/restart of the configuration UI is required for correct operation.
    /// </summary>
    CachingRelocationInProgress,

    /// <summary>
    /// In order to cache the requested file, the Configuration UI is updating the local copy. Try again later.
    /// </summary>
    NeededFileIsUpdating,

    /// <summary>
    /// A caching location currently exists to load a file from but not the file requested.
    /// A possible situation could be when a tree copy is in progress.
    /// </summary>
    InvalidCacheLocation,

    /// <summary>
    /// Cache location not present on disk.
    /// </summary>
    ProbeCacheLocationNotPresent,
    /// <summary>
    /// Download failed
    /// </summary>
    Failed
  }
}
