/*
 * Holds the one string read from the decrypted file's JSON.
 */
namespace VALRELIN.RMS.Encyptor.Database.Model
{
    public class ConnectionStringModel
    {
        public string InfoConnOracle { get; set; }
    }
}
