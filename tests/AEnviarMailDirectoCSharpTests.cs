/*
 * Runs aenviarmaildirectocsharp two ways: through Main with command-line arguments, and in-process
 * through execute or executeSubmit on another program's GxContext. Each test builds its own SQLite
 * database from MailMensaje.sql and writes a settings file beside it, then sends to a loopback
 * netDumbster server or to a port with nothing listening. It then reads the MailMensaje row back
 * on a fresh connection to check what the procedure recorded. Procesado, ErrorBool, Error and
 * FechaHoraEnvio together tell a sent mail, a failed send and an untouched row apart.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GeneXus.Application;
using GeneXus.Data.NTier;
using GeneXus.Programs;
using Microsoft.Data.Sqlite;
using netDumbster.smtp;
using Xunit;

// One class: the tests share the settings file name, the debug file and the console, so they run one at a time.
public class AEnviarMailDirectoCSharpTests : IDisposable
{
	/// <summary>
	/// xUnit makes a new instance for each test, so each test gets its own directory, and Dispose
	/// removes it.
	/// </summary>
	readonly string dir = Directory.CreateTempSubdirectory("aenviarmail").FullName;
	readonly string attachment;

	public AEnviarMailDirectoCSharpTests()
	{
		attachment = Path.Combine(dir, "adjunto.txt");
		File.WriteAllText(attachment, "contenido del adjunto");
	}

	public void Dispose()
	{
		// Pooled connections can keep the .db files open, and the recursive Delete below would
		// then fail on them.
		SqliteConnection.ClearAllPools();
		Directory.Delete(dir, true);
	}

	// A database made from the shipped schema with unsent rows (EmpresaId 1, each id); returns its settings file.
	string database(string name, params long[] ids)
	{
		string db = Path.Combine(dir, name + ".db");
		query(db, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "MailMensaje.sql")));
		foreach (long id in ids)
		{
			query(db, "INSERT INTO MailMensaje (EmpresaId, MailMensajeId, MailMensajeErrorBool, MailMensajeProcesado) VALUES (1, " + id + ", 0, 0)");
		}
		// The settings file is the database path plus ".json", for example job1.db and
		// job1.db.json; row strips ".json" to find the database again.
		File.WriteAllText(db + ".json", "{ \"DataStores\": { \"Default\": \"Data Source=" + db + "\" } }");
		return db + ".json";
	}

	static object[] query(string db, string sql)
	{
		using SqliteConnection connection = new SqliteConnection("Data Source=" + db);
		connection.Open();
		using SqliteCommand command = connection.CreateCommand();
		command.CommandText = sql;
		using SqliteDataReader reader = command.ExecuteReader();
		// If no row is read, every slot stays null rather than DBNull, so a missing row does not
		// look like a row of NULL columns.
		object[] row = new object[reader.FieldCount];
		if (reader.Read())
		{
			reader.GetValues(row);
		}
		return row;
	}

	// Procesado, ErrorBool, Error, FechaHoraEnvio of row (1, id).
	static object[] row(string config, long id)
	{
		return query(config.Replace(".json", ""), "SELECT MailMensajeProcesado, MailMensajeErrorBool, MailMensajeError, MailMensajeFechaHoraEnvio FROM MailMensaje WHERE EmpresaId = 1 AND MailMensajeId = " + id);
	}

	static void assertSent(object[] row)
	{
		// SQLite returns integers as long, hence 1L and 0L; a sent row has Procesado 1, ErrorBool
		// 0 and an empty Error.
		Assert.Equal(new object[] { 1L, 0L, "" }, row.Take(3));
		// FechaHoraEnvio comes back as text and must lie within the last minute.
		Assert.InRange(DateTime.Parse((string)row[3]), DateTime.Now.AddMinutes(-1), DateTime.Now);
	}

	// A port under 32768 (the procedure's port is a short) with no server on it.
	static int freePort()
	{
		// Starts at a random port from 20000 to 29999 and counts up past any that are taken. The
		// listener is stopped again, so nothing answers there unless a server is later built on
		// it.
		for (int port = 20000 + Random.Shared.Next(10000); ; port++)
		{
			try
			{
				TcpListener listener = new TcpListener(IPAddress.Loopback, port);
				listener.Start();
				listener.Stop();
				return port;
			}
			catch (SocketException)
			{
			}
		}
	}

	static SimpleSmtpServer smtpServer()
	{
		return Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(freePort()).Build();
	}

	string[] arguments(int port, string attachment, long id, string config)
	{
		// The thirteen arguments in the procedure's order; "1" is EmpresaId, and the last one
		// points Main at this test's settings file.
		return new[] { "desde@example.com", "a@example.com,b@example.com", "usuario", "secreto", "127.0.0.1", port.ToString(), attachment, "false", "Asunto", "Cuerpo", "1", id.ToString(), "\\config:" + config };
	}

	[Fact]
	public void CommandLineSendsTheMailWithItsAttachmentAndRecordsIt()
	{
		string config = database("job1", 1, 2);
		using SimpleSmtpServer server = smtpServer();

		Assert.Equal(0, aenviarmaildirectocsharp.Main(arguments(server.Configuration.Port, attachment, 2, config)));

		SmtpMessage mail = Assert.Single(server.ReceivedEmail);
		Assert.Equal(new[] { "a@example.com", "b@example.com" }, mail.ToAddresses.Select(a => a.Address));
		Assert.Equal("Asunto", mail.Subject);
		Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(attachment)), mail.Data);
		assertSent(row(config, 2));
		// Row 1 was not asked for, so it keeps its NULL Error and FechaHoraEnvio.
		Assert.Equal(new object[] { 0L, 0L, DBNull.Value, DBNull.Value }, row(config, 1));
	}

	[Fact]
	public void FailedSendIsRecordedAndAMissingAttachmentEndsTheRun()
	{
		string config = database("job2", 1, 2);
		TextWriter console = Console.Out;
		StringWriter output = new StringWriter();
		Console.SetOut(output);
		try
		{
			// A send that finds no server still exits 0, because the failure is recorded in the
			// row. A missing attachment instead ends the run with exit code 1.
			Assert.Equal(0, aenviarmaildirectocsharp.Main(arguments(freePort(), attachment, 1, config)));
			Assert.Equal(1, aenviarmaildirectocsharp.Main(arguments(freePort(), Path.Combine(dir, "no-existe.txt"), 2, config)));
		}
		finally
		{
			Console.SetOut(console);
		}

		object[] failed = row(config, 1);
		Assert.Equal(new object[] { 0L, 1L }, failed.Take(2));
		Assert.NotEmpty((string)failed[2]);
		// The recorded error text must also be the first line written to the console.
		Assert.StartsWith((string)failed[2] + Environment.NewLine, output.ToString());
		Assert.NotEqual(DBNull.Value, failed[3]);
		Assert.Contains("FileNotFoundException", output.ToString());
		Assert.Equal(new object[] { 0L, 0L, DBNull.Value, DBNull.Value }, row(config, 2));
	}

	[Fact]
	public void DebugFileHoldsEachArgumentWithThePasswordHiddenAndTheOutcome()
	{
		string config = database("job3", 7);
		using SimpleSmtpServer server = smtpServer();
		// Removing the log first means the lines read below come only from this run.
		File.Delete("AEnviarMailDirectoCSharp.log");

		aenviarmaildirectocsharp.Main(arguments(server.Configuration.Port, attachment, 7, config));

		// The password is masked, EmpresaId is padded to 18 and the id to 12, and the last line
		// carries an empty mail message.
		string[] expected = { "desde@example.com", "a@example.com,b@example.com", "usuario", "********", "127.0.0.1", server.Configuration.Port.ToString(), attachment, "false", "Asunto", "Cuerpo", "1".PadLeft(18), "7".PadLeft(12), "Mensaje mail: " };
		// Each log line starts with a timestamp 20 characters long, which is cut off before
		// comparing.
		Assert.Equal(expected, File.ReadAllLines("AEnviarMailDirectoCSharp.log").Select(line => line.Substring("yyyy/MM/dd HH:mm:ss ".Length)));
	}

	[Fact]
	public void ConfigArgumentSwitchesTheDataStore()
	{
		string first = database("first", 1);
		string second = database("second", 1);
		aenviarmaildirectocsharp.Main(arguments(freePort(), attachment, 1, first));
		object[] firstRow = row(first, 1);
		Assert.Equal(1L, firstRow[1]);

		aenviarmaildirectocsharp.Main(arguments(freePort(), attachment, 1, second));

		Assert.Equal(1L, row(second, 1)[1]);
		// The second run must write only the second database and leave the first row as it was.
		Assert.Equal(firstRow, row(first, 1));
	}

	// Another program's context, holding the data stores of its settings file.
	static GxContext callersContext(string config)
	{
		// LoadDataStores reads the data stores from the file this static field names.
		GeneXus.Configuration.Config.ConfigFileName = config;
		GxContext context = new GxContext();
		DataStoreUtil.LoadDataStores(context);
		return context;
	}

	// Calls the procedure in-process on the caller's context, through execute or executeSubmit.
	void call(GxContext context, int smtpPort, long id, bool submit)
	{
		string from = "desde@example.com", to = "a@example.com", user = "usuario", pass = "secreto", host = "127.0.0.1", subject = "Asunto", body = "Cuerpo", file = attachment;
		// The procedure takes the port as a short; freePort stays below 32768, so the cast keeps
		// the value.
		short port = (short)smtpPort;
		bool ssl = false;
		long empresa = 1, mailMensajeId = id;
		aenviarmaildirectocsharp procedure = new aenviarmaildirectocsharp(context);
		if (submit)
		{
			procedure.executeSubmit(ref from, ref to, ref user, ref pass, ref host, ref port, ref file, ref ssl, ref subject, ref body, ref empresa, ref mailMensajeId);
		}
		else
		{
			procedure.execute(ref from, ref to, ref user, ref pass, ref host, ref port, ref file, ref ssl, ref subject, ref body, ref empresa, ref mailMensajeId);
		}
	}

	[Fact]
	public void ExecuteRunsOnTheCallersContextAndLeavesItUsable()
	{
		string config = database("job5", 1, 2);
		GxContext context = callersContext(config);
		using SimpleSmtpServer server = smtpServer();

		// The first call finds no server on its port; the second, on the same context, sends.
		call(context, freePort(), 1, false);
		call(context, server.Configuration.Port, 2, false);

		// ErrorBool 1 shows that the first call's failure was recorded.
		Assert.Equal(1L, row(config, 1)[1]);
		Assert.Single(server.ReceivedEmail);
		assertSent(row(config, 2));
	}

	[Fact]
	public void ExecuteSubmitReturnsAtOnceAndSendsInTheBackground()
	{
		string config = database("job6", 1);
		GxContext context = callersContext(config);
		using SimpleSmtpServer server = smtpServer();

		call(context, server.Configuration.Port, 1, true);

		// executeSubmit returns before sending, so this polls Procesado every 100 ms, up to about
		// 30 seconds. 1L.Equals also copes with a null or DBNull value.
		for (int wait = 0; wait < 300 && !1L.Equals(row(config, 1)[0]); wait++)
		{
			Thread.Sleep(100);
		}
		assertSent(row(config, 1));
		Assert.Equal(1, server.ReceivedEmailCount);
	}
}
