/*
 * Finds the size in bytes of the largest existing file among the result paths.
 */
namespace Torlatro.Ingestion.Core.Provider.Operation;

public static class ProviderUnitSize
{
    public static long LargestOf(IEnumerable<(string MessageType, string? FilePath)> results)
    {
        long largest = 0;
        foreach (var (_, filePath) in results)
        {
            // Blank paths and files that do not exist are skipped. With sizes of 10 and 25 bytes
            // plus one missing file, the result is 25, and an empty input gives 0.
            if (string.IsNullOrWhiteSpace(filePath))
                continue;

            var fileInfo = new FileInfo(filePath);
            if (fileInfo.Exists)
                largest = Math.Max(largest, fileInfo.Length);
        }
        return largest;
    }
}
