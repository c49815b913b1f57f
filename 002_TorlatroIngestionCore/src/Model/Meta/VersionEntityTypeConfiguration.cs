/*
 * Maps MetaVersion to the di.Version table with VersionId as its primary key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class VersionEntityTypeConfiguration : IEntityTypeConfiguration<MetaVersion>
{
	public void Configure(EntityTypeBuilder<MetaVersion> builder)
	{
		builder.ToTable("Version", "di").HasKey(e => e.VersionId);
	}
}
