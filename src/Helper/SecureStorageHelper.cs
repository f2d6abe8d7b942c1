/*
 * Thin static wrappers over MAUI SecureStorage that read, write and remove string values by key.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DralaRel.Helper
{
    public static class SecureStorageHelper
    {
        public static async Task<string> GetSecureStorageValue(string key)
        {
            return await Microsoft.Maui.Storage.SecureStorage.GetAsync(key);
        }
        public static async Task SetSecureStorageValue(string key, string value)
        {
            // Null or empty values are skipped rather than written, so any existing value under
            // the key stays; RemoveSecureStorageValue is the way to clear it.
            if (!string.IsNullOrEmpty(value))
            {
                await Microsoft.Maui.Storage.SecureStorage.SetAsync(key, value);
            }
        }
        public static void RemoveSecureStorageValue(string key)
        {
            Microsoft.Maui.Storage.SecureStorage.Remove(key) ;
        }
    }
}
