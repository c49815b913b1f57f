namespace BelnoNex.Upgrade;

/// <summary>
/// The real file system. Only the primitives FileSwapper uses - a file rename and
/// a file copy, plus existence checks, deletes and folder creation.
/// Paths are OS-native, so the Path.Combine done on the slash-separated relative
/// paths the manifest carries resolves correctly on Windows and Linux alike.
/// </summary>
internal sealed class PhysicalSwapFileSystem : ISwapFileSystem
{
    /// <summary>
    /// Thin wrappers over System.IO. Every call passes its exceptions, such as IOException and
    /// UnauthorizedAccessException, straight through for the swapper to handle.
    /// </summary>
    public bool Exists(string path) => File.Exists(path);

    /// <summary>
    /// File.Move throws if the target already exists, which is why MoveAside clears an existing
    /// .old first.
    /// </summary>
    public void Move(string from, string to) => File.Move(from, to);

    public void Copy(string from, string to) => File.Copy(from, to);

    public void Delete(string path) => File.Delete(path);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);
}
