/*
 * End-to-end tests of the e-mail service. Each test builds a ServiceRun, queues rows in that run's
 * private database and then starts the process. It polls with WaitUntil until each row is deleted
 * (sent) or flagged NaoEnviado (failed), then checks the delivered message in the Maildir, the
 * rewritten .config or the log lines. Settings must be changed before Start, because Start writes
 * the .config at that moment.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VALRELIN.RMS.Encyptor;
using Xunit;

namespace WRMSServicoDeEmail.Tests
{
    /// <summary>
    /// Each test starts the real WRMSServicoDeEmail.exe under mono-service and reads the outcome from the
    /// database, the Maildir, the .config and the log.
    /// </summary>
    public class Service1Tests
    {
        /// <summary>
        /// The GUID makes the subject unique, so Mail can pick this message out of the shared
        /// Maildir.
        /// </summary>
        private static string NewSubject() => "assunto-" + Guid.NewGuid().ToString("N");

        [Fact]
        public void QueuedRowIsSentFromTheSettingsSenderThenDeleted()
        {
            using (var run = new ServiceRun())
            {
                var assunto = NewSubject();
                var id = run.Insert("destino@localhost", assunto);

                run.Start();

                ServiceRun.WaitUntil(() => run.NaoEnviado(id) == null, "row not deleted");
                var mail = ServiceRun.Mail(assunto);
                // The queued row's own sender is queued@localhost, so this From line shows that
                // the sender comes from the EmailRemetente and NomeRemetente settings.
                Assert.Contains("From: \"WRMS\" <wrms@localhost>", mail);
                Assert.Contains("To: \"Destino\" <destino@localhost>", mail);
                Assert.Contains("Mensagem de teste", mail);
            }
        }

        [Fact]
        public void AttachmentsAreOnePerListedPathWithBlankEntriesDropped()
        {
            using (var run = new ServiceRun())
            {
                var attachments = Path.Combine(run.Folder, "anexos");
                Directory.CreateDirectory(attachments);
                File.WriteAllText(Path.Combine(attachments, "a.txt"), "primeiro");
                File.WriteAllText(Path.Combine(attachments, "b.txt"), "segundo");
                var assunto = NewSubject();
                // The list has padded paths, an empty entry, a blank entry and a trailing ';'.
                // Only the two trimmed paths may become attachments, in the order listed.
                var id = run.Insert("destino@localhost", assunto, $" {attachments}/a.txt;; ;{attachments}/b.txt ;");
                // A second row queued after it shows that the pass goes on after a message with
                // attachments.
                var next = run.Insert("destino@localhost", NewSubject());

                run.Start();

                ServiceRun.WaitUntil(() => run.NaoEnviado(id) == null && run.NaoEnviado(next) == null, "rows not deleted");
                // The attachment folder must not appear among the process's open file descriptors
                // once both rows are sent, so the attachment files have to be closed after
                // sending.
                Assert.DoesNotContain(attachments, run.OpenFiles());
                // Captures, case-insensitively, the name given in each octet-stream part header,
                // one match per attachment.
                var parts = Regex.Matches(ServiceRun.Mail(assunto), "content-type: application/octet-stream; name=(\\S+)", RegexOptions.IgnoreCase);
                Assert.Equal(new[] { "a.txt", "b.txt" }, parts.Cast<Match>().Select(m => m.Groups[1].Value));
            }
        }

        [Fact]
        public void InvalidAddressOrMissingAttachmentFlagsTheRowOnce()
        {
            using (var run = new ServiceRun())
            {
                var invalid = run.Insert("not an address", NewSubject());
                var missing = run.Insert("destino@localhost", NewSubject(), "/nonexistent/anexo.pdf");
                var sent = run.Insert("destino@localhost", NewSubject());

                run.Start();

                // The check distinguishes true (row kept and flagged) from null (row deleted after
                // sending).
                ServiceRun.WaitUntil(() => run.NaoEnviado(invalid) == true && run.NaoEnviado(missing) == true && run.NaoEnviado(sent) == null, "rows not processed");
                // A few more passes, none of which picks the flagged rows up again.
                System.Threading.Thread.Sleep(1500);
                // Each failure must be logged exactly once, so the later passes during the sleep
                // must not retry rows that are already flagged.
                Assert.Single(run.Log, l => l.Contains("not in the form required for an e-mail address"));
                Assert.Single(run.Log, l => l.Contains("/nonexistent/anexo.pdf"));
            }
        }

        [Fact]
        public void KillStopsTheServiceOnceThePassUnderWayEnds()
        {
            using (var run = new ServiceRun())
            {
                // Fifty rows make a pass long enough that the kill is likely to arrive while
                // sending is still under way.
                var ids = Enumerable.Range(0, 50).Select(i => run.Insert("destino@localhost", NewSubject())).ToArray();
                run.Start();
                ServiceRun.WaitUntil(() => run.NaoEnviado(ids[0]) == null, "row not deleted");

                run.Kill();

                ServiceRun.WaitUntil(() => !run.Running, "service still running after kill");
                // Every row being gone after the process exits shows that the pass was finished
                // rather than cut off.
                Assert.All(ids, id => Assert.Null(run.NaoEnviado(id)));
            }
        }

        [Fact]
        public void FirstPassEncryptsTheSettingsInTheConfigThenTheServiceEnds()
        {
            using (var withUsuario = new ServiceRun())
            using (var withoutUsuario = new ServiceRun())
            {
                // Both runs start with plain-text values and Criptografado false, so the first
                // pass has to encrypt them.
                foreach (var run in new[] { withUsuario, withoutUsuario })
                {
                    run.Settings["Criptografado"] = "false";
                    run.Settings["ConnectionString"] = run.ConnectionString;
                    run.Settings["EmailRemetente"] = "wrms@localhost";
                    run.Settings["NomeRemetente"] = "WRMS";
                    run.Settings["Password"] = "secret";
                }
                withUsuario.Settings["Usuario"] = "login@localhost";
                withUsuario.Start();
                withoutUsuario.Start();

                foreach (var run in new[] { withUsuario, withoutUsuario })
                {
                    // Mono reloads no appSettings, so the same process then reads the plain text and ends.
                    ServiceRun.WaitUntil(() => !run.Running, "service did not end");
                    Assert.Equal("true", run.Setting("Criptografado"));
                    Assert.Equal(run.ConnectionString, EncryptorManager.DecryptText(run.Setting("ConnectionString")));
                    Assert.Equal("wrms@localhost", EncryptorManager.DecryptText(run.Setting("EmailRemetente")));
                    Assert.Equal("WRMS", EncryptorManager.DecryptText(run.Setting("NomeRemetente")));
                    Assert.Equal("secret", EncryptorManager.DecryptText(run.Setting("Password")));
                }
                Assert.Equal("login@localhost", EncryptorManager.DecryptText(withUsuario.Setting("Usuario")));
                // A key that was absent stays absent; only the keys present are encrypted.
                Assert.Null(withoutUsuario.Setting("Usuario"));
            }
        }

        [Fact]
        public void LoginIsUsuarioWhenSetElseEmailRemetente()
        {
            // The log names, in order: sender, name, subject, body, Host, Port, then DefaultCredentials,
            // the login and EnableSsl.
            var cases = new[]
            {
                new { Usuario = EncryptorManager.EncryptText("login@localhost"), Logged = new[] { "false", "login@localhost", "false" } },
                new { Usuario = EncryptorManager.EncryptText(""), Logged = new[] { "false", "wrms@localhost", "false" } },
                new { Usuario = (string)null, Logged = new[] { "false", "wrms@localhost", "false" } },
            };
            // Three runs go at once, and the finally block disposes every one because a using
            // statement cannot cover an array.
            var runs = cases.Select(c => new ServiceRun()).ToArray();
            try
            {
                var ids = new int[cases.Length];
                for (var i = 0; i < cases.Length; i++)
                {
                    // A null value leaves the key out of the .config entirely, while an encrypted
                    // empty string is written as a key with that value.
                    runs[i].Settings["Usuario"] = cases[i].Usuario;
                    ids[i] = runs[i].Insert("destino@localhost", NewSubject());
                    runs[i].Start();
                }

                for (var i = 0; i < cases.Length; i++)
                {
                    var run = runs[i];
                    var id = ids[i];
                    ServiceRun.WaitUntil(() => run.NaoEnviado(id) == null, "row not deleted");
                    // Skip(6) drops the six lines before DefaultCredentials. Both the empty
                    // Usuario and the missing one fall back to EmailRemetente as the login.
                    Assert.Equal(cases[i].Logged, run.Log.Skip(6));
                }
            }
            finally
            {
                foreach (var run in runs)
                {
                    run.Dispose();
                }
            }
        }

        [Fact]
        public void UnreachableDatabaseIsLoggedWithItsStackTraceAndTheServiceEnds()
        {
            using (var run = new ServiceRun())
            {
                // Port 1 on loopback is meant to be unreachable, so GetEmail fails when it opens
                // its connection.
                run.Settings["ConnectionString"] = EncryptorManager.EncryptText("Host=127.0.0.1;Port=1;Username=postgres;Database=none");

                run.Start();

                ServiceRun.WaitUntil(() => !run.Running, "service did not end");
                Assert.Contains(run.Log, l => l.Contains("127.0.0.1:1"));
                // The log must carry the stack trace and not only the message, which is why a
                // frame of GetEmail is looked for.
                Assert.Contains(run.Log, l => l.Contains("at WRMSServicoDeEmail.DAL.EmailDAO.GetEmail"));
            }
        }
    }
}
