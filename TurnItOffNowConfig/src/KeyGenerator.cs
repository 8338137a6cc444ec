using System;
using System.Security.Cryptography;

namespace TurnItOffNowConfig;

public class KeyGenerator
{
  /// <summary>
  /// Each call yields a fresh random key and IV; decryption needs both from the same call.
  /// </summary>
  public static (byte[] Key, byte[] IV) GenerateKeyAndIV()
  {
    using (Aes aes = Aes.Create())
    {
      aes.GenerateKey(); // Genera la chiave AES (256 bit)
      aes.GenerateIV();  // Genera il Vettore di Inizializzazione (128 bit)
      return (aes.Key, aes.IV);
    }
  }

  public static string ConvertToBase64(byte[] data)
  {
    return Convert.ToBase64String(data);
  }

  public static byte[] ConvertFromBase64(string base64)
  {
    return Convert.FromBase64String(base64);
  }
}
