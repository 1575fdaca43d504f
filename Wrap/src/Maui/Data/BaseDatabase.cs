/*
 * Base for the app's SQLite stores, built on sqlite-net async connections and Polly retries. Each
 * access resolves the file path again from the name delegate, and one cached connection is reused
 * until that path changes. Before a typed operation runs, WAL mode and the table for the row type
 * are set up once per path and type, tracked in a shared task dictionary. Typed reads and writes
 * go through Execute, raw scripts through ExecuteScript, and transactions through
 * RunBaseTransaction. In all three, work that fails is retried with exponential delays starting at
 * 2 ms.
 */
using Polly;
using Polly.Retry;

using SQLite;

using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace Wrap.Maui.Data;

internal abstract class BaseDatabase
{
	/// <summary>
	/// Guards _connection and _connectionPath so that concurrent callers share one connection per
	/// path.
	/// </summary>
	private readonly object _connectionLock = new();
	private readonly Microsoft.Maui.Storage.IFileSystem _fileSystem;
	/// <summary>
	/// Keyed by "databasePath|type full name". The async setup and the synchronous
	/// GetTableConnection both use this dictionary, so a table prepared by either path is not
	/// created again.
	/// </summary>
	private readonly ConcurrentDictionary<string, Task> _ensuredTables = new(StringComparer.Ordinal);
	/// <summary>
	/// Invoked on every path lookup, so a changed name switches later calls to a different file and
	/// connection.
	/// </summary>
	private readonly Func<string> _getDatabaseName;
	private SQLiteAsyncConnection? _connection;
	private string? _connectionPath;
	/// <summary>
	/// The last name returned by the delegate, stored as a side effect of GetDatabasePath.
	/// </summary>
	private string? _dbName;

	protected BaseDatabase(
		Microsoft.Maui.Storage.IFileSystem fileSystem,
		Func<string> getDatabaseName)
	{
		_fileSystem = fileSystem;
		_getDatabaseName = getDatabaseName;
	}

	public bool ExistDatabase()
	{
		return File.Exists(this.GetDatabasePath());
	}

	/// <summary>
	/// Zatvori vsetky spojenia v pooli SQLiteAsyncConnection.
	/// </summary>
	internal static void ResetConnectionPool()
	{
		SQLiteAsyncConnection.ResetPool();
	}

	private string GetDatabasePath()
	{
		// The db folder is created on demand. For example, a name "app.db" resolves to
		// AppDataDirectory/db/app.db.
		var dir = System.IO.Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "db");
		if (!Directory.Exists(dir))
		{
			Directory.CreateDirectory(dir);
		}

