/*
 * Gives each test an isolated copy of the service. The constructor creates a uniquely named
 * database and runs Email.sql in it. Start copies the built binaries into a unique temp folder,
 * writes Settings into the copied .config, launches the service under mono-service and records its
 * pid. The remaining members read rows, log lines, config values, open files and delivered mail.
 * Dispose kills the process if it is still running and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Npgsql;
using VALRELIN.RMS.Encyptor;

namespace WRMSServicoDeEmail.Tests
{
    /// <summary>
    /// The built WRMSServicoDeEmail.exe in a folder of its own, with its own .config and its own database
    /// made from Email.sql on the PostgreSQL cluster that run-tests.sh starts, run under mono-service.
    /// </summary>
    public sealed class ServiceRun : IDisposable
    {
        /// <summary>
        /// These three values come from the environment set up for the test run. Server is a
        /// connection string with no Database part, and the constructor appends one.
        /// </summary>
        public static readonly string Server = Environment.GetEnvironmentVariable("WRMS_TEST_PG");
        public static readonly string SmtpPort = Environment.GetEnvironmentVariable("WRMS_TEST_SMTP_PORT");
        public static readonly string Maildir = Environment.GetEnvironmentVariable("WRMS_TEST_MAILDIR");

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "wrms-" + Guid.NewGuid().ToString("N"));
        public readonly string ConnectionString;
        public readonly Dictionary<string, string> Settings;

        public ServiceRun()
        {
            // N format gives 32 hex digits, so with the prefix the name is a valid unquoted
            // identifier for CREATE DATABASE.
            var database = "wrms_" + Guid.NewGuid().ToString("N");
            Execute(Server, "CREATE DATABASE " + database);
            ConnectionString = Server + ";Database=" + database;
            // The whole script is sent as one command against the new database.
            Execute(ConnectionString, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Email.sql")));

            // Already encrypted, as the service leaves them after its first pass; a null value drops the key.
            Settings = new Dictionary<string, string>
            {
                ["Periodicidade"] = "300",
                ["Criptografado"] = "true",
                ["ConnectionString"] = EncryptorManager.EncryptText(ConnectionString),
                ["EmailRemetente"] = EncryptorManager.EncryptText("wrms@localhost"),
                ["NomeRemetente"] = EncryptorManager.EncryptText("WRMS"),
                ["Password"] = EncryptorManager.EncryptText("secret"),
                ["Usuario"] = null,
                ["Host"] = "127.0.0.1",
                ["Port"] = SmtpPort,
                ["DefaultCredentials"] = "false",
                ["EnableSsl"] = "false",
            };
        }

        /// <summary>
        /// Returns the ID that the database generates through RETURNING. The sender and body are
        /// fixed test values, and a null anexo is stored as SQL NULL.
        /// </summary>
        public int Insert(string destinatario, string assunto, string anexo = null)
        {
            using (var conn = new NpgsqlConnection(ConnectionString))
            using (var cmd = new NpgsqlCommand("INSERT INTO Email (Remetente, NomeDoRemetente, Destinatario, NomeDoDestinatario, Assunto, Mensagem, Anexo) VALUES ('queued@localhost', 'Queued', @destinatario, 'Destino', @assunto, 'Mensagem de teste', @anexo) RETURNING ID", conn))
            {
                cmd.Parameters.AddWithValue("destinatario", destinatario);
                cmd.Parameters.AddWithValue("assunto", assunto);
                // The cast to object lets ?? combine a string with DBNull.Value.
                cmd.Parameters.AddWithValue("anexo", (object)anexo ?? DBNull.Value);
                conn.Open();
                return (int)cmd.ExecuteScalar();
            }
        }

        /// <summary>Null when the row is gone, else its NaoEnviado flag.</summary>
        public bool? NaoEnviado(int id)
        {
            using (var conn = new NpgsqlConnection(ConnectionString))
            using (var cmd = new NpgsqlCommand("SELECT NaoEnviado FROM Email WHERE ID = @id", conn))
            {
                cmd.Parameters.AddWithValue("id", id);
                conn.Open();
                // ExecuteScalar gives null when no row matches, so a deleted row reads as null.
                return (bool?)cmd.ExecuteScalar();
            }
        }

        public void Start()
        {
            Directory.CreateDirectory(Folder);
            var binaries = AppDomain.CurrentDomain.BaseDirectory;
            // Copies every DLL and every file starting with WRMSServicoDeEmail.exe, which includes
            // its .config. File.Copy does not overwrite, so calling Start a second time on the
            // same run throws.
            foreach (var file in Directory.GetFiles(binaries, "*.dll").Concat(Directory.GetFiles(binaries, "WRMSServicoDeEmail.exe*")))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }

            var config = new XmlDocument();
            config.Load(ConfigFile);
            var appSettings = config.SelectSingleNode("/configuration/appSettings");
            // Clears the existing keys so that the .config holds exactly the non-null entries of
            // Settings.
            appSettings.RemoveAll();
            foreach (var setting in Settings.Where(s => s.Value != null))
            {
                var add = config.CreateElement("add");
                add.SetAttribute("key", setting.Key);
                add.SetAttribute("value", setting.Value);
                appSettings.AppendChild(add);
            }
            config.Save(ConfigFile);

            // The mono-service launcher returns without waiting for the service to end, so the pid
            // is read from the lock file once that file is non-empty.
            using (var start = Process.Start(new ProcessStartInfo("mono-service", $"-l:{LockFile} -d:{Folder} WRMSServicoDeEmail.exe") { UseShellExecute = false }))
            {
                start.WaitForExit();
            }
            WaitUntil(() => File.Exists(LockFile) && File.ReadAllText(LockFile).Trim() != "", "mono-service wrote no pid");
            Pid = int.Parse(File.ReadAllText(LockFile).Trim());
        }

        public int Pid { get; private set; }

        public string ConfigFile => Path.Combine(Folder, "WRMSServicoDeEmail.exe.config");

        public string LockFile => Path.Combine(Folder, "lock");

        /// <summary>
        /// Checks Linux /proc. Before Start, Pid is 0, and Dispose guards on that.
        /// </summary>
        public bool Running => Directory.Exists("/proc/" + Pid);

        /// <summary>The log's lines, the date and time taken off the lines that start with them.</summary>
        public string[] Log
        {
            get
            {
                var file = Path.Combine(Folder, "Log.txt");
                // The pattern matches the "yyyy-MM-dd HH:mm:ss " prefix that Util.CriarLog writes.
                // The result is empty until the log exists.
                return File.Exists(file) ? File.ReadAllLines(file).Select(l => Regex.Replace(l, "^\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d ", "")).ToArray() : new string[0];
            }
        }

        public string Setting(string key)
        {
            var config = new XmlDocument();
            config.Load(ConfigFile);
            // The key is put into the XPath as it is, and a missing key yields null.
            return config.SelectSingleNode($"/configuration/appSettings/add[@key='{key}']")?.Attributes["value"].Value;
        }

        /// <summary>The files that the service holds open, as ls -l lists them.</summary>
        public string OpenFiles()
        {
            // ls -l shows each descriptor's link target, so tests can search the output for paths.
            using (var ls = Process.Start(new ProcessStartInfo("ls", $"-l /proc/{Pid}/fd") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                return ls.StandardOutput.ReadToEnd();
            }
        }

        public void Kill()
        {
            // kill without an option sends SIGTERM, letting the service stop in its own way,
            // unlike Dispose.
            Process.Start("kill", Pid.ToString()).WaitForExit();
        }

        /// <summary>The message in the Maildir whose subject is that one.</summary>
        public static string Mail(string assunto)
        {
            // Looks only in the Maildir's new subfolder, matches the subject as a substring, and
            // returns null when no message matches.
            return Directory.GetFiles(Path.Combine(Maildir, "new")).Select(File.ReadAllText).FirstOrDefault(m => m.Contains("Subject: " + assunto));
        }

        /// <summary>Waits up to 30 s for the condition.</summary>
        public static void WaitUntil(Func<bool> condition, string what)
        {
            // Polls every 100 ms. The timeout is thrown once waited reaches 30100, after 302
            // checks and about 30.1 s of sleeping.
            for (var waited = 0; !condition(); waited += 100)
            {
                if (waited > 30000)
                {
                    throw new TimeoutException(what);
                }
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // A run that was never started has Pid 0 and has nothing to kill.
            if (Pid != 0 && Running)
            {
                Process.GetProcessById(Pid).Kill();
            }
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
        }

        private static void Execute(string connectionString, string sql)
        {
            using (var conn = new NpgsqlConnection(connectionString))
            using (var cmd = new NpgsqlCommand(sql, conn))
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
