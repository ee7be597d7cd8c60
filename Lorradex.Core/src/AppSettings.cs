using System;
using System.IO;
using System.Text.Json;

namespace Lorradex.Core
{
    /// <summary>
    /// Backend addresses read once from appsettings.json in the output folder.
    /// </summary>
    public sealed class AppSettings
    {
        /// <summary>Billing and support backend.</summary>
        public string ApiBaseUrl { get; init; } = "";

        /// <summary>OpenAI-compatible AI proxy.</summary>
        public string ApiV1BaseUrl { get; init; } = "";

        private static readonly Lazy<AppSettings> _current = new(() =>
        {
            var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (!File.Exists(path)) return new AppSettings();
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
        });

        public static AppSettings Current => _current.Value;
    }
}