		return System.IO.Path.Combine(dir, this.SetDatabaseName(this._getDatabaseName.Invoke()));
	}

	/// <summary>
	/// Vrati skutocnu cestu k databaze.
	/// </summary>
	internal string GetCurrentDatabasePath()
	{
		return this.GetDatabasePath();
	}

	/// <summary>
	/// The existence check comes first because opening the connection uses the Create flag and
	/// would otherwise create an empty file just to read its version; a missing file gives null.
	/// </summary>
	internal async Task<int?> GetDatabaseVersionAsync(CancellationToken token = default)
	{
		if (!this.ExistDatabase())
		{
			return null;
		}

		var version = await this.ExecuteScript(
			db => db.ExecuteScalarAsync<int>("PRAGMA main.user_version;"),
			token).ConfigureAwait(false);

		return version;
	}

	internal async Task<int?> GetDatabaseApplicationIdAsync(CancellationToken token = default)
	{
		if (!this.ExistDatabase())
		{
			return null;
		}

		var appId = await this.ExecuteScript(
			db => db.ExecuteScalarAsync<int>("PRAGMA main.application_id;"),
			token).ConfigureAwait(false);

		return appId;
	}

	private SQLiteAsyncConnection DatabaseConnection
	{
		get
		{
			var path = this.GetDatabasePath();
			lock (this._connectionLock)
			{
				// Paths are compared case-insensitively. The third constructor argument stores
				// DateTime values as ticks.
				if (this._connection == null || !string.Equals(this._connectionPath, path, StringComparison.OrdinalIgnoreCase))
				{
					this._connection = new SQLiteAsyncConnection(path, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache, true);
					this._connectionPath = path;
				}

				return this._connection;
			}
		}
	}

	/// <summary>
	/// Zabezpeci, ze WAL a CREATE TABLE sa pre danu tabulku vykonaju len raz.
	/// </summary>
	private async Task EnsureTableAsync(SQLiteAsyncConnection connection, Type type)
	{
		// For example, "<path>|Wrap.Maui.Data.DbLocalSettings". Concurrent first callers await the
		// same task instead of each running CREATE TABLE.
		var key = $"{connection.DatabasePath}|{type.FullName}";
		var task = this._ensuredTables.GetOrAdd(key, _ => CreateTableCoreAsync(connection, type));
		try
		{
			await task.ConfigureAwait(false);
		}
		catch
		{
			// Neuspech sa neuklada - dalsi pokus to skusi znova.
			this._ensuredTables.TryRemove(key, out _);
			// The entry was removed first, so the caller sees the original error and the next call
			// retries the setup.
			throw;
		}
	}

	private static async Task CreateTableCoreAsync(SQLiteAsyncConnection connection, Type type)
	{
		await connection.EnableWriteAheadLoggingAsync().ConfigureAwait(false);
		await connection.CreateTableAsync(type).ConfigureAwait(false);
	}

	/// <summary>
	/// TDatabase selects the table to prepare. That setup happens outside the retry pipeline, so a
	/// failure there is not retried. With the default handler, any exception except cancellation is
	/// retried, up to maxRetries times, waiting 2, 4, 8 ms and so on.
	/// </summary>
	protected async Task<TReturn> Execute<TReturn, TDatabase>(
		Func<SQLiteAsyncConnection, Task<TReturn>> action,
		CancellationToken token,
		int maxRetries = 10)
	{
		SQLiteAsyncConnection databaseConnection = await this.GetDatabaseConnection<TDatabase>().ConfigureAwait(false);

		ResiliencePipeline<TReturn> pipeline = new ResiliencePipelineBuilder<TReturn>()
			.AddRetry(new RetryStrategyOptions<TReturn>
			{
				MaxRetryAttempts = maxRetries,
				Delay = TimeSpan.FromMilliseconds(2),
				BackoffType = DelayBackoffType.Exponential
			})
			.Build();

		return await pipeline.ExecuteAsync(async _ => await action.Invoke(databaseConnection).ConfigureAwait(false), token).ConfigureAwait(false);
	}

	protected async Task<TReturn> ExecuteScript<TReturn>(
		Func<SQLiteAsyncConnection, Task<TReturn>> action,
		CancellationToken token,
		int maxRetries = 10)
	{
		SQLiteAsyncConnection databaseConnection = await this.GetDatabaseConnection<SQLiteConnection>().ConfigureAwait(false);

		ResiliencePipeline<TReturn> pipeline = new ResiliencePipelineBuilder<TReturn>()
			.AddRetry(new RetryStrategyOptions<TReturn>
			{
				MaxRetryAttempts = maxRetries,
				Delay = TimeSpan.FromMilliseconds(2),
				BackoffType = DelayBackoffType.Exponential
			})
			.Build();

		return await pipeline.ExecuteAsync(async _ => await action.Invoke(databaseConnection).ConfigureAwait(false), token).ConfigureAwait(false);
	}

	private async ValueTask<SQLiteAsyncConnection> GetDatabaseConnection<T>()
	{
		var connection = this.DatabaseConnection;

		// SQLiteConnection as T acts as a marker meaning no table type.
		if (typeof(T) == typeof(SQLiteConnection))
		{
			await connection.EnableWriteAheadLoggingAsync().ConfigureAwait(false);
			return connection;
		}

		await this.EnsureTableAsync(connection, typeof(T)).ConfigureAwait(false);
		return connection;
	}

	private string SetDatabaseName(string name)
	{
		this._dbName = name;
		return name;
	}

	/// <summary>
	/// If no name has been resolved yet, reading DatabaseConnection resolves the path, which stores
	/// _dbName; the empty string is returned only if the delegate gave null.
	/// </summary>
	protected string GetDatabaseFileName()
	{
		return this._dbName ?? (this.DatabaseConnection.DatabasePath != null ? this._dbName : this._dbName) ?? string.Empty;
	}


	/// <summary>
	/// Synchronous counterpart of EnsureTableAsync for a raw connection, such as the one given to a
	/// transaction body. It runs WAL and CREATE TABLE when the key is missing or its task did not
	/// complete successfully, then records the key as done.
	/// </summary>
	public SQLiteConnection GetTableConnection<T>(SQLiteConnection connection)
	{
		var key = $"{connection.DatabasePath}|{typeof(T).FullName}";
		if (!this._ensuredTables.TryGetValue(key, out var task) || !task.IsCompletedSuccessfully)
		{
			connection.EnableWriteAheadLogging();
			connection.CreateTable(typeof(T));
			this._ensuredTables[key] = Task.CompletedTask;
		}

		return connection;
	}

	/// <summary>
	/// No table is prepared here; the body can call GetTableConnection&lt;T&gt;(tran) for that.
	/// Only SQLiteException triggers a retry, and each retry runs the whole body again in a new
	/// transaction.
	/// </summary>
	protected async Task RunBaseTransaction(
	Action<SQLiteConnection, SQLiteAsyncConnection> transactionBody,
	CancellationToken token,
	int maxRetries = 10)
	{
		var databaseConnection = this.DatabaseConnection;

		await new ResiliencePipelineBuilder()
			.AddRetry(new RetryStrategyOptions
			{
				MaxRetryAttempts = maxRetries,
				Delay = TimeSpan.FromMilliseconds(2),
				BackoffType = DelayBackoffType.Exponential,
				ShouldHandle = args => ValueTask.FromResult(args.Outcome.Exception is SQLiteException)
			})
			.Build()
			.ExecuteAsync(async ct =>
			{
				await databaseConnection.RunInTransactionAsync(tran =>
				{
					transactionBody(tran, databaseConnection);
				}).ConfigureAwait(false);

			}, token)
			.ConfigureAwait(false);
	}

	/// <summary>
	/// FirstOrDefaultAsync gives default, which is null for reference rows, when nothing matches.
	/// processingFunc runs after the filter, for example to add ordering.
	/// </summary>
	protected Task<TReturn> GetItem<TReturn>(
		Expression<Func<TReturn, bool>> predExpr,
		Func<AsyncTableQuery<TReturn>, AsyncTableQuery<TReturn>>? processingFunc = null,
		CancellationToken token = default)
		where TReturn : new()
	{
		return this.Execute<TReturn, TReturn>(
			databaseConnection =>
			{
				AsyncTableQuery<TReturn> query = databaseConnection.Table<TReturn>().Where(predExpr);
				if (processingFunc is not null)
				{
					query = processingFunc(query);
				}

				return query.FirstOrDefaultAsync();
			},
			token);
	}

	protected Task<List<TReturn>> GetItems<TReturn>(
		Expression<Func<TReturn, bool>> predExpr,
		Func<AsyncTableQuery<TReturn>, AsyncTableQuery<TReturn>>? processingFunc = null,
		CancellationToken token = default)
		where TReturn : new()
	{
		return this.Execute<List<TReturn>, TReturn>(
			databaseConnection =>
			{
				AsyncTableQuery<TReturn> query = databaseConnection.Table<TReturn>().Where(predExpr);
				if (processingFunc is not null)
				{
					query = processingFunc(query);
				}

				return query.ToListAsync();
			},
			token);
	}

	/// <summary>
	/// T only selects the table to prepare. The value goes through the JSON and generated-key
	/// dispatch in InsertOrReplaceAsyncData.
	/// </summary>
	protected Task InsertOrReplaceBaseValue<T>(object value, CancellationToken token = default)
	{
		return this.Execute<int, T>(
			databaseConnection => databaseConnection.InsertOrReplaceAsyncData(value),
			token);
	}

	protected Task InsertOrReplaceBaseValues<T>(IEnumerable<T> value, CancellationToken token = default)
	{
		return this.Execute<int, T>(
			databaseConnection => databaseConnection.InsertOrReplaceListAsyncData(value),
			token);
	}

	protected Task InsertBaseValue<T>(object value, CancellationToken token = default)
	{
		return this.Execute<int, T>(
			databaseConnection => databaseConnection.InsertOrReplaceAsyncData(value),
			token);
	}

	protected Task InsertBaseValues<T>(IEnumerable<T> value, CancellationToken token = default)
	{
		return this.Execute<int, T>(
			databaseConnection => databaseConnection.InsertListAsyncData(value),
			token);
	}

	protected Task ClearTable<TItem>(CancellationToken token = default)
	{
		return this.Execute<int, TItem>(
			databaseConnection => databaseConnection.DeleteAllAsync<TItem>(),
			token);
	}

	/// <summary>
	/// Returns the row count, where 0 means the table is empty, rather than a bool.
	/// </summary>
	protected Task<int> HasItems<TItem>(CancellationToken token = default) where TItem : new()
	{
		return this.Execute<int, TItem>(
			databaseConnection => databaseConnection.Table<TItem>().CountAsync(),
			token);
	}

	/// <summary>
	/// The result is the number of deleted rows.
	/// </summary>
	protected Task<int> DeleteItems<TItem>(Expression<Func<TItem, bool>> predExpr, CancellationToken token = default) where TItem : new()
	{
		return this.Execute<int, TItem>(
			databaseConnection => databaseConnection.Table<TItem>().DeleteAsync(predExpr),
			token);
	}
}
