/*
 * Reads and updates the PostgreSQL e-mail queue through Npgsql. GetEmail returns the rows whose
 * NaoEnviado flag is not set, in ID order. DeleteEmailEnviado removes a row by ID, and
 * UpdateEmailNaoEnviado sets its flag so that later GetEmail calls skip it. Each call opens and
 * disposes its own connection, so the only state held between calls is the connection string.
 */
using System;
using System.Collections.Generic;
using Npgsql;
using WRMSServicoDeEmail.Models;

namespace WRMSServicoDeEmail.DAL
{
    /// <summary>
    /// Reads and updates the e-mail queue, the table Email of Email.sql.
    /// </summary>
    public class EmailDAO
    {
        private readonly string _connectionString;

        public EmailDAO(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// The queued e-mails not yet flagged as not sent. A NULL column is read as "".
        /// </summary>
        public List<EmailModel> GetEmail()
        {
            var emails = new List<EmailModel>();

            // In SQL, NOT NULL is NULL, so WHERE NOT NaoEnviado also leaves out any row whose flag
            // is NULL, not only those set to true.
            using (var conn = new NpgsqlConnection(_connectionString))
            using (var cmd = new NpgsqlCommand("SELECT ID, Remetente, NomeDoRemetente, Destinatario, NomeDoDestinatario, Assunto, Mensagem, Anexo FROM Email WHERE NOT NaoEnviado ORDER BY ID", conn))
            {
                conn.Open();

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Indexes 0 to 7 follow the SELECT list order, so the list and these reads
                        // must change together. GetInt32 throws on a NULL ID, while the text
                        // columns go through Convert.ToString.
                        emails.Add(new EmailModel
                        {
                            ID = reader.GetInt32(0),
                            Remetente = Convert.ToString(reader[1]),
                            NomeDoRemetente = Convert.ToString(reader[2]),
                            Destinatario = Convert.ToString(reader[3]),
                            NomeDoDestinatario = Convert.ToString(reader[4]),
                            Assunto = Convert.ToString(reader[5]),
                            Mensagem = Convert.ToString(reader[6]),
                            Anexo = Convert.ToString(reader[7])
                        });
                    }
                }
            }

            return emails;
        }

        public void DeleteEmailEnviado(int id)
        {
            Execute("DELETE FROM Email WHERE ID = @id", id);
        }

        public void UpdateEmailNaoEnviado(int id)
        {
            // Flagging keeps the row in the table, while the NOT NaoEnviado filter in GetEmail
            // stops it from being read again.
            Execute("UPDATE Email SET NaoEnviado = true WHERE ID = @id", id);
        }

        /// <summary>
        /// Backs both writers. The id is bound as a parameter rather than pasted into the SQL, and
        /// an id with no matching row changes nothing and raises no error.
        /// </summary>
        private void Execute(string sql, int id)
        {
            using (var conn = new NpgsqlConnection(_connectionString))
            using (var cmd = new NpgsqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("id", id);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
