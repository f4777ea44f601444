using System;
using System.IO;

namespace WRMSServicoDeEmail.Utils
{
    public class Util
    {
        /// <summary>
        /// Appends the message, after its date and time, as one line to Log.txt in the service's folder.
        /// </summary>
        public void CriarLog(string mensagem)
        {
            string arquivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.txt");
            File.AppendAllText(arquivo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + mensagem + Environment.NewLine);
        }
    }
}
