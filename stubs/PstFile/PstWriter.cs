// Stand-in for an Outlook PST writer: no package the registry serves writes Outlook's PST format,
// and a real writer would outgrow its one caller (PstExporter). The file this writes is NOT
// Outlook's PST format and Outlook cannot open it; it is a plain ZIP archive of its own layout:
//
//   <folder>/                 one directory entry per folder, so empty folders are kept
//   <folder>/<sub>/           a subfolder nests under its parent's path
//   <folder>/000001.eml       one entry per message: its MIME bytes exactly as given; the number
//                             counts messages across the whole file, from 1
//
// A path segment is the folder's display name with '%', '/' and '\' written as %25, %2F and %5C,
// and the dots of a name made only of dots as %2E, so a name can never climb out of its parent.
using System.IO.Compression;
using System.Text;

namespace PstFile;

/// <summary>A folder of a file being written by <see cref="PstWriter"/>.</summary>
public sealed class PstFolder
{
    internal PstFolder(string path) => Path = path;

    /// <summary>The folder's entry path in the archive, without the trailing '/'.</summary>
    internal string Path { get; }
}

/// <summary>Writes folders and messages (as MIME) into a new file; complete once disposed.</summary>
public sealed class PstWriter : IDisposable
{
    private readonly ZipArchive _zip;
    private long _messages;

    /// <summary>Creates (or overwrites) the file at <paramref name="path"/>.</summary>
    public PstWriter(string path) =>
        _zip = new ZipArchive(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None), ZipArchiveMode.Create);

    /// <summary>Adds a folder under <paramref name="parent"/>, or at the top level when it is null.</summary>
    public PstFolder AddFolder(PstFolder? parent, string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        var path = (parent == null ? "" : parent.Path + "/") + Segment(name);
        _zip.CreateEntry(path + "/");
        return new PstFolder(path);
    }

    /// <summary>Adds a message, given as its MIME bytes, to <paramref name="folder"/>.</summary>
    public void AddMessage(PstFolder folder, byte[] mime)
    {
        var entry = _zip.CreateEntry($"{folder.Path}/{++_messages:D6}.eml", CompressionLevel.Fastest);
        using var s = entry.Open();
        s.Write(mime);
    }

    /// <summary>Writes the archive's directory and closes the file.</summary>
    public void Dispose() => _zip.Dispose();

    private static string Segment(string name)
    {
        var sb = new StringBuilder(name.Length);
        foreach (char c in name)
            sb.Append(c switch { '%' => "%25", '/' => "%2F", '\\' => "%5C", _ => c.ToString() });
        return name.Trim('.').Length == 0 ? sb.Replace(".", "%2E").ToString() : sb.ToString();
    }
}
