// Stand-in for GeneXus's .NET runtime (GxClasses), which no registry serves: only the members that
// the generated procedures in src/GeneXusData call, written from those callers. SQLite, through
// Microsoft.Data.Sqlite, stands in for SQL Server as the "Default" data store.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using GeneXus.Application;
using GeneXus.Data;
using GeneXus.Data.NTier.ADO;

namespace GeneXus.Configuration
{
	public static class Config
	{
		// The settings file: the one beside the program, unless Main was given \config:<file>.
		public static string ConfigFileName = Path.Combine(AppContext.BaseDirectory, "appsettings.json");

		internal static JsonElement Section(string name)
		{
			using (JsonDocument settings = JsonDocument.Parse(File.ReadAllText(ConfigFileName)))
			{
				return settings.RootElement.GetProperty(name).Clone();
			}
		}
	}
}

namespace GeneXus.Application
{
	public interface IGxContext
	{
		short Gx_err { get; set; }
		IGxDataStore GetDataStore(string name);
		void SetDefaultTheme(string theme);
		void SetSubmitInitialConfig(IGxContext context);
		void CommitDataStores(string pgmname);
		void CloseConnections();
	}

	public class GxContext : IGxContext
	{
		internal Dictionary<string, GxDataStore> dataStores = new Dictionary<string, GxDataStore>();
		private string theme;

		public short Gx_err { get; set; }

		public IGxDataStore GetDataStore(string name)
		{
			dataStores.TryGetValue(name, out GxDataStore dataStore);
			return dataStore;
		}

		public void SetDefaultTheme(string theme)
		{
			this.theme = theme;
		}

		// A submitted procedure runs on its own context: it takes from the caller's what it lacks,
		// each data store with a connection of its own.
		public void SetSubmitInitialConfig(IGxContext context)
		{
			GxContext caller = (GxContext)context;
			theme = theme ?? caller.theme;
			foreach (KeyValuePair<string, GxDataStore> dataStore in caller.dataStores)
			{
				if (!dataStores.ContainsKey(dataStore.Key))
				{
					dataStores[dataStore.Key] = new GxDataStore(dataStore.Value.connectionString);
				}
			}
		}

		public void CommitDataStores(string pgmname)
		{
			foreach (GxDataStore dataStore in dataStores.Values)
			{
				dataStore.commit();
			}
		}

		public void CloseConnections()
		{
			foreach (GxDataStore dataStore in dataStores.Values)
			{
				dataStore.close();
			}
		}
	}
}

namespace GeneXus.Procedure
{
	public abstract class GXProcedure
	{
		protected IGxContext context;
		protected bool IsMain;

		public virtual void initialize()
		{
		}

		// The runtime ends a main program here; this stand-in returns instead, so that Main returns
		// its exit code and a caller in the same process goes on.
		protected void exitApplication()
		{
		}
	}
}

namespace GeneXus.Utils
{
	public static class NumberUtil
	{
		public static decimal Val(string text, string decimalPoint)
		{
			decimal.TryParse(text.Trim().Replace(decimalPoint, "."), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number);
			return number;
		}
	}

	public static class BooleanUtil
	{
		public static bool Val(string text)
		{
			text = text.Trim();
			return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
		}
	}

	public static class StringUtil
	{
		public static string Str(decimal number, int length, int decimals)
		{
			return Math.Round(number, decimals).ToString("F" + decimals, CultureInfo.InvariantCulture).PadLeft(length);
		}

		public static string BoolToStr(bool value)
		{
			return value ? "true" : "false";
		}
	}

	public static class DateTimeUtil
	{
		public static DateTime ServerNow(IGxContext context, string dataStore)
		{
			return DateTime.Now;
		}
	}

	public static class GXUtil
	{
		// There is no event log here: the entry goes to standard error.
		public static void SaveToEventLog(string source, Exception e)
		{
			Console.Error.WriteLine(source + ": " + e);
		}
	}
}

namespace GeneXus.Data
{
	public interface IGxDataStore
	{
		SmartCacheProvider SmartCacheProvider { get; }
	}

	public class SmartCacheProvider
	{
		// Every cursor here is GxCacheFrequency.OFF: no query result is cached, so none is stale.
		public void SetUpdated(string table)
		{
		}
	}

	// A data store's connection and its open transaction: every statement runs in it until
	// CommitDataStores commits it; CloseConnections rolls back what is left and closes.
	public class GxDataStore : IGxDataStore
	{
		internal string connectionString;
		private SqliteConnection connection;
		private SqliteTransaction transaction;

		public GxDataStore(string connectionString)
		{
			this.connectionString = connectionString;
		}

		public SmartCacheProvider SmartCacheProvider { get; } = new SmartCacheProvider();

		internal SqliteCommand command(string sql)
		{
			if (connection == null)
			{
				connection = new SqliteConnection(connectionString);
				connection.Open();
			}
			transaction = transaction ?? connection.BeginTransaction();
			SqliteCommand command = connection.CreateCommand();
			command.CommandText = sql;
			command.Transaction = transaction;
			return command;
		}

		internal void commit()
		{
			transaction?.Commit();
			transaction = null;
		}

		internal void close()
		{
			transaction?.Dispose();
			transaction = null;
			connection?.Dispose();
			connection = null;
		}
	}

	public interface IFieldGetter
	{
		long getLong(int field);
		string getVarchar(int field);
		short getShort(int field);
		DateTime getGXDateTime(int field);
	}

	public interface IFieldSetter
	{
		void SetParameter(int parameter, long value);
		void SetParameter(int parameter, string value);
		void SetParameter(int parameter, short value);
		void SetParameterDatetime(int parameter, DateTime value);
	}
}

