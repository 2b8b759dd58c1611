// Stand-in for the WeatherRegistry mod: WeatherManager keeps each level's current weather,
// a Weather with a name and a colour, and tells it and its name.
using System.Collections.Generic;
using UnityEngine;

namespace WeatherRegistry
{
    public class Weather
    {
        public string Name { get; set; }
        public Color Color { get; set; }
    }

    public static class WeatherManager
    {
        public static readonly Dictionary<SelectableLevel, Weather> CurrentWeathers = new Dictionary<SelectableLevel, Weather>();

        public static Weather GetCurrentWeather(SelectableLevel level) => CurrentWeathers.TryGetValue(level, out var weather) ? weather : null;

        public static string GetCurrentWeatherName(SelectableLevel level, bool formatted = false) => GetCurrentWeather(level)?.Name;
    }
}
