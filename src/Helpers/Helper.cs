/*
 * App-wide helpers for a per-installation device identifier kept in SecureStorage and cached in
 * memory, for the stored user key whose presence decides logged-in state, and for sending mail
 * over SMTP with MailKit. The device ID is created once by hashing device details with a random
 * GUID, saved, and afterwards read from the cache or storage. The key methods all go through the
 * 'user_key' storage entry, and an absent key reads as an empty string.
 */
using System;
using MailKit.Net.Smtp;
using MimeKit;
using System.Text.Json;
using Microsoft.Maui.Devices;
using System.Security.Cryptography;
using System.Text;

namespace RenbeMex.Helpers
{
    public static class Helper
    {
        /// <summary>
        /// Process-wide cache filled on the first call; it holds the unescaped value.
        /// </summary>
        private static string _cachedDeviceId;

        public static async Task<string> GetDeviceIdAsync()
        {
            if (!string.IsNullOrEmpty(_cachedDeviceId))
            {
                // Escaped on every return; a 64-character hex fingerprint contains nothing to
                // escape, so it comes back unchanged.
                return Uri.EscapeDataString(_cachedDeviceId);
            }

            // The fingerprint saved on first use is read back, so each installation keeps its own
            // identifier, also among devices of the same model.
            string deviceId = await SecureStorage.GetAsync("device_id");
            if (string.IsNullOrEmpty(deviceId))
            {
                deviceId = GenerateDeviceFingerprint();
                await SecureStorage.SetAsync("device_id", deviceId);
            }

            _cachedDeviceId = deviceId;
            return Uri.EscapeDataString(_cachedDeviceId);
        }

        private static string GenerateDeviceFingerprint()
        {
            // The GUID makes each generation different, so identical devices still get distinct
            // hashes; the hash never needs to be reproduced because it is stored.
            string rawData = $"{DeviceInfo.Current.Platform}-{DeviceInfo.Current.Model}-" +
                             $"{DeviceInfo.Current.Idiom}-{DeviceInfo.Current.Manufacturer}-" +
                             $"{DeviceInfo.Current.Name}-{Guid.NewGuid()}";
            return ComputeSha256Hash(rawData);
        }

        static string ComputeSha256Hash(string rawData)
        {
            using (SHA256 sha256Hash = SHA256.Create())
            {
                // SHA-256 yields 32 bytes, and 'x2' writes each as two lowercase hex digits, e.g.
                // byte 10 as '0a', giving a 64-character string.
                byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    builder.Append(bytes[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }

        public static async Task<string> GetApiKeyAsync()
        {
            // A missing entry yields empty text, never null.
            return await SecureStorage.GetAsync("user_key") ?? "";
        }

        public static async Task SetApiKeyAsync(string key)
        {
            await SecureStorage.SetAsync("user_key", key);
        }

        public static async Task ClearAuthAsync()
        {
            // Remove runs synchronously, so the returned Task is already complete.
            SecureStorage.Remove("user_key");
        }

        public static async Task SendEmail(List<string> Emails, string MainEmail,
                                          string Password, string DispalyText,
                                          string Subject, string Message, bool HTML,
                                          string SmtpServer, int Port)
        {
            try
            {
                var message = new MimeMessage();
                // Each address serves as both display name and mailbox, here and for every
                // recipient.
                message.From.Add(new MailboxAddress(MainEmail, MainEmail));

                foreach (var email in Emails)
                {
                    message.To.Add(new MailboxAddress(email, email));
                }

                message.Subject = Subject;
                message.Body = new TextPart(HTML ? "html" : "plain")
                {
                    Text = Message
                };

                using (var client = new MailKit.Net.Smtp.SmtpClient())
                {
                    // The true flag starts SSL/TLS at connection time rather than upgrading later,
                    // so Port must expect implicit TLS, such as 465.
                    client.Connect(SmtpServer, Port, true);
                    client.Authenticate(MainEmail, Password);
                    await client.SendAsync(message);
                    // Passing true sends QUIT before closing the connection.
                    client.Disconnect(true);
                }

                Console.WriteLine("Email sent successfully.");
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so callers cannot tell from the Task whether
                // the mail was sent.
                Console.WriteLine("Exception: " + ex.ToString());
            }
        }

        public static async Task<bool> IsUserLoggedInAsync()
        {
            // Any non-empty stored key counts as logged in; the key itself is not checked.
            return !string.IsNullOrEmpty(await GetApiKeyAsync());
        }

        public static async Task<string?> GetCurrentUserKeyAsync()
        {
            var key = await GetApiKeyAsync();
            // Maps the empty-string result to null for callers.
            return string.IsNullOrEmpty(key) ? null : key;
        }
    }
}