namespace GeneXus.Data.NTier
{
	public static class DataStoreUtil
	{
		// Makes each data store that the settings file names: "DataStores": { "Default": "<connection string>" }.
		public static void LoadDataStores(IGxContext context)
		{
			foreach (JsonProperty dataStore in Configuration.Config.Section("DataStores").EnumerateObject())
			{
				((GxContext)context).dataStores[dataStore.Name] = new GxDataStore(dataStore.Value.GetString());
			}
		}
	}

	public static class GxErrorMask
	{
		public const int GX_NOMASK = 0;
		public const int GX_MASKLOOPLOCK = 2;
	}

	public static class GxCacheFrequency
	{
		public const int OFF = 0;
	}

	public class CursorDef
	{
		internal string stmt;
		internal Object[] parms;

		public CursorDef(string name, string stmt, bool hasOutput, int errMask, bool blobs, IDataStoreHelper helper, Object[] parms, int fetchSize, int cacheFrequency, bool forUpdate, bool hasNext)
		{
			this.stmt = stmt;
			this.parms = parms;
		}

		public CursorDef(string name, string stmt, int errMask, Object[] parms)
		{
			this.stmt = stmt;
			this.parms = parms;
		}
	}

	public interface ICursor
	{
	}

	public class Cursor : ICursor
	{
		internal CursorDef def;
		internal SqliteCommand command;
		internal SqliteDataReader reader;
		internal short status;

		public Cursor(CursorDef def)
		{
			this.def = def;
		}
	}

	public class ForEachCursor : Cursor
	{
		public ForEachCursor(CursorDef def) : base(def)
		{
		}
	}

	public class UpdateCursor : Cursor
	{
		public UpdateCursor(CursorDef def) : base(def)
		{
		}
	}

	public class DataStoreHelperBase
	{
	}

	public interface IDataStoreHelper
	{
		ICursor[] getCursors();
		void getResults(int cursor, IFieldGetter rslt, Object[] buf);
		void setParameters(int cursor, IFieldSetter stmt, Object[] parms);
	}

	public interface IDataStoreProvider
	{
		void execute(int cursor, Object[] parms);
		short getStatus(int cursor);
		void close(int cursor);
	}

	// Runs a helper's cursors on the context's "Default" data store. A cursor stays open until close;
	// a ForEachCursor reads its row into the buffers, and getStatus gives 0, or 101 when there is none.
	public class DataStoreProvider : IDataStoreProvider
	{
		private IGxContext context;
		private IDataStoreHelper helper;
		private Object[][] buffers;
		private ICursor[] cursors;

		public DataStoreProvider(IGxContext context, IDataStoreHelper helper, Object[][] buffers)
		{
			this.context = context;
			this.helper = helper;
			this.buffers = buffers;
			cursors = helper.getCursors();
		}

		public void execute(int cursor, Object[] parms)
		{
			Cursor current = (Cursor)cursors[cursor];
			// SQLite has no form of SQL Server's lock hint: it locks the whole file when it writes.
			current.command = ((GxDataStore)context.GetDataStore("Default")).command(current.def.stmt.Replace(" WITH (UPDLOCK)", ""));
			helper.setParameters(cursor, new GxFieldSetter(current.command, current.def.parms), parms);
			current.status = 0;
			if (current is ForEachCursor)
			{
				current.reader = current.command.ExecuteReader();
				if (current.reader.Read())
				{
					helper.getResults(cursor, new GxFieldGetter(current.reader), buffers[cursor]);
				}
				else
				{
					current.status = 101;
				}
			}
			else
			{
				current.command.ExecuteNonQuery();
			}
		}

		public short getStatus(int cursor)
		{
			return ((Cursor)cursors[cursor]).status;
		}

		public void close(int cursor)
		{
			Cursor current = (Cursor)cursors[cursor];
			current.reader?.Dispose();
			current.command?.Dispose();
			current.reader = null;
			current.command = null;
		}
	}
}

namespace GeneXus.Data.NTier.ADO
{
	// Binds by position (1-based) to the names in the cursor's parameter list.
	public class GxFieldSetter : IFieldSetter
	{
		private SqliteCommand command;
		private Object[] parms;

		public GxFieldSetter(SqliteCommand command, Object[] parms)
		{
			this.command = command;
			this.parms = parms;
		}

		private void set(int parameter, object value)
		{
			command.Parameters.AddWithValue((string)((Object[])parms[parameter - 1])[0], value);
		}

		public void SetParameter(int parameter, long value)
		{
			set(parameter, value);
		}

		public void SetParameter(int parameter, string value)
		{
			set(parameter, value);
		}

		public void SetParameter(int parameter, short value)
		{
			set(parameter, value);
		}

		public void SetParameterDatetime(int parameter, DateTime value)
		{
			set(parameter, value);
		}
	}

	// Reads the current row by position (1-based); a NULL gives the type's empty value.
	public class GxFieldGetter : IFieldGetter
	{
		private SqliteDataReader reader;

		public GxFieldGetter(SqliteDataReader reader)
		{
			this.reader = reader;
		}

		public long getLong(int field)
		{
			return reader.IsDBNull(field - 1) ? 0 : reader.GetInt64(field - 1);
		}

		public string getVarchar(int field)
		{
			return reader.IsDBNull(field - 1) ? "" : reader.GetString(field - 1);
		}

		public short getShort(int field)
		{
			return reader.IsDBNull(field - 1) ? (short)0 : reader.GetInt16(field - 1);
		}

		public DateTime getGXDateTime(int field)
		{
			return reader.IsDBNull(field - 1) ? DateTime.MinValue : reader.GetDateTime(field - 1);
		}
	}
}
