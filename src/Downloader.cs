/*
 * Reads a tab-separated plan file, uses its directory as the working root, and starts one task per
 * line to download each listed file over HTTPS, or over HTTP only to a loopback host. Each
 * download goes to a ".part" file, is checked for size, signature and an optional SHA-256 hash,
 * and is then moved into place. Each handled line's outcome goes into a "<name>.done" marker, and
 * "downloads.finished" is written after all tasks end. A "cancel.downloads" file in the root stops
 * transfers between reads.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

internal class Downloader
{
  static string Root;

  /// <summary>
  /// Polled once per buffer read, so cancellation takes effect only after the next chunk arrives.
  /// </summary>
  static bool Cancelled()
  {
    return File.Exists(Path.Combine(Root, "cancel.downloads"));
  }

  static void Fetch(string line)
  {
    // Expects target name, URL and hex SHA-256 separated by tabs; lines of any other shape, blank
    // ones included, are skipped without a marker.
    string[] p = line.Split('\t');
    if (p.Length != 3) return;
    string target = p[0];
    // Rejects names with directory parts so output stays inside Root.
    if (Path.GetFileName(target) != target) return;
    string partial = Path.Combine(Root, target + ".part");
    string final = Path.Combine(Root, target);

    try
    {
      Uri u = new Uri(p[1]);
      if (u.Scheme != Uri.UriSchemeHttps && !(u.Scheme == Uri.UriSchemeHttp && u.IsLoopback))
        throw new Exception("scheme");
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(u);
      request.Timeout = 45000;
      request.ReadWriteTimeout = 45000;
      request.AllowAutoRedirect = true;
      request.UserAgent = "VelvaTor Support Installer/4";
      long written = 0;
      long expected;
      using (HttpWebResponse r = (HttpWebResponse)request.GetResponse())
      {
        // Checks the final URI after redirects, because automatic redirects may leave HTTPS.
        if (r.ResponseUri.Scheme != Uri.UriSchemeHttps && !r.ResponseUri.IsLoopback) throw new Exception("redirect");
        expected = r.ContentLength;
        using (Stream input = r.GetResponseStream())
        using (FileStream output = File.Create(partial))
        {
          byte[] b = new byte[65536];
          int n;
          while ((n = input.Read(b, 0, b.Length)) > 0)
          {
            if (Cancelled()) throw new Exception("cancelled");
            output.Write(b, 0, n);
            written += n;
          }
        }
      }
      // ContentLength is -1 when the server sends none, and then only the nonzero check applies;
      // 1000 expected but 998 written fails with "size".
      if (written == 0 || (expected >= 0 && written != expected)) throw new Exception("size");
      using (FileStream check = File.OpenRead(partial))
      {
        byte[] h = new byte[64];
        int n = check.Read(h, 0, h.Length);
        if (n < 8) throw new Exception("format");
        if (target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
          if (h[0] != 0x4D || h[1] != 0x5A || written < 64) throw new Exception("format");
          // The little-endian int at 0x3C points to the PE signature, which must lie past the
          // 64-byte header and leave four bytes to read.
          int peOffset = BitConverter.ToInt32(h, 0x3C);
          if (peOffset < 64 || peOffset > written - 4) throw new Exception("format");
          check.Position = peOffset;
          if (check.ReadByte() != 0x50 || check.ReadByte() != 0x45 || check.ReadByte() != 0 || check.ReadByte() != 0) throw new Exception("format");
        }
        else if (target.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
        {
          byte[] compound = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
          for (int i = 0; i < compound.Length; i++)
            if (h[i] != compound[i]) throw new Exception("format");
        }
      }
      if (p[2].Length > 0)
        using (SHA256 sha = SHA256.Create())
        using (FileStream fs = File.OpenRead(partial))
        {
          // Hex without dashes, compared case-insensitively with the plan's hash.
          string got = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
          if (!string.Equals(got, p[2], StringComparison.OrdinalIgnoreCase)) throw new Exception("hash");
        }
      File.Move(partial, final, true);
      Mark(target, "OK\n" + written);
    }
    catch (Exception ex)
    {
      try { if (File.Exists(partial)) File.Delete(partial); } catch { }
      // Only the four validation messages are kept as they are; other failures record the
      // exception type name, such as "WebException".
      string kind = ex.Message == "hash" || ex.Message == "size" || ex.Message == "format" || ex.Message == "cancelled" ? ex.Message : ex.GetType().Name;
      try { Mark(target, "FAILED\n" + kind); } catch { }
    }
  }

  static void Mark(string name, string result)
  {
    string marker = Path.Combine(Root, name + ".done");
    // Writing a temp file and then moving it means readers never see a partial marker.
    File.WriteAllText(marker + ".tmp", result, new UTF8Encoding(false));
    File.Move(marker + ".tmp", marker, true);
  }

  static int Main(string[] args)
  {
    // Returns 2 for wrong arguments, 1 for any exception, including one escaping a task, and 0
    // otherwise.
    if (args.Length != 1) return 2;
    try
    {
      string plan = Path.GetFullPath(args[0]);
      Root = Path.GetDirectoryName(plan);
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      ServicePointManager.DefaultConnectionLimit = 4;
      string[] lines = File.ReadAllLines(plan);
      Task[] tasks = new Task[lines.Length];
      for (int i = 0; i < lines.Length; i++)
      {
        // Each delegate captures its own per-iteration copy of the line.
        string item = lines[i];
        tasks[i] = Task.Factory.StartNew(delegate { Fetch(item); });
      }
      Task.WaitAll(tasks);
      File.WriteAllText(Path.Combine(Root, "downloads.finished"), "done");
      return 0;
    }
    catch
    {
      return 1;
    }
  }
}
