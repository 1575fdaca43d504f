/*
 * Row of the settings table, keyed by text of at most 40 characters in column guid, holding a
 * timestamp, hash and data.
 */
using SQLite;

namespace Wrap.Maui.Data;

/// <summary>
/// Local settings
/// </summary>
[Table("settings")]
internal class DbLocalSettings
{
	[PrimaryKey]
	[Column("guid")]
	[MaxLength(40)]
	public string Key { get; set; } = string.Empty;
	[Column("time_stamp")]
	public long TimeStamp { get; set; } = 0;
	[Column("hash")]
	public string? Hash { get; set; }
	[Column("data")]
	public string? Data { get; set; }
}
