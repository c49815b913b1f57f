namespace BelnoNex.Upgrade;

/// <summary>
/// File-system surface the swap depends on. Abstracting it lets tests inject a fake without touching the disk.</summary>
internal interface ISwapFileSystem
{
    bool Exists(string path);
    /// <summary>
    /// The swap is built from moves, copies and deletes, so a fake can record each step in order.
    /// </summary>
    void Move(string from, string to);

    void Copy(string from, string to);

    void Delete(string path);
    void CreateDirectory(string path);
}
