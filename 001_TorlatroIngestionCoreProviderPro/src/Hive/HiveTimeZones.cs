using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive;

/// <summary>
/// Offset resolution for Hive timestamp values. HiveServer2 returns timestamps without
/// a timezone in the wire type, so the wall time must be interpreted in the server's
/// zone, which is recovered from the <c>system:user.timezone</c> session variable.
/// <para>Zone strings may be explicit offsets (<c>UTC+09:00</c>, <c>GMT-05</c>),
/// abbreviations with exactly one offset, or abbreviations shared by several zones;
/// the latter are resolved against the server zone's offset at the given wall time.</para>
/// </summary>
public static class HiveTimeZones
{
    /// <summary>Abbreviations that map to exactly one UTC offset.</summary>
    public static readonly IReadOnlyDictionary<string, TimeSpan> Unambiguous = ParseTable(UnambiguousTable).ToDictionary(
        e => e.Key,
        e => e.Value.Single(),
        StringComparer.Ordinal);

    /// <summary>Abbreviations used by several zones, with every candidate UTC offset.</summary>
    public static readonly IReadOnlyDictionary<string, TimeSpan[]> Ambiguous = ParseTable(AmbiguousTable).ToDictionary(
        e => e.Key,
        e => e.Value,
        StringComparer.Ordinal);

    /// <summary>Resolves the UTC offset of <paramref name="zone"/> at <paramref name="wallTime"/>.
    /// Explicit offsets and unambiguous abbreviations resolve directly. Without a server zone
    /// anything else yields null. An ambiguous abbreviation resolves to the server's offset when
    /// it is one of the candidates, otherwise to the candidate closest to it; any other zone
    /// resolves to the server's offset.</summary>
    public static TimeSpan? ResolveOffset(string zone, DateTime wallTime, TimeZoneInfo? serverZone)
    {
        // Explicit offsets are parsed first, so "UTC", "GMT" and "UTC+09:00" resolve even when no
        // server zone is known.
        if (TryParseExplicitOffset(zone, out var explicitOffset))
            return explicitOffset;

        // Keys compare ordinally, so case matters: "JST" matches, "jst" does not.
        if (Unambiguous.TryGetValue(zone, out var offset))
            return offset;

        // Without a server zone an ambiguous or unknown abbreviation cannot be disambiguated.
        if (serverZone is null)
            return null;

        var candidateOffsets = Ambiguous.GetValueOrDefault(zone);
        // A zone in neither table takes the server's offset at the wall time, including any
        // daylight-saving shift.
        if (candidateOffsets is null)
            return serverZone.GetUtcOffset(wallTime);

        // During a fall-back overlap the wall time has two server offsets; both are tried so
        // either can match a candidate.
        var serverOffsets = serverZone.IsAmbiguousTime(wallTime)
            ? serverZone.GetAmbiguousTimeOffsets(wallTime)
            : [serverZone.GetUtcOffset(wallTime)];
        foreach (var serverOffset in serverOffsets)
            if (candidateOffsets.Contains(serverOffset))
                return serverOffset;
        // Picks the candidate nearest the first server offset; ties go to the earlier table entry.
        // Example: CST with server at -07:00 gives -06:00 (1h away, against 2h and 15h).
        return candidateOffsets.MinBy(m => (m - serverOffsets[0]).Duration());
    }

