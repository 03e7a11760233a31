/*
 * Checks whether a downloaded file already starts with a recognised executable or archive
 * signature, and if not, tries to decrypt it in place with AES-CBC. LooksPlain is the gate before
 * decrypting and also the check on the result, so the file is only swapped when decryption yields
 * a known header. After a successful Normalize the decrypted bytes sit at the original path and
 * the encrypted bytes sit beside them with an ".enc" suffix.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace DllFix.Core
{
    /// <summary>
    /// 下载包里的文件可能是加密发行物：前 16 字节为 IV，其后为 AES-CBC 密文；
    /// 解密后才是真正可安装/可覆盖的文件。
    /// </summary>
    public static class Payload
    {
        /// <summary>
        /// Shared by every Normalize call. Its UTF-8 byte length sets the AES key size, so a length
        /// AES does not accept makes the aes.Key assignment throw, and that is logged as a failed
        /// decrypt.
        /// </summary>
        private static readonly byte[] Key = System.Text.Encoding.UTF8.GetBytes("PLACEHOLDER_KEY_");

        /// <summary>文件头部是否已经是明确的下载格式。</summary>
        public static bool LooksPlain(string path)
        {
            // Any failure to open or read returns true, so an unreadable file counts as plain and
            // Normalize leaves it untouched.
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    var head = new byte[8];
                    int n = fs.Read(head, 0, 8);
                    if (n < 2) return false;
                    if (head[0] == 0x4D && head[1] == 0x5A) return true;           // MZ (PE/EXE/DLL)
                    if (head[0] == 0x37 && head[1] == 0x7A) return true;           // 7z
                    if (head[0] == 0x50 && head[1] == 0x4B) return true;           // zip/docx
                    if (head[0] == 0xD0 && head[1] == 0xCF) return true;           // OLE/MSI
                    return false;
                }
            }
            catch { return true; }
        }

        public static bool Normalize(string path)
        {
            if (!File.Exists(path)) return false;
            if (LooksPlain(path)) return false;         // 已经是明文，如 DirectX Setup.exe

            var info = new FileInfo(path);
            // The input must be a 16-byte IV plus whole 16-byte blocks, with at least two blocks.
            // A 48-byte file passes because (48 - 16) % 16 == 0. A 32-byte file is rejected by the
            // size check, and a 40-byte file is rejected because (40 - 16) % 16 == 8.
            if (info.Length <= 32 || (info.Length - 16) % 16 != 0)
            {
                Log.Info("payload not decryptable (size " + info.Length + "): " + Path.GetFileName(path));
                return false;
            }

            string tmp = path + ".dec";
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    var iv = new byte[16];
                    int p = 0;
                    // Stream.Read may return fewer bytes than requested, so the loop keeps reading
                    // until the whole IV is filled.
                    while (p < 16)
                    {
                        int r = fs.Read(iv, p, 16 - p);
                        if (r <= 0) throw new EndOfStreamException();
                        p += r;
                    }
                    using (var aes = Aes.Create())
                    {
                        aes.Key = Key;
                        aes.IV = iv;
                        aes.Mode = CipherMode.CBC;
                        aes.Padding = PaddingMode.None;
                        using (var crypto = new CryptoStream(fs, aes.CreateDecryptor(), CryptoStreamMode.Read))
                        using (var outFs = File.Create(tmp))
                        {
                            var buf = new byte[1024 * 1024];
                            int n;
                            while ((n = crypto.Read(buf, 0, buf.Length)) > 0)
                                outFs.Write(buf, 0, n);
                        }
                    }
                }

                // With CBC and no padding, a wrong key or corrupt data still decrypts without an
                // error, so this header check is the only sign that decryption worked.
                if (!LooksPlain(tmp))
                {
                    File.Delete(tmp);
                    Log.Info("decrypt produced unknown format: " + Path.GetFileName(path));
                    return false;
                }

                string backup = path + ".enc";
                // File.Move does not overwrite, so an older .enc copy is deleted before the
                // original is moved aside and the decrypted file takes its name.
                if (File.Exists(backup)) File.Delete(backup);
                File.Move(path, backup);
                File.Move(tmp, path);
                Log.Info("decrypted payload: " + Path.GetFileName(path));
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("payload decrypt failed: " + Path.GetFileName(path), ex);
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
        }
    }
}
