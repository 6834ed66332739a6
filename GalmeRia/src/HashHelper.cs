/*
 * Hashes a string's UTF-8 bytes with MD5 and returns the first four hash bytes as an int; an empty
 * string returns 0.
 */
using System;
using System.Security.Cryptography;

public static class HashHelper {
    public static int GetIntFromUUID(string uuid) {
        if (uuid == string.Empty) return 0;
        else {
            using (MD5 md5 = MD5.Create()) {
                byte[] hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(uuid));
                return BitConverter.ToInt32(hash, 0);
            }
        }
    }
}