    /// <summary>
    /// Maps the <c>system:user.timezone</c> session value from
    /// <c>SET system:user.timezone</c> to a .NET <see cref="TimeZoneInfo"/>, or
    /// null when the output is not a parseable timezone declaration.
    /// <para>A known system zone id resolves through <c>TryFindSystemTimeZoneById</c>;
    /// any other non-empty string is treated as an explicit-offset ID
    /// (<c>UTC+09:00</c>, <c>GMT+05:30</c>, <c>GMT-05</c>). Returns <c>null</c> for null /
    /// blank input.</para>
    /// </summary>
    public static TimeZoneInfo? FromUserTimezoneSetting(string? setOutput)
    {
        // The prefix match is exact and case-sensitive; any other output yields null.
        if (setOutput == null || !setOutput.StartsWith(UserTimezoneSetting, StringComparison.Ordinal))
            return null;
        var value = setOutput[UserTimezoneSetting.Length..].Trim();
        if (value.Length == 0)
            return null;
        // System zone ids are tried before the offset syntax.
        if (TimeZoneInfo.TryFindSystemTimeZoneById(value, out var info))
            return info;
        // Abbreviation tables are not consulted here; a value that is neither a system id nor an
        // explicit offset yields null.
        if (!TryParseExplicitOffset(value, out var offset))
            return null;

        // The offset id serves as id, display name and standard name of the custom zone.
        return TimeZoneInfo.CreateCustomTimeZone(value, offset, value, value);
    }

    /// <summary>
    /// Accepts bare UTC/GMT/UT/Z as zero, or a prefix, a sign and hours with optional minutes.
    /// Examples: "GMT-05" gives -5h, "UTC+0930" gives +9h30m.
    /// </summary>
    internal static bool TryParseExplicitOffset(string zone, out TimeSpan offset)
    {
        offset = TimeSpan.Zero;
        if (zone is "UTC" or "GMT" or "UT" or "Z")
            return true;

        // GMT and UTC are tested before UT, so "UTC+1" is not read from the 'C'. Any other prefix,
        // such as "Z+01", is rejected.
        var start = zone.StartsWith("GMT", StringComparison.Ordinal) || zone.StartsWith("UTC", StringComparison.Ordinal)
            ? 3
            : zone.StartsWith("UT", StringComparison.Ordinal)
                ? 2
                : 0;
        // At least a sign and one digit must follow the prefix.
        if (start == 0 || zone.Length < start + 2)
            return false;

        var sign = zone[start] switch
        {
            '+' => 1,
            '-' => -1,
            _ => 0,
        };
        if (sign == 0)
            return false;

        // Allows "+9", "+09", "+09:30" and "+0930".
        string[] formats = ["%h", "hh", "hh\\:mm", "hhmm"];
        // Offsets beyond 18 hours are rejected; for example, "UTC+19" fails.
        if (!TimeSpan.TryParseExact(
            zone[(start + 1)..],
            formats,
            CultureInfo.InvariantCulture,
            out var parsed) || parsed > TimeSpan.FromHours(18))
        {
            return false;
        }

        offset = sign < 0 ? parsed.Negate() : parsed;
        return true;
    }

