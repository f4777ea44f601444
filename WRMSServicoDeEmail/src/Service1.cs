/*
 * Runs as a Windows service that reads pending email records through EmailDAO on a background
 * thread and sends each one over SMTP, using settings from the app config. A record goes out with
 * or without attachments, depending on its semicolon-separated Anexo text. It is then deleted when
 * sent, or marked as not sent when sending fails. On a pass where Criptografado is not true, the
 * connection string, sender, password and optional user settings are first rewritten encrypted in
 * the config file, and the code reads them through DecryptText. Failures while reading records or
 * rewriting settings are logged and followed by a stop request through WindowsServiceController.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Configuration;
using System.ServiceProcess;
using System.Threading;
using WRMSServicoDeEmail.DAL;
using WRMSServicoDeEmail.Models;
using WRMSServicoDeEmail.Services;
using WRMSServicoDeEmail.Utils;
using VALRELIN.RMS.Encyptor;

namespace WRMSServicoDeEmail
{
    /// <summary>
    /// OnStart and OnStop only start and end the polling thread; all mail and config work runs on
    /// that thread.
    /// </summary>
    public class Service1 : ServiceBase
    {
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Stop signal shared by OnStop and the loop. It starts unset, and once Set, every WaitOne
        /// in EnviaEmail returns true at once, ending the loop.
        /// </summary>
        private readonly ManualResetEvent parar = new ManualResetEvent(false);
        /// <summary>
        /// Assigned in OnStart and joined in OnStop, so OnStop relies on OnStart having run.
        /// </summary>
        private Thread t;

        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // OnStart must return promptly to the Service Control Manager, so the polling
            // loop runs on its own thread, a background one so that the process ends once the service stops.
            t = new Thread(new ThreadStart(EnviaEmail));
            t.IsBackground = true;
            t.Start();
        }

        protected override void OnStop()
        {
            // Ends the loop and waits for the pass under way, so nothing is sent once the service reports stopped.
            parar.Set();
            t.Join();
        }

        /// <summary>
        /// Body of the polling thread. A missing Periodicidade converts to 0, so WaitOne then
        /// returns at once and passes run back to back.
        /// </summary>
        public void EnviaEmail()

        {
            // Periodicidade is the pause in milliseconds, e.g. 60000 waits
            // one minute between passes. It is read once, so a change needs a restart.
            int periodicidade = Convert.ToInt32(ConfigurationManager.AppSettings.Get("Periodicidade"));

            // The wait comes before the first pass, so nothing is sent until one full interval
            // after start. OnStop ends the wait and the loop.
            while (!parar.WaitOne(periodicidade))
            {
                // Read again on every pass, so once CriptografaAppSettings stores true and
                // refreshes the section, later passes skip encryption. A missing key converts to
                // false, which triggers encryption.
                bool criptografado = Convert.ToBoolean(ConfigurationManager.AppSettings.Get("Criptografado"));
                if (criptografado == false)
                {
                    CriptografaAppSettings();
                }
                // Runs after the encryption step, because it and the send methods decrypt the
                // settings that step writes.
                VerificarEmailPendente();
            }
        }

        /// <summary>
        /// Reads the pending records once per pass with a DAO built on the decrypted connection
        /// string, and sends them one at a time in list order. SMTP failures for a single message
        /// are handled inside the send methods. Anything thrown here, such as a failed query, a
        /// null Anexo or a failed DAO call inside a send method's catch, skips the rest of this
        /// pass's records, is logged with its stack trace and leads to a stop request.
        /// </summary>
        private void VerificarEmailPendente()
        {
            try
            {
                var emailDAO = new EmailDAO(EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("ConnectionString")));
                emailDAO.GetEmail().ForEach(reg =>
                {
                    VerificaAnexoEmail(reg.ID,
                        reg.Remetente,
                        reg.NomeDoRemetente,
                        reg.Destinatario,
                        reg.NomeDoDestinatario,
                        reg.Assunto,
                        reg.Mensagem,
                        reg.Anexo);
                });
            }
            catch (Exception ex)
            {
                var util = new Util();
                util.CriarLog(ex.Message);
                util.CriarLog(ex.StackTrace);

                // The stop request is made only when the controller's Status text equals Running.
                var winSvcCon = new WindowsServiceController("WRMSServicoDeEmail");

                if (winSvcCon.Status.ToString() == "Running")
                {
                    winSvcCon.StopService();
                }
            }
        }

        /// <summary>
        /// Chooses the send path from the Anexo text: it is split on ';', each piece is trimmed and
        /// empty pieces are dropped. For example, "a.pdf; ;b.txt" yields two paths and goes to
        /// EnviaMensagemComAnexos, while "" or ";" yields none and goes to EnviaMensagem.
        /// </summary>
        private void VerificaAnexoEmail(int ID, string Remetente, string NomeRemetente, string Destinatario, string NomeDestinatatio, string Assunto, string Mensagem, string anexos)
        {           
            var arrayAnexo = anexos.Split(';');
            System.Collections.ArrayList Anexos = new System.Collections.ArrayList();

            if (arrayAnexo.Length > 0)
            {
                for (int i = 0; i < arrayAnexo.Length; i++)
                {
                    if (!string.IsNullOrEmpty(arrayAnexo[i].Trim()))
                    {
                        Anexos.Add(arrayAnexo[i].Trim());
                    }
                }
            }

            if (Anexos.Count > 0)
            {
                EnviaMensagemComAnexos(ID, Remetente, NomeRemetente, Destinatario, NomeDestinatatio, Assunto, Mensagem, Anexos);
            }
            else { EnviaMensagem(ID, Remetente, NomeRemetente, Destinatario, NomeDestinatatio, Assunto, Mensagem); }
        }
        
        /// <summary>
        /// Sends one message without attachments. The sender address and name come from the
        /// decrypted EmailRemetente and NomeRemetente settings and the recipient comes from the
        /// record. Host, port, credentials and SSL are read from settings on every call. The record
        /// is deleted only after Send returns; any exception, including one from the delete, marks
        /// it as not sent instead.
        /// </summary>
        private void EnviaMensagem(int ID, string Remetente, string NomeRemetente, string Destinatario, string NomeDestinatatio, string Assunto, string Mensagem)
        {
            var util = new Util();
            MailMessage mailMessageVen = null;
            SmtpClient smtp = null;

            try
            {                
                MailAddress from = new MailAddress(EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("EmailRemetente")), 
                                                   EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("NomeRemetente"))); // Remetente
                util.CriarLog(EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("EmailRemetente")));
                util.CriarLog(EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("NomeRemetente")));

                // A malformed Destinatario makes MailAddress throw, which takes the not-sent path.
                MailAddress to = new MailAddress(Destinatario, NomeDestinatatio); // Destinatario

                mailMessageVen = new MailMessage(from, to);
                mailMessageVen.Subject = Assunto;
                util.CriarLog(Assunto);

                mailMessageVen.Body = Mensagem;
                util.CriarLog(Mensagem);

                smtp = new SmtpClient();
                smtp.Host = ConfigurationManager.AppSettings.Get("Host");
                util.CriarLog(ConfigurationManager.AppSettings.Get("Host"));

                smtp.Port = Convert.ToInt32(ConfigurationManager.AppSettings.Get("Port"));
                util.CriarLog(ConfigurationManager.AppSettings.Get("Port"));

                smtp.UseDefaultCredentials = Convert.ToBoolean(ConfigurationManager.AppSettings.Get("DefaultCredentials"));
                util.CriarLog(ConfigurationManager.AppSettings.Get("DefaultCredentials"));

                // With explicit credentials, the user name is the decrypted Usuario when
                // validaUsuario finds it present and non-empty, and otherwise the decrypted sender
                // address. The password is always the decrypted Password.
                if (smtp.UseDefaultCredentials == false)
                {
                    string SMTPuser;

                    if (validaUsuario())
                    {
                        SMTPuser = EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("Usuario"));
                    }
                    else
                    {
                        SMTPuser = EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("EmailRemetente"));
                    }

                    util.CriarLog(SMTPuser);
                    NetworkCredential basicCredential = new NetworkCredential(SMTPuser,
                                                                              EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("Password")));
                    smtp.Credentials = basicCredential;
                }

                smtp.EnableSsl = Convert.ToBoolean(ConfigurationManager.AppSettings.Get("EnableSsl"));
                util.CriarLog(ConfigurationManager.AppSettings.Get("EnableSsl"));

                // The delete follows Send, so a record is removed only after the message was
                // handed to the SMTP server.
                smtp.Send(mailMessageVen);

                EmailDAO emailDAO = new EmailDAO(EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("ConnectionString")));
                emailDAO.DeleteEmailEnviado(ID);
                
            }
            catch(Exception ex)
            {
                // If this update throws, the exception leaves the catch and ends the pass in
                // VerificarEmailPendente.
                EmailDAO emailDAO = new EmailDAO(EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("ConnectionString")));
                emailDAO.UpdateEmailNaoEnviado(ID);

                util.CriarLog(ex.Message);                
            }
            finally
            {
                // Runs on both paths; the null checks cover a failure before the message or client
                // was created.
                mailMessageVen?.Dispose();
                smtp?.Dispose();
            }
        }

        /// <summary>
        /// Follows the same flow as EnviaMensagem, except that each path in anexos is attached as
        /// application/octet-stream before sending.
        /// </summary>
        private void EnviaMensagemComAnexos(int ID, string Remetente, string NomeRemetente, string Destinatario, string NomeDestinatatio, string Assunto, string Mensagem, System.Collections.ArrayList anexos)
        {
            var util = new Util();
            MailMessage mailMessageVen = null;
            SmtpClient smtp = null;

            try
            {
                MailAddress from = new MailAddress(EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("EmailRemetente")),
                                                   EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("NomeRemetente"))); // Remetente
                util.CriarLog(EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("EmailRemetente")));
                util.CriarLog(EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("NomeRemetente")));

                MailAddress to = new MailAddress(Destinatario, NomeDestinatatio); // Destinatario

                mailMessageVen = new MailMessage(from, to);
                mailMessageVen.Subject = Assunto;
                util.CriarLog(Assunto);

                mailMessageVen.Body = Mensagem;
                util.CriarLog(Mensagem);

                foreach (var anexo in anexos)
                {
                    // Attachment opens the file by path at this point, so a missing or unreadable
                    // file throws before anything is sent and the record is marked as not sent.
                    Attachment fileAttachment = new Attachment(anexo.ToString(), System.Net.Mime.MediaTypeNames.Application.Octet);
                    mailMessageVen.Attachments.Add(fileAttachment);
                }


                smtp = new SmtpClient();
                smtp.Host = ConfigurationManager.AppSettings.Get("Host");
                util.CriarLog(ConfigurationManager.AppSettings.Get("Host"));

                smtp.Port = Convert.ToInt32(ConfigurationManager.AppSettings.Get("Port"));
                util.CriarLog(ConfigurationManager.AppSettings.Get("Port"));

                smtp.UseDefaultCredentials = Convert.ToBoolean(ConfigurationManager.AppSettings.Get("DefaultCredentials"));
                util.CriarLog(ConfigurationManager.AppSettings.Get("DefaultCredentials"));

                if (smtp.UseDefaultCredentials == false)
                {
                    string SMTPuser;

                    if (validaUsuario())
                    {
                        SMTPuser = EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("Usuario"));
                    }
                    else
                    {
                        SMTPuser = EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("EmailRemetente"));
                    }

                    util.CriarLog(SMTPuser);
                    NetworkCredential basicCredential = new NetworkCredential(SMTPuser,
                                                                              EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("Password")));
                    smtp.Credentials = basicCredential;
                }

                smtp.EnableSsl = Convert.ToBoolean(ConfigurationManager.AppSettings.Get("EnableSsl"));
                util.CriarLog(ConfigurationManager.AppSettings.Get("EnableSsl"));

                smtp.Send(mailMessageVen);

                EmailDAO emailDAO = new EmailDAO(EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("ConnectionString")));
                emailDAO.DeleteEmailEnviado(ID);
                

            }
            catch(Exception ex)
            {
                EmailDAO emailDAO = new EmailDAO(EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("ConnectionString")));
                emailDAO.UpdateEmailNaoEnviado(ID);

                util.CriarLog(ex.Message); 
            }
            finally
            {
                // Sent or not, the attachments' files and the client's connection are closed.
                mailMessageVen?.Attachments.Dispose();
                mailMessageVen?.Dispose();
                smtp?.Dispose();
            }
        }

        /// <summary>
        /// Reads every value before writing any, then saves each EncryptText result back to the
        /// config file. Values are encrypted as read, so this must run only while Criptografado is
        /// not true, which EnviaEmail checks. Criptografado is written last, after all the other
        /// writes.
        /// </summary>
        private static void CriptografaAppSettings()
        {
            string ConnectionString = ConfigurationManager.AppSettings.Get("ConnectionString");
            string EmailRemetente = ConfigurationManager.AppSettings.Get("EmailRemetente");
            string NomeRemetente = ConfigurationManager.AppSettings.Get("NomeRemetente");
            string Password = ConfigurationManager.AppSettings.Get("Password");
            string Usuario = "";
            Util util = new Util();
            util.CriarLog("Inciando Criptografia");
            // Usuario is optional: when the key is absent, it is neither encrypted nor added.
            bool isKey = (ConfigurationManager.AppSettings.Get("Usuario") != null);

            if (isKey == true)
            {
                Usuario = ConfigurationManager.AppSettings.Get("Usuario");
            }

            try
            {
                AddUpdateAppSettings("ConnectionString", EncryptorManager.EncryptText(ConnectionString));
                AddUpdateAppSettings("EmailRemetente", EncryptorManager.EncryptText(EmailRemetente));
                AddUpdateAppSettings("NomeRemetente", EncryptorManager.EncryptText(NomeRemetente));
                AddUpdateAppSettings("Password", EncryptorManager.EncryptText(Password));

                if (isKey == true)
                {
                    AddUpdateAppSettings("Usuario", EncryptorManager.EncryptText(Usuario));
                }

                AddUpdateAppSettings("Criptografado", "true");
            }
            catch (Exception ex)
            {
                // Reached when EncryptText fails or AddUpdateAppSettings lets an exception other
                // than ConfigurationErrorsException escape; the error is logged and a stop is
                // requested.
                util.CriarLog(ex.Message);

                var winSvcCon = new WindowsServiceController("WRMSServicoDeEmail");

                if (winSvcCon.Status.ToString() == "Running")
                {
                    winSvcCon.StopService();
                }
            }
        }

        /// <summary>
        /// Adds or overwrites one appSettings key in the executable's own config file and saves it;
        /// each call opens and saves the file separately. RefreshSection drops the cached section,
        /// so the next ConfigurationManager.AppSettings read, such as the one on Criptografado,
        /// sees the new value. Only ConfigurationErrorsException is handled here; other exceptions
        /// reach the caller.
        /// </summary>
        private static void AddUpdateAppSettings(string key, string value)
        {
            try
            {
                var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var settings = configFile.AppSettings.Settings;
                if (settings[key] == null)
                {
                    settings.Add(key, value);
                }
                else
                {
                    settings[key].Value = value;
                }

                configFile.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(configFile.AppSettings.SectionInformation.Name);
            }
            catch (ConfigurationErrorsException ex)
            {
                Util util = new Util();
                util.CriarLog(ex.Message);

                var winSvcCon = new WindowsServiceController("WRMSServicoDeEmail");

                if (winSvcCon.Status.ToString() == "Running")
                {
                    winSvcCon.StopService();
                }
            }
        }

        /// <summary>
        /// Returns true only when the Usuario key exists and its decrypted value is not empty. A
        /// missing key returns false without calling DecryptText.
        /// </summary>
        private bool validaUsuario()
        {
            bool isKey = (ConfigurationManager.AppSettings.Get("Usuario") != null);
            
            if (isKey == true)
            {
                if (EncryptorManager.DecryptText(ConfigurationManager.AppSettings.Get("Usuario")) != "")
                {
                    return true;
                }
            }

            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

    }
}
