using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace IXMEDEX;

/// <summary>Clima atual: Open-Meteo (sem chave, dá pra usar à vontade) + ipapi.co pra achar a cidade pelo IP.</summary>
public static class Weather
{
    public sealed record Now(string City, string Place, double Lat, double Lon, double Temp, int Code, bool IsDay, DateTime At);
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Cache file for the last reading, shared by every tab.
    /// </summary>
    private static string CacheFile => Path.Combine(Storage.Dir, "weather.json");
    private const string Auto = "auto";
    /// <summary>Chave de cache: a cidade digitada (comparada sem diferenciar maiúsculas) ou "auto".</summary>
    private static string Key => (Storage.Settings.WeatherCity.Trim() is { Length: > 0 } c ? c : Auto);
    private static Now? _now; private static bool _loaded, _busy;

    /// <summary>Última leitura — vem do disco, então abre na hora mesmo de cara (e vale pra aba nova nascendo em segundo plano).</summary>
    public static Now? Current
    {
        get
        {
            if (!Storage.Settings.Weather) return null;
            // The file is read once per process; a missing or broken file leaves no reading.
            if (!_loaded) { _loaded = true; try { _now = JsonSerializer.Deserialize<Now>(File.ReadAllText(CacheFile)); } catch { } }
            // A reading is shown for up to 3 hours, and only if it was taken for the city
            // currently set.
            return _now is { } n && (n.City.Equals(Key, StringComparison.OrdinalIgnoreCase) && DateTime.Now - n.At < TimeSpan.FromHours(3)) ? n : null;
        }
    }

    /// <summary>Atualiza se passaram 30 min. No modo Automático acha a cidade pelo IP; com cidade digitada, manda a própria
    /// cidade pro geocoding do Open-Meteo. <paramref name="done"/> roda ao terminar com sucesso.</summary>
    public static async Task RefreshAsync(Action? done = null)
    {
        // _busy keeps overlapping calls from starting a second fetch.
        if (!Storage.Settings.Weather || _busy) return;
        string city = Key;
        // Refreshes at most every 30 minutes; Current already returns null when the city changed,
        // forcing a fetch.
        if (Current is { } cur && DateTime.Now - cur.At < Every) return;
        _busy = true;
        try
        {
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };
            double lat, lon; string place;
            if (city == Auto)
            {
                // If no IP service answers, nothing changes and done is not called.
                if (await Locate(http) is not { } found) return;
                (lat, lon, place) = found;
            }
            else if (_now is { } last && last.City.Equals(city, StringComparison.OrdinalIgnoreCase)) (lat, lon, place) = (last.Lat, last.Lon, last.Place); // mesma cidade: só atualiza o tempo
            else
            {
                // busca a cidade pelo nome
                using var geo = JsonDocument.Parse(await http.GetStringAsync("https://geocoding-api.open-meteo.com/v1/search?count=1&language=" + L.Code + "&name=" + Uri.EscapeDataString(city)));
                // An unknown city name leaves the previous reading as it was.
                if (!geo.RootElement.TryGetProperty("results", out var results) || results.GetArrayLength() == 0) return;
                var match = results[0]; (lat, lon) = (match.GetProperty("latitude").GetDouble(), match.GetProperty("longitude").GetDouble());
                place = match.GetProperty("name").GetString() ?? city;
            }
            var inv = CultureInfo.InvariantCulture;
            // Invariant culture keeps the decimal point, so a comma-decimal locale doesn't send
            // "38,7" and break the query.
            using var doc = JsonDocument.Parse(await http.GetStringAsync($"https://api.open-meteo.com/v1/forecast?latitude={lat.ToString(inv)}&longitude={lon.ToString(inv)}&current=temperature_2m,weather_code,is_day"));
            var current = doc.RootElement.GetProperty("current");
            _now = new Now(city, place, lat, lon, current.GetProperty("temperature_2m").GetDouble(), current.GetProperty("weather_code").GetInt32(), current.GetProperty("is_day").GetInt32() == 1, DateTime.Now);
            // A failed write only loses the cache; the in-memory reading stays.
            try { File.WriteAllText(CacheFile, JsonSerializer.Serialize(_now)); } catch { }
            done?.Invoke();
        }
        catch { /* sem rede/sem resposta: deixa como está */ }
        finally { _busy = false; }
    }

    /// <summary>Cidade pelo IP: tenta ipapi.co e depois ipwho.is; vale o primeiro que trouxer latitude, longitude e cidade.</summary>
    private static async Task<(double Lat, double Lon, string City)?> Locate(HttpClient http)
    {
        foreach (var url in new[] { "https://ipapi.co/json/", "https://ipwho.is/" })
        {
            try
            {
                using var d = JsonDocument.Parse(await http.GetStringAsync(url));
                var r = d.RootElement;
                // Both coordinates must be numbers and the city non-empty, otherwise the next
                // service is tried.
                if (r.TryGetProperty("latitude", out var latProp) && latProp.ValueKind == JsonValueKind.Number && r.TryGetProperty("longitude", out var lonProp) && lonProp.ValueKind == JsonValueKind.Number
                    && r.TryGetProperty("city", out var cityProp) && cityProp.GetString() is { Length: > 0 } city)
                    return (latProp.GetDouble(), lonProp.GetDouble(), city);
            }
            catch { }
        }
        return null;
    }

    /// <summary>O que mostrar: (ícone, descrição) de cada código WMO — https://open-meteo.com/en/docs#weathervariables. "" = sem descrição.</summary>
    public static (string Icon, string Text) Describe(int code, bool day) => code switch
    {
        0 => (day ? "☀️" : "🌙", L.T("Céu limpo")),
        1 or 2 => (day ? "🌤️" : "🌙", L.T("Pouco nublado")),
        3 => ("☁️", L.T("Nublado")),
        45 or 48 => ("🌫️", L.T("Nevoeiro")),
        >= 51 and <= 57 => ("🌦️", L.T("Chuvisco")),
        >= 61 and <= 67 => ("🌧️", L.T("Chuva")),
        >= 71 and <= 77 => ("❄️", L.T("Neve")),
        >= 80 and <= 82 => ("🌧️", L.T("Chuva")),
        >= 85 and <= 86 => ("❄️", L.T("Neve")),
        >= 95 => ("⛈️", L.T("Trovoada")),
        _ => ("🌡️", ""),
    };
}
