/*
 * Checks a license key against a remote license API and activates the key when the API reports it
 * valid but inactive. IsSubscriptionActive posts the trimmed key as JSON to the validate endpoint
 * and reads the reply by substring matching. An "inactive" status hands off to
 * SendActivationRequest, which posts form fields to the activate endpoint. ActivateLicense only
 * forwards to the same check. Both requests block the calling thread, time out after seven
 * seconds, and turn any exception or unexpected reply into false.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

/// <summary>
/// Validates and activates Lemon Squeezy license keys.
/// </summary>
public static class LemonSqueezyValidator
{
    private static string ValidateUrl => BaseUrl + "v1/licenses/validate";

    /// <summary>
    /// PIPINGMANAGER_LEMONSQUEEZY_URL, read on each call, replaces the base address of both endpoints.
    /// </summary>
    private static string BaseUrl => Environment.GetEnvironmentVariable("PIPINGMANAGER_LEMONSQUEEZY_URL") ?? "https://api.lemonsqueezy.com/";

    public static bool ActivateLicense(string licenseKey)
    {
        return IsSubscriptionActive(licenseKey);
    }

    public static bool IsSubscriptionActive(string licenseKey)
    {
        // Null, empty or whitespace-only keys return false without any network call.
        if (string.IsNullOrWhiteSpace(licenseKey))
            return false;

        try
        {
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
                {
                    // The handler accepts a server certificate only when the platform reports no
                    // policy errors.
                    return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                }
            };

            using (var client = new HttpClient(handler))
            {
                client.Timeout = TimeSpan.FromSeconds(7);

                // For an input of "  ABC " the body sent is {"license_key":"ABC"}.
                var content = new StringContent(
                    "{\"license_key\":\"" + licenseKey.Trim() + "\"}",
                    Encoding.UTF8,
                    "application/json");

                var response = client.PostAsync(ValidateUrl, content).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    // These checks match exact substrings, so they only succeed when the reply has
                    // no spaces around the colons.
                    if (body.Contains("\"valid\":true"))
                    {
                        // A valid key could be 'active' or 'inactive' but not yet activated.
                        if (body.Contains("\"status\":\"active\""))
                        {
                            return true;
                        }
                        else if (body.Contains("\"status\":\"inactive\""))
                        {
                            // The key is valid but not yet activated. Let's activate it now.
                            return SendActivationRequest(licenseKey);
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        // Reached on a non-success status, a missing valid flag, any status other than active or
        // inactive, or a caught exception.
        return false;
    }

    private static bool SendActivationRequest(string licenseKey)
    {
        try
        {
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(7);

                var formData = new Dictionary<string, string>
                {
                    { "license_key", licenseKey.Trim() },
                    { "instance_name", "Revit Plugin User" } // A name for this activation instance
                };
                // The fields are sent form-urlencoded, unlike the JSON body used for validation.
                var content = new FormUrlEncodedContent(formData);

                // Built from BaseUrl on each call, so the environment override also applies to
                // activation.
                var activationUrl = BaseUrl + "v1/licenses/activate";
                var response = client.PostAsync(activationUrl, content).GetAwaiter().GetResult();

                if (response.IsSuccessStatusCode)
                {
                    var authResponse = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // A success status alone is not enough; the body must also contain
                    // "activated":true.
                    if (authResponse.Contains("\"activated\":true"))
                    {
                        return true; // Activation successful!
                    }
                }
                else
                {
                    var errorResponse = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
        }
        catch (Exception)
        {
        }
        // Reached on a non-success status, on a body without the activated flag, or after a caught
        // exception.
        return false; // Activation failed
    }
}
