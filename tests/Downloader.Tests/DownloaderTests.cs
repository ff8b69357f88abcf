/*
 * Tests the downloader end to end by writing a tab-separated plan of name, URL and optional hash
 * into a temporary folder, running the dll under dotnet on it, and checking the files, ".done"
 * markers and exit codes left behind. The constructor starts an HttpListener on a free loopback
 * port, with a background loop that answers each request from the shared files dictionary. A body
 * must therefore be registered through Line before the plan runs. Dispose closes the listener,
 * which ends that loop, and then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// Runs the built Downloader.dll as its own process, as the installer does, against files served
// from a loopback port by the test itself.
public class DownloaderTests : IDisposable
{
  readonly string dir = Directory.CreateTempSubdirectory().FullName;
  readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
  readonly HttpListener listener = new HttpListener();
  readonly string url;

  public DownloaderTests()
  {
    // Port 0 makes the system choose a free port; the probe stops at once so the HttpListener can
    // bind that same port.
    TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
    probe.Stop();
    listener.Prefixes.Add(url);
    listener.Start();
    Task.Run(Serve);
  }

  public void Dispose()
  {
    listener.Close();
    Directory.Delete(dir, true);
  }

  async Task Serve()
  {
    while (true)
    {
      HttpListenerContext c;
      // Once Dispose closes the listener, GetContextAsync throws, and returning here ends the
      // loop.
      try { c = await listener.GetContextAsync(); } catch { return; }
      byte[] body;
      // "/sub/x.txt" becomes the key "sub/x.txt"; any name not in files gets a 404, which the
      // missing.txt case relies on.
      if (files.TryGetValue(c.Request.Url.AbsolutePath.TrimStart('/'), out body))
      {
        c.Response.ContentLength64 = body.Length;
        c.Response.OutputStream.Write(body, 0, body.Length);
      }
      else c.Response.StatusCode = 404;
      c.Response.Close();
    }
  }

  /// <summary>
  /// Blocks until the child process exits; ExitCodes expects 2 for a wrong argument count and 1 for
  /// a plan file that does not exist.
  /// </summary>
  static int Run(params string[] args)
  {
    ProcessStartInfo start = new ProcessStartInfo("dotnet");
    start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Downloader.dll"));
    foreach (string a in args) start.ArgumentList.Add(a);
    using (Process p = Process.Start(start))
    {
      p.WaitForExit();
      return p.ExitCode;
    }
  }

  int RunPlan(params string[] lines)
  {
    string plan = Path.Combine(dir, "plan.tsv");
    File.WriteAllLines(plan, lines);
    return Run(plan);
  }

  /// <summary>
  /// A null body registers nothing, so the server answers 404; the default empty hash still leaves
  /// a trailing tab, giving three columns.
  /// </summary>
  string Line(string name, byte[] body, string hash = "")
  {
    if (body != null) files[name] = body;
    return name + "\t" + url + name + "\t" + hash;
  }

  string Read(string name)
  {
    return File.ReadAllText(Path.Combine(dir, name));
  }

  void AssertFailed(string name, string kind)
  {
    // ReadAllText is compared exactly, so the marker must hold "FAILED", a newline and the kind,
    // with no trailing newline.
    Assert.Equal("FAILED\n" + kind, Read(name + ".done"));
    Assert.False(File.Exists(Path.Combine(dir, name)));
    Assert.False(File.Exists(Path.Combine(dir, name + ".part")));
  }

  static byte[] Exe(int peOffset)
  {
    byte[] b = new byte[128];
    b[0] = (byte)'M';
    b[1] = (byte)'Z';
    BitConverter.GetBytes(peOffset).CopyTo(b, 0x3C);
    // The four-byte signature fits inside 128 bytes only up to offset 124, so Exe(125) stores the
    // offset but no signature.
    if (peOffset <= 124) Encoding.ASCII.GetBytes("PE\0\0").CopyTo(b, peOffset);
    return b;
  }

  static readonly byte[] Msi = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 1, 2, 3, 4 };
  static readonly byte[] Text = Encoding.ASCII.GetBytes("plain text file");

  [Fact]
  public void DownloadsEveryLineOfThePlan()
  {
    // The plan expects lowercase hex of the SHA-256 digest.
    string hash = Convert.ToHexString(SHA256.HashData(Text)).ToLowerInvariant();
    Assert.Equal(0, RunPlan(Line("setup.exe", Exe(124)), Line("setup.msi", Msi), Line("notes.txt", Text, hash)));
    foreach (KeyValuePair<string, byte[]> f in files)
    {
      Assert.Equal(f.Value, File.ReadAllBytes(Path.Combine(dir, f.Key)));
      Assert.Equal("OK\n" + f.Value.Length, Read(f.Key + ".done"));
      Assert.False(File.Exists(Path.Combine(dir, f.Key + ".part")));
    }
    Assert.True(File.Exists(Path.Combine(dir, "downloads.finished")));
    // A rerun in the same folder replaces the earlier file and its marker.
    Assert.Equal(0, RunPlan(Line("notes.txt", Msi)));
    Assert.Equal(Msi, File.ReadAllBytes(Path.Combine(dir, "notes.txt")));
    Assert.Equal("OK\n" + Msi.Length, Read("notes.txt.done"));
  }

  [Fact]
  public void RefusesBadDownloads()
  {
    byte[] notExe = Exe(64);
    // Exe(64) is otherwise well formed, so only the missing "MZ" can cause the format failure.
    notExe[0] = (byte)'X';
    // Failed lines still give exit code 0; the ".invalid" host cannot resolve and is expected to
    // fail with the plain kind "Exception".
    Assert.Equal(0, RunPlan(
      Line("wrong.txt", Text, new string('0', 64)),
      Line("nomz.exe", notExe),
      Line("offset.exe", Exe(125)),
      Line("bad.msi", Text),
      Line("empty.txt", new byte[0]),
      Line("missing.txt", null),
      "plain.txt\thttp://downloads.invalid/plain.txt\t"));
    AssertFailed("wrong.txt", "hash");
    AssertFailed("nomz.exe", "format");
    AssertFailed("offset.exe", "format");
    AssertFailed("bad.msi", "format");
    AssertFailed("empty.txt", "size");
    AssertFailed("missing.txt", "WebException");
    AssertFailed("plain.txt", "Exception");
  }

  [Fact]
  public void CancelFileStopsDownloads()
  {
    // The cancel file exists before the run starts, yet the finished marker is still written.
    File.WriteAllText(Path.Combine(dir, "cancel.downloads"), "");
    Assert.Equal(0, RunPlan(Line("notes.txt", Text)));
    AssertFailed("notes.txt", "cancelled");
    Assert.True(File.Exists(Path.Combine(dir, "downloads.finished")));
  }

  [Fact]
  public void SkipsLinesThePlanMayNotAsk()
  {
    // The first line has only two columns and the second names a subfolder; neither leaves any
    // entry in the folder.
    Assert.Equal(0, RunPlan("two.txt\t" + url + "notes.txt", Line("sub/x.txt", Text), Line("notes.txt", Text)));
    string[] left = Array.ConvertAll(Directory.GetFileSystemEntries(dir), Path.GetFileName);
    Array.Sort(left, StringComparer.Ordinal);
    Assert.Equal(new[] { "downloads.finished", "notes.txt", "notes.txt.done", "plan.tsv" }, left);
  }

  [Fact]
  public void ExitCodes()
  {
    Assert.Equal(2, Run());
    Assert.Equal(2, Run("a.tsv", "b.tsv"));
    Assert.Equal(1, Run(Path.Combine(dir, "no-such-plan.tsv")));
  }
}
