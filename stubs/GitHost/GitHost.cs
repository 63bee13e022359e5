// Stand-in for GitHub's and a Gitea server's API. "GitHost FOLDER PREFIX" serves FOLDER/owner/repo/branch/ at PREFIX:
// its branch (GitHub form, or Gitea form under api/v1/) dated by its newest file, and its zipball (GitHub) or
// archive (Gitea), a zip of it under one top folder. Anything else is 404.
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

public static class GitHost
{
    public static void Main(string[] args) => Serve(Listen(args[1]), args[0]);

    public static HttpListener Listen(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        return listener;
    }

    public static void Serve(HttpListener listener, string root)
    {
        while (true)
        {
            var context = listener.GetContext();
            var m = Regex.Match(context.Request.Url.AbsolutePath, @"^/(api/v1/)?repos/([^/]+)/([^/]+)/(branches|zipball|archive)/([^/]+?)(\.zip)?$");
            var folder = Path.Combine(root, m.Groups[2].Value, m.Groups[3].Value, m.Groups[5].Value);
            var gitea = m.Groups[1].Success;
            var kind = m.Groups[4].Value;
            if (m.Success && Directory.Exists(folder) && m.Groups[6].Success == (kind == "archive") && (kind == "branches" || kind == (gitea ? "archive" : "zipball")))
                context.Response.Close(kind == "branches" ? Branch(folder, gitea) : Zip(folder, m.Groups[3].Value), false);
            else
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }
    }

    static byte[] Branch(string folder, bool gitea)
    {
        var date = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(File.GetLastWriteTimeUtc).DefaultIfEmpty().Max().ToString("s") + "Z";
        return Encoding.UTF8.GetBytes(gitea ? $"{{\"commit\":{{\"timestamp\":\"{date}\"}}}}" : $"{{\"commit\":{{\"commit\":{{\"author\":{{\"date\":\"{date}\"}}}}}}}}");
    }

    static byte[] Zip(string folder, string top)
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                archive.CreateEntryFromFile(file, top + "/" + Path.GetRelativePath(folder, file));
        return zip.ToArray();
    }
}
