/*
 * Immutable major/minor version pair; as a record, two instances are equal when both numbers
 * match.
 */
namespace Torlatro.Ingestion.Shared.Common
{
    public sealed record ApplicationVersionInfo
    {
        public ApplicationVersionInfo(int major, int minor)
        {
            Major = major;
            Minor = minor;
        }

        public int Major { get; }
        public int Minor { get; }
    }
}
