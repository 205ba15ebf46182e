/*
 * Checks or activates a license by posting JSON to a license server and turning the reply into a
 * day count. Both methods serialize an anonymous request object and send it synchronously with a
 * fresh HttpClient and a ten-second timeout. An HTML body yields 0, a successful status with valid
 * set yields days_left, and any other reply yields 0. Any exception, including a timeout or
 * unparseable JSON, yields -1. The server base address is read from an environment variable on
 * each call, with a built-in default.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace PipingManager.Utils
{
    public static class LicenseProvider
    {
        // ID вашого додатку
        private const string _appId = "<APP_ID>";
        private const string _secret = "<APP_SECRET>";

        // URL вашого сервера
        private static string _ownServerUrl => Environment.GetEnvironmentVariable("PIPINGMANAGER_LICENSE_SERVER_URL") ?? "https://license.example/";
        /// <summary>
        /// Перевіряє статус ліцензії на сервері.
        /// </summary>
        /// <returns>Кількість днів, що залишилося (>0), або -1 при помилці, або 0 якщо невалідна.</returns>
        public static int ValidateLicense(string username, string userId)
        {
            // Network failures, the timeout and JSON parse errors all land in the catch and return
            // -1, so callers can tell an error apart from an invalid license.
            try
            {
                // Формуємо об'єкт запиту
                var requestData = new
                {
                    telegram_username = username,
                    telegram_id = userId,
                    app_id = _appId,
                    app_secret = _secret
                };

                string json = JsonSerializer.Serialize(requestData);

                var handler = new HttpClientHandler();

                using (var client = new HttpClient(handler))
                {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    // The relative path given to PostAsync is resolved against this base address.
                    client.BaseAddress = new Uri(_ownServerUrl);

                    client.DefaultRequestHeaders.Add("User-Agent", "PipingManager/1.0 (Revit)");
                    client.DefaultRequestHeaders.Add("Accept", "application/json");

                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    // РОБИМО СИНХРОННО
                    var response = client.PostAsync("api/license/check", content).GetAwaiter().GetResult();

                    // Отримуємо контент
                    string responseContent = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    // Якщо прийшов HTML замість JSON, ліцензія вважається невалідною
                    if (responseContent.TrimStart().StartsWith("<!DOCTYPE") || responseContent.TrimStart().StartsWith("<html"))
                    {
                        // An HTML reply, such as an error page, counts as invalid (0) rather than
                        // as an error (-1).
                        return 0;
                    }

                    var options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    };
                    // Parsing happens before the status check, so a failing reply with a non-JSON
                    // body throws and returns -1, while one with JSON returns 0.
                    var result = JsonSerializer.Deserialize<LicenseResponse>(responseContent, options);

                    // Both the HTTP status and the valid flag must hold before the day count is
                    // trusted.
                    if (response.IsSuccessStatusCode && result != null && result.valid)
                    {
                        // A valid reply without days_left still returns 0, the same as invalid.
                        return result.days_left ?? 0;
                    }

                    return 0;
                }
            }
            catch (Exception)
            {
                return -1; // -1 = Error
            }
        }

        /// <summary>
        /// Follows the same steps as ValidateLicense but posts a Revit id and a license key to the
        /// activate endpoint; the return values mean the same.
        /// </summary>
        public static int ActivateLicense(string revit_id, string license)
        {
            try
            {
                // Формуємо об'єкт запиту
                var requestData = new
                {
                    revit_id = revit_id,
                    app_id = _appId,
                    license = license,
                    app_secret = _secret
                };

                string json = JsonSerializer.Serialize(requestData);

                var handler = new HttpClientHandler();

                using (var client = new HttpClient(handler))
                {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    client.BaseAddress = new Uri(_ownServerUrl);

                    client.DefaultRequestHeaders.Add("User-Agent", "PipingManager/1.0 (Revit)");
                    client.DefaultRequestHeaders.Add("Accept", "application/json");

                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    // РОБИМО СИНХРОННО
                    var response = client.PostAsync("api/license/activate", content).GetAwaiter().GetResult();

                    // Отримуємо контент
                    string responseContent = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    // Якщо прийшов HTML замість JSON, ліцензія вважається невалідною
                    if (responseContent.TrimStart().StartsWith("<!DOCTYPE") || responseContent.TrimStart().StartsWith("<html"))
                    {
                        return 0;
                    }

                    var options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    };
                    var result = JsonSerializer.Deserialize<LicenseResponse>(responseContent, options);

                    if (response.IsSuccessStatusCode && result != null && result.valid)
                    {
                        return result.days_left ?? 0;
                    }

                    return 0;
                }
            }
            catch (Exception)
            {
                return -1; // -1 = Error
            }
        }
    }
}
