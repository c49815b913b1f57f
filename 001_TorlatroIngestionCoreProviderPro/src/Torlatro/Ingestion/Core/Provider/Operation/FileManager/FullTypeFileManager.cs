/*
 * Makes a fresh per-run output folder for a full ingestion and hands out path builders for its
 * batch files. The constructor resolves the folder under the working folder and deletes any
 * earlier contents for the same run key. Each GetFileInfo call returns a FileInfo whose creator
 * turns a batch number into a numbered, compressed JSON path; OutputPaths starts empty.
 */
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Shared.Query;
using Torlatro.Ingestion.Shared.Security;

namespace Torlatro.Ingestion.Core.Provider.Operation.FileManager;

public sealed class FullTypeFileManager
{
    private readonly IOperationConfigurationProvider _operationConfigurationProvider;

    private readonly IIngestionOperationInput _operationInput;

    public string IngestionFolderPath { get; }

    public FullTypeFileManager(IOperationConfigurationProvider operationConfigurationProvider, IIngestionOperationInput operationInput)
    {
        _operationConfigurationProvider = operationConfigurationProvider;
        _operationInput = operationInput;

        IngestionFolderPath = CreateDirectory();
    }

    public FileInfo GetFileInfo(QueryRequest queryRequest) => GetFileInfo(queryRequest.FileKey);

    public FileInfo GetFileInfo(string fileKey) => CreateFileInfo(fileKey, _operationConfigurationProvider.CompressionType.Extension);

    private string CreateDirectory()
    {
        var ingestionWorkingFolder = PathContainment.Resolve(_operationConfigurationProvider.WorkingFolder, _operationInput.GetFolderPath());
        var ingestionFolderPath = Path.Combine(ingestionWorkingFolder, "Ingestion#" + _operationInput.IngestionRunKey);

        // The recursive delete makes a rerun with the same run key start empty rather than mix old
        // batch files with new ones.
        if (Directory.Exists(ingestionFolderPath))
        {
            Directory.Delete(ingestionFolderPath, true);
        }

        Directory.CreateDirectory(ingestionFolderPath);

        return ingestionFolderPath;
    }

    private string GetFilePath(string fileKey)
    {
        // The key is sanitized to one path component and resolved under the run folder, so output
        // stays inside it.
        return PathContainment.Resolve(IngestionFolderPath, PathContainment.SanitizeComponent(fileKey));
    }

    private FileInfo CreateFileInfo(string fileKey, string extension)
    {
        var filePath = GetFilePath(fileKey);

        return new FileInfo
        {
            OutputPathCreator = batchNumber => $"{filePath}#{batchNumber:000}.json{extension}"
        };
    }

    public sealed class FileInfo
    {
        public ICollection<(int batchNumber, string outputPath)> OutputPaths { get; } = new List<(int batchNumber, string outputPath)>();

        public required Func<int, string> OutputPathCreator { get; init; }
    }
}
