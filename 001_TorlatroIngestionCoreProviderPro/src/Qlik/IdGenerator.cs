/*
 * Hashes the pipe-joined connection fields and table name with SHA-256 into a repeatable
 * 64-character lowercase hex table id.
 */
using System.Security.Cryptography;
using System.Text;

namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik;

public static class IdGenerator
{
    public static string GenerateId(DbKey dbKey, string tableName)
    {
        // Null parts interpolate as empty text, so they still hash repeatably.
        var input = $"{dbKey.Driver}|{dbKey.Host}|{dbKey.Port}|{dbKey.Db}|{tableName}";
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        var sb = new StringBuilder();

        foreach (var b in hashBytes)
        {
            sb.Append(b.ToString("x2"));
        }

        return sb.ToString();
    }
}
