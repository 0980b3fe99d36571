/*
 * Fetches server rates from a JSON status endpoint and formats them for display. GetAsync checks
 * that the URL is absolute and sends a GET over a client that does not follow redirects and times
 * out after ten seconds. Any non-success status throws. The parsed root goes to Parse, which
 * requires "ok" to be true and "rates" to be an object. ReadRate accepts only finite, positive
 * numbers. The resulting ServerRates record builds the display text.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LordeLio;

public sealed record ServerRates(double Experience, double Enchant, double Fletta, double? PetExperience = null, double? Drop = null)
{
    /// <summary>
    /// Pet experience and drop appear only when present. Numbers use invariant culture with at most
    /// two decimals, so 2.0 shows as "2" and 1.234 as "1.23".
    /// </summary>
    public string Display =>
        $"Опыт ×{Format(Experience)}  ·  Заточка ×{Format(Enchant)}\nФлетта ×{Format(Fletta)}"
        + (PetExperience is double petExp ? "  ·  Опыт кота ×" + Format(petExp) : "")
        + (Drop is double drop ? "  ·  Дроп ×" + Format(drop) : "");
    static string Format(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}

public sealed class ServerRatesClient : IDisposable
{
    readonly HttpClient _http;
    public ServerRatesClient() => _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
    public async Task<ServerRates> GetAsync(string url, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) throw new InvalidDataException("Некорректный адрес статуса сервера.");
        LauncherSettings.RequireTrustedTransport(uri);
        using HttpResponseMessage response = await _http.GetAsync(uri, cancellationToken);
        response.EnsureSuccessStatusCode();
        using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        return Parse(document.RootElement);
    }
    public static ServerRates Parse(JsonElement root)
    {
        if (!root.TryGetProperty("ok", out JsonElement ok) || ok.ValueKind != JsonValueKind.True
            || !root.TryGetProperty("rates", out JsonElement rates) || rates.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Сервер не прислал рейты.");
        return new(
            ReadRate(rates, "exp"),
            ReadRate(rates, "weapon"),
            ReadRate(rates, "fletta"),
            rates.TryGetProperty("pet_exp", out _) ? ReadRate(rates, "pet_exp") : null,
            rates.TryGetProperty("drop", out _) ? ReadRate(rates, "drop") : null);
    }
    static double ReadRate(JsonElement rates, string name)
    {
        if (!rates.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Number
            || !value.TryGetDouble(out double rate) || !double.IsFinite(rate) || rate <= 0)
            throw new InvalidDataException("Некорректный рейт сервера: " + name);
        return rate;
    }
    public void Dispose() => _http.Dispose();
}
