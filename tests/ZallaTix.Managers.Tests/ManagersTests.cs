using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ZallaTix.Managers.Tests
{
    /// <summary>
    /// Points the application-data folder (XDG_CONFIG_HOME on Linux) at a temporary directory and
    /// makes "Daltevel" there, as the wizard's InitializeDatabase does before CreateDatabase.
    /// </summary>
    public class ManagersTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "zallatix-" + Guid.NewGuid());

        public ManagersTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            Directory.CreateDirectory(Path.Combine(root, "Daltevel"));
        }

        public void Dispose()
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(root, true);
        }

        private List<string> StoredValues()
        {
            using var connection = new SqliteConnection("Data Source=" + Path.Combine(root, "Daltevel", "ZallaTix.db"));
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Value FROM Password";
            using var reader = command.ExecuteReader();
            var values = new List<string>();
            while (reader.Read())
            {
                values.Add(reader.GetString(0));
            }
            return values;
        }

        [Fact]
        public void CreateDatabase_MakesTheFileAndKeepsStoredRowsWhenCalledAgain()
        {
            DatabaseManager.CreateDatabase();
            Assert.True(File.Exists(Path.Combine(root, "Daltevel", "ZallaTix.db")));

            PasswordManager.SetPassword("stored");
            DatabaseManager.CreateDatabase();

            Assert.Equal(new[] { "stored" }, StoredValues());
        }

        [Fact]
        public void SetPassword_StoresOneEncryptedValueAndReplacesTheOneBefore()
        {
            DatabaseManager.CreateDatabase();

            PasswordManager.SetPassword(PasswordManager.Encrypt("s3cret"));
            string stored = Assert.Single(StoredValues());
            Assert.NotEqual("s3cret", stored);

            // The client reads it back with the same key: the IV, then the AES-CBC ciphertext.
            byte[] data = Convert.FromBase64String(stored);
            using Aes aes = Aes.Create();
            aes.Key = Convert.FromBase64String(PasswordManager.Key);
            byte[] plain = aes.DecryptCbc(data.Skip(16).ToArray(), data.Take(16).ToArray());
            Assert.Equal("s3cret", Encoding.UTF8.GetString(plain));

            PasswordManager.SetPassword(PasswordManager.Encrypt("other"));
            Assert.NotEqual(stored, Assert.Single(StoredValues()));
        }

        [Fact]
        public void Encrypt_GivesADifferentValueEachCall()
        {
            Assert.NotEqual(PasswordManager.Encrypt("s3cret"), PasswordManager.Encrypt("s3cret"));
        }
    }
}