    /// <summary>
    /// Entries are whitespace-separated KEY=±hh:mm[,±hh:mm]. A malformed entry throws here and
    /// fails the static initialization of the class.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, TimeSpan[]>> ParseTable(string table)
    {
        char[] tokenSeparators = [' ', '\r', '\n'];
        foreach (var entry in table.Split(tokenSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            var key = entry[..entry.IndexOf('=')];
            var offsets = entry[(entry.IndexOf('=') + 1)..]
                .Split(',')
                .Select(ParseOffset)
                .ToArray();
            yield return new(key, offsets);
        }
    }

    /// <summary>
    /// Only '-' negates; any other first character is read as a plus sign.
    /// </summary>
    private static TimeSpan ParseOffset(string offset)
    {
        var value = TimeSpan.ParseExact(offset[1..], "hh\\:mm", CultureInfo.InvariantCulture);
        return offset[0] == '-' ? value.Negate() : value;
    }

    private const string UserTimezoneSetting = "system:user.timezone=";

    /// <summary>
    /// Each entry must hold exactly one offset (Single throws otherwise), and keys must be unique
    /// (ToDictionary throws on duplicates).
    /// </summary>
    private const string UnambiguousTable = "ACDT=+10:30 ACST=+09:30 ACT=-05:00 ACWST=+08:45 ADT=-03:00 AEDT=+11:00 AEST=+10:00 AFT=+04:30\nAKDT=-08:00 AKST=-09:00 ALMT=+06:00 ANAT=+12:00 AQTT=+05:00 ART=-03:00 AZOST=+00:00 AZOT=-01:00\nAZT=+04:00 BDT=+06:00 BNT=+08:00 BOT=-04:00 BRT=-03:00 BTT=+06:00 CAT=+02:00 CCT=+06:30\nCEST=+02:00 CET=+01:00 CHADT=+13:45 CHAST=+12:45 CHOT=+08:00 ChST=+10:00 CHUT=+10:00 CKT=-10:00\nCLST=-03:00 COT=-05:00 CVT=-01:00 CXT=+07:00 DAVT=+07:00 DDUT=+10:00 EASST=-05:00 EAST=-06:00\nEAT=+03:00 ECT=-05:00 EDT=-04:00 EEST=+03:00 EET=+02:00 EGST=+00:00 EGT=-01:00 EST=-05:00\nFJST=+13:00 FJT=+12:00 FKT=-03:00 FNT=-02:00 GALT=-06:00 GAMT=-09:00 GET=+04:00 GFT=-03:00\nGILT=+12:00 GMT=+00:00 GYT=-04:00 HDT=-09:00 HKT=+08:00 HOVT=+07:00 HST=-10:00 ICT=+07:00\nIDT=+03:00 IOT=+06:00 IRDT=+04:30 IRKT=+08:00 IRST=+03:30 JST=+09:00 KGT=+06:00 KOST=+11:00\nKRAT=+07:00 KST=+09:00 LHDT=+11:00 LHST=+10:30 LINT=+14:00 MAGT=+11:00 MART=-09:30 MAWT=+05:00\nMDT=-06:00 MEST=+02:00 MET=+01:00 MHT=+12:00 MMT=+06:30 MSK=+03:00 MST=-07:00 MUT=+04:00\nMVT=+05:00 MYT=+08:00 NCT=+11:00 NDT=-02:30 NFST=+12:00 NFT=+11:00 NOVT=+07:00 NPT=+05:45\nNRT=+12:00 NST=-03:30 NUT=-11:00 NZDT=+13:00 NZST=+12:00 OMST=+06:00 ORAT=+05:00 PDT=-07:00\nPET=-05:00 PETT=+12:00 PGT=+10:00 PHOT=+13:00 PKT=+05:00 PMDT=-02:00 PMST=-03:00 PONT=+11:00\nPWT=+09:00 PYST=-03:00 PYT=-04:00 QOST=+06:00 QYZT=+05:00 RET=+04:00 ROTT=-03:00 SAKT=+11:00\nSAMT=+04:00 SAST=+02:00 SBT=+11:00 SCT=+04:00 SGT=+08:00 SRET=+11:00 SRT=-03:00 SST=-11:00\nSYOT=+03:00 TAHT=-10:00 TFT=+05:00 TJT=+05:00 TKT=+13:00 TLT=+09:00 TMT=+05:00 TOT=+13:00\nTRT=+03:00 TVT=+12:00 ULAT=+08:00 UTC=+00:00 UYT=-03:00 UZT=+05:00 VET=-04:00 VLAT=+10:00\nVOST=+06:00 VUT=+11:00 WAKT=+12:00 WAT=+01:00 WEST=+01:00 WET=+00:00 WFT=+12:00 WGST=-02:00\nWGT=-03:00 WIB=+07:00 WIT=+09:00 WITA=+08:00 WSST=+13:00 XJT=+06:00 YAKT=+09:00 YEKT=+05:00";

    /// <summary>
    /// The order of candidates matters, because it decides ties in the nearest-offset match.
    /// </summary>
    private const string AmbiguousTable = "AMT=+04:00,-04:00 AST=+03:00,-04:00 AWST=+08:00,+11:00 BST=+01:00,+11:00 CDT=-04:00,-05:00\nCLT=-03:00,-04:00 CST=+08:00,-05:00,-06:00 GST=+04:00,-02:00 IST=+01:00,+02:00,+05:30\nPST=+08:00,-08:00";
}
