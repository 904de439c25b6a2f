using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EncryptIt {

  /// <summary>
  /// The pass phrase and the salt from which EncryptIt derives its key. The salt must be at least
  /// eight bytes long in UTF-8.
  /// </summary>
  public class SaltAndKeys {
    private string fKey;
    private string fSalt;

    public SaltAndKeys(string aKey, string aSalt) {
      fKey = aKey;
      fSalt = aSalt;
    }

    public string Key {
      get {
        return fKey;
      }
    }

    public string Salt {
      get {
        return fSalt;
      }
    }
  }

  /// <summary>
  /// AES with the key and IV derived from a SaltAndKeys by Rfc2898DeriveBytes. The cipher text is
  /// Base64, so it can be kept as an ini value. Decrypt with another SaltAndKeys throws a
  /// CryptographicException.
  /// </summary>
  public class EncryptIt : IDisposable {
    private Aes fAes;

    public EncryptIt(SaltAndKeys aSaltAndKeys) {
      fAes = Aes.Create();
      using (Rfc2898DeriveBytes derived = new Rfc2898DeriveBytes(aSaltAndKeys.Key, Encoding.UTF8.GetBytes(aSaltAndKeys.Salt), 1000)) {
        fAes.Key = derived.GetBytes(32);
        fAes.IV = derived.GetBytes(16);
      }
    }

    public string Encrypt(string aValue) {
      byte[] plain = Encoding.UTF8.GetBytes(aValue);
      using (ICryptoTransform encryptor = fAes.CreateEncryptor()) {
        return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
      }
    }

    public string Decrypt(string aValue) {
      byte[] cipher = Convert.FromBase64String(aValue);
      using (ICryptoTransform decryptor = fAes.CreateDecryptor()) {
        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
      }
    }

    public void Dispose() {
      fAes.Dispose();
    }
  }
}
