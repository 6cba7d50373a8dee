namespace LycansMod.Weather;

// Kinds of weather
public enum WeatherType { Clear, Rain, Storm, Fog, Snow, Cloudy }
