namespace WRMSServicoDeEmail.Models
{
    /// <summary>
    /// One queued e-mail. Anexo holds the attachment paths separated by ';', "" when there are none.
    /// </summary>
    public class EmailModel
    {
        public int ID { get; set; }
        public string Remetente { get; set; }
        public string NomeDoRemetente { get; set; }
        public string Destinatario { get; set; }
        public string NomeDoDestinatario { get; set; }
        public string Assunto { get; set; }
        public string Mensagem { get; set; }
        public string Anexo { get; set; }
    }
}
