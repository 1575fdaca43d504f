namespace Wrap.Helpers;

/// <summary>A file offered in the file chooser: its name, and its time and size as the description.</summary>
public class FileListItem
{
    public FileListItem(FileInfo file)
    {
        Name = file.Name;
        FullName = file.FullName;
        Description = $"{file.LastWriteTime:g}, {Math.Ceiling(file.Length / 1024.0):0} kB";
    }

    public string Name { get; }

    public string FullName { get; }

    public string Description { get; }
}
