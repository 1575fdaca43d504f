/*
 * Extension methods that keep the JSON text column of IDataJsonOwner rows in step with their typed
 * value, and that choose between insert, update and insert-or-replace when rows are written
 * through a sqlite-net async connection.
 */
using SQLite;

using System.Collections;
using System.Text.Json;

using Tools;
using Tools.Extensions;

namespace Wrap.Maui.Data;

internal static class DataExtensions
{
	/// <summary>
	/// Null, empty or whitespace data gives default instead of a JSON parse error.
	/// </summary>
	internal static T? GetDataFromJson<T>(this IDataJsonOwner<T> row)
	{
		if (row.Data is { } data && !string.IsNullOrWhiteSpace(data))
		{
			return JsonSerializer.Deserialize<T>(data);
		}

		return default;
	}

	internal static void SetDataToJson<T>(this IDataJsonOwner<T> row)
	{
		if (row.DataValue is { } value)
		{
			row.Data = JsonSerializer.Serialize<T>(value);
		}
		else
		{
			row.Data = null;
		}
	}

	internal static Task<int> InsertOrReplaceAsyncData(this SQLiteAsyncConnection databaseConnection, IEnumerable<IDataJsonOwner> obj)
	{
		var lst = obj.ToList();
		lst.Iter(o => o.SetDataToJson());
		return databaseConnection.InsertOrReplaceListAsyncData(lst);
	}

	/// <summary>
	/// JSON is refreshed before writing. Rows with a generated key are inserted when new and
	/// updated otherwise; all other rows use insert-or-replace.
	/// </summary>
	internal static Task<int> InsertOrReplaceAsyncData(this SQLiteAsyncConnection databaseConnection, object item)
	{
		if (item is IDataJsonOwner)
		{
			(item as IDataJsonOwner)?.SetDataToJson();
		}

		if (item is IDBHasGeneratedPrimaryKey)
		{
			if ((item as IDBHasGeneratedPrimaryKey)?.IsNewRecord() ?? true)
			{
				return databaseConnection.InsertAsync(item);
			}

			return databaseConnection.UpdateAsync(item);
		}

		return databaseConnection.InsertOrReplaceAsync(item);
	}

	internal static Task<int> InsertOrReplaceListAsyncData(this SQLiteAsyncConnection databaseConnection, IEnumerable items)
	{
		// Every row is written as INSERT OR REPLACE inside one transaction.
		return databaseConnection.InsertAllAsync(items, "OR REPLACE", true);
	}

	internal static Task<int> InsertListAsyncData(this SQLiteAsyncConnection databaseConnection, IEnumerable items)
	{
		return databaseConnection.InsertAllAsync(items, true);
	}
}
