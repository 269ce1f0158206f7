using System;
using System.Security.Cryptography;
using System.Text;

namespace ZallaTix.Managers
{
    public static class PasswordManager
    {
        // AES-256 key; the client that reads the stored password back holds the same one.
        internal const string Key = "HvreqLBvpe4fWEFgoQGjyKbuamzHYZmnZMaR1aMc4Yg=";

        /// <summary>
        /// AES-CBC with a random IV per call; returns Base64 of the IV followed by the ciphertext.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            using Aes aes = Aes.Create();
            aes.Key = Convert.FromBase64String(Key);
            byte[] cipherText = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
            return Convert.ToBase64String([.. aes.IV, .. cipherText]);
        }

        /// <summary>
        /// Stores the value in the database, replacing the one stored before.
        /// </summary>
        public static void SetPassword(string encryptedPassword)
        {
            using var connection = DatabaseManager.OpenConnection();
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM Password; INSERT INTO Password (Value) VALUES ($value)";
            command.Parameters.AddWithValue("$value", encryptedPassword);
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }
}
