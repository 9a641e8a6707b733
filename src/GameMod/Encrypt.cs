using System;
using System.Security.Cryptography;
using System.Text;

namespace GameMod
{
	/// <summary>
	/// Encrypted saves (Privedex.SaveEncryptDataText, LoadEncryptDataText, Game_EncryptString). A save
	/// is [edition byte][payload]. Edition 1: AES-GCM over the UTF-8 text under this project's key,
	/// payload = nonce (12 bytes), tag (16 bytes), ciphertext. A damaged or foreign save, or one of
	/// another edition, decrypts to an empty text, which the callers report as a failure.
	/// </summary>
	public static class Encrypt
	{
		const byte Edition = 1;
		const int NonceSize = 12;
		const int TagSize = 16;
		static readonly byte[] mKey = SHA256.HashData(Encoding.UTF8.GetBytes("GameMod.Encrypt edition 1"));

		/// <summary>
		/// Returns the edition, or 0 (and no bytes) for a null text.
		/// </summary>
		public static byte EncryptString(ref string text, out byte[] bytes)
		{
			bytes = null;
			if (text == null)
				return 0;
			byte[] plain = Encoding.UTF8.GetBytes(text);
			bytes = new byte[NonceSize + TagSize + plain.Length];
			RandomNumberGenerator.Fill(bytes.AsSpan(0, NonceSize));
			using (var gcm = new AesGcm(mKey, TagSize))
				gcm.Encrypt(bytes.AsSpan(0, NonceSize), plain, bytes.AsSpan(NonceSize + TagSize), bytes.AsSpan(NonceSize, TagSize));
			return Edition;
		}

		/// <summary>
		/// fileBytes is the whole save, edition byte first.
		/// </summary>
		public static void DecryptString(ref byte[] fileBytes, out string text)
		{
			text = string.Empty;
			const int head = 1 + NonceSize + TagSize;
			if (fileBytes == null || fileBytes.Length < head || fileBytes[0] != Edition)
				return;
			byte[] plain = new byte[fileBytes.Length - head];
			try
			{
				using (var gcm = new AesGcm(mKey, TagSize))
					gcm.Decrypt(fileBytes.AsSpan(1, NonceSize), fileBytes.AsSpan(head), fileBytes.AsSpan(1 + NonceSize, TagSize), plain);
			}
			catch (CryptographicException)
			{
				return;
			}
			text = Encoding.UTF8.GetString(plain);
		}
	}
}
