// Stand-in for the StreamDeck-Tools library (NuGet does not serve it): settings and logging helpers.
using System;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BarRaider.SdTools
{
    public enum TracingLevel
    {
        INFO,
        ERROR
    }

    public class Logger
    {
        public static Logger Instance { get; } = new Logger();

        /// <summary>Writes to standard error, which the plugin's log collects.</summary>
        public void LogMessage(TracingLevel level, string message)
        {
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} {level}: {message}");
        }
    }

    public static class Tools
    {
        /// <summary>
        /// Sets each [JsonProperty] property whose name the payload holds and leaves the others.
        /// </summary>
        public static void AutoPopulateSettings<T>(T settings, JObject payload)
        {
            foreach (PropertyInfo property in settings.GetType().GetProperties())
            {
                string name = property.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName;
                if (name != null && property.CanWrite && payload.TryGetValue(name, out JToken value))
                {
                    property.SetValue(settings, value.ToObject(property.PropertyType));
                }
            }
        }
    }
}
