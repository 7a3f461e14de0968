/*
 * Stores and reads browser cookies by key through JavaScript interop, escaping values on write and
 * unescaping them on read.
 */
using DalveNia.Interfaces;
using Microsoft.JSInterop;

namespace CantinaRoyale_ControlPanel.Sevices;

/// <summary>
/// Reads and writes the browser's cookies through document.cookie.
/// </summary>
public class CookieService : ICookie
{
    private readonly IJSRuntime js;

    public CookieService(IJSRuntime js)
    {
        this.js = js;
    }

    public async Task SetValue(string key, string value, int? days = null)
    {
        // Without days no expires attribute is written, so the browser keeps the cookie only for
        // the session.
        var expires = days == null ? "" : $"; expires={DateTime.UtcNow.AddDays(days.Value):R}";
        await js.SetValueAsync("document.cookie", $"{key}={Uri.EscapeDataString(value)}{expires}; path=/");
    }

    public async Task<string> GetValue(string key, string def = "")
    {
        var cookies = await js.GetValueAsync<string>("document.cookie");
        var pair = cookies.Split(';').Select(c => c.Trim().Split('=', 2)).FirstOrDefault(c => c[0] == key);
        // A missing key, or a cookie with no '=', yields def.
        return pair is { Length: 2 } ? Uri.UnescapeDataString(pair[1]) : def;
    }
}
