/*
 * Runs one EncryptorManager call chosen by the first command-line argument on the second argument
 * and prints the result to standard output. A wrong argument count or an unknown command writes to
 * standard error and exits with 1. Success exits with 0.
 */
using System;
using VALRELIN.RMS.Encyptor;

namespace EncryptorExample
{
    /// <summary>
    /// Calls one of EncryptorManager's public calls on the command line's argument and prints the result.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // Exactly two arguments are accepted, so a password or text containing spaces must be
            // quoted as one argument.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: EncryptorExample.exe encrypt-file FILE | decrypt-file FOLDER | hash-password PASSWORD | encrypt-text TEXT | decrypt-text CIPHERTEXT");
                return 1;
            }

            switch (args[0])
            {
                case "encrypt-file":
                    EncryptorManager.EncrypConnetionStringFile(args[1]);
                    Console.WriteLine("Encrypted in place: " + args[1]);
                    break;
                case "decrypt-file":
                    // decrypt-file takes the folder holding the encrypted file, not the file path
                    // that encrypt-file takes, and prints only the InfoConnOracle property of the
                    // result.
                    Console.WriteLine(EncryptorManager.DecrypConnetionStringFile(args[1]).InfoConnOracle);
                    break;
                case "hash-password":
                    Console.WriteLine(EncryptorManager.EncryptPassword(args[1]));
                    break;
                case "encrypt-text":
                    Console.WriteLine(EncryptorManager.EncryptText(args[1]));
                    break;
                case "decrypt-text":
                    Console.WriteLine(EncryptorManager.DecryptText(args[1]));
                    break;
                default:
                    Console.Error.WriteLine("unknown command: " + args[0]);
                    return 1;
            }

            return 0;
        }
    }
}
