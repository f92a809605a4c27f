/*
 * Publishes NUSPublic.UpdateService over .NET Remoting on a loopback TCP channel for each test,
 * downloads cached files through NUSClientPublic.UpdateService, and checks the returned status and
 * the bytes written. The constructor registers the channel on an OS-chosen port, reads the port
 * back from the channel's URL and marshals the service as "UpdateService" over the cache root.
 * Dispose disconnects the service, unregisters the channel and removes the root.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security.Cryptography;
using Xunit;

namespace dradaria.agent.Tests
{
  public class NUSClientPublicTests : IDisposable
  {
    private readonly string _root = Path.Combine(Path.GetTempPath(), "nus-" + Guid.NewGuid().ToString("N"));
    private readonly TcpChannel _channel;
    private readonly int _port;
    private readonly NUSPublic.UpdateService _service;

    public NUSClientPublicTests()
    {
      // A second channel registered under an existing name is rejected, so each instance takes a
      // GUID name. Port 0 lets the OS choose the port.
      _channel = new TcpChannel(new Hashtable { { "port", 0 }, { "bindTo", "127.0.0.1" }, { "name", "nus" + Guid.NewGuid().ToString("N") } }, null, null);
      ChannelServices.RegisterChannel(_channel, false);
      _port = new Uri(_channel.GetUrlsForUri("UpdateService")[0]).Port;
      _service = new NUSPublic.UpdateService(_root);
      RemotingServices.Marshal(_service, "UpdateService");
    }

    public void Dispose()
    {
      RemotingServices.Disconnect(_service);
      ChannelServices.UnregisterChannel(_channel);
      if (Directory.Exists(_root))
        Directory.Delete(_root, true);
    }

    [Fact]
    public void DownloadFetchesCachedFileInBlocksAndChecksItsMd5()
    {
      // The fixed seed keeps the data the same on every run. 600000 = 2 × 262144 + 75712, so
      // unlike the whole-block test this file ends in a partial block.
      var data = new byte[600000];
      new Random(5).NextBytes(data);
      Directory.CreateDirectory(Path.Combine(_root, "u1"));
      File.WriteAllBytes(Path.Combine(_root, "u1", "kb1.msu"), data);
      var destination = Path.Combine(_root, "out");
      Directory.CreateDirectory(destination);
      string md5;
      using (var hash = MD5.Create())
        md5 = BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "").ToLowerInvariant();

      var client = new NUSClientPublic.UpdateService(IPAddress.Loopback, _port);
      var target = destination;
      // target goes in as the destination folder and comes back as the downloaded file's path,
      // which is why it is reset before each call.
      Assert.Equal(NUSClientPublic.DownloadStatus.Complete, client.Download("u1", "kb1.msu", "kb1.msu", data.Length, md5, ref target));
      Assert.Equal(data, File.ReadAllBytes(target));

      target = destination;
      // An MD5 of "0" cannot match, so the status is Failed and no file is left at the returned
      // path.
      Assert.Equal(NUSClientPublic.DownloadStatus.Failed, client.Download("u1", "kb1.msu", "kb1.msu", data.Length, "0", ref target));
      Assert.False(File.Exists(target));

      target = destination;
      // There is no u2 folder under the cache root, so the cache location is reported invalid.
      Assert.Equal(NUSClientPublic.DownloadStatus.InvalidCacheLocation, client.Download("u2", "none.msu", "none.msu", 10, md5, ref target));
    }

    [Fact]
    public void DownloadFetchesAFileOfWholeBlocks()
    {
      // Exactly two blocks of 262144 bytes with no partial trailing block.
      var data = new byte[2 * 262144];
      new Random(7).NextBytes(data);
      Directory.CreateDirectory(Path.Combine(_root, "u3"));
      File.WriteAllBytes(Path.Combine(_root, "u3", "kb3.msu"), data);
      var destination = Directory.CreateDirectory(Path.Combine(_root, "out")).FullName;
      string md5;
      using (var hash = MD5.Create())
        md5 = BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "").ToLowerInvariant();

      var target = destination;
      Assert.Equal(NUSClientPublic.DownloadStatus.Complete, new NUSClientPublic.UpdateService(IPAddress.Loopback, _port).Download("u3", "kb3.msu", "kb3.msu", data.Length, md5, ref target));
      Assert.Equal(data, File.ReadAllBytes(target));
    }
  }
}
