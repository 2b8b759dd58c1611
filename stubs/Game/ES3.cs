// Stand-in for Easy Save 3 (ES3), the save library Lethal Company uses: keys and values kept in one real file per
// save name (a plain "key<TAB>json" line each) in the working folder, read and written on every call.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

public static class ES3
{
    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static T Load<T>(string key, string filePath) => JsonConvert.DeserializeObject<T>(Read(filePath)[key]);

    public static void Save<T>(string key, T value, string filePath)
    {
        var entries = Read(filePath);
        entries[key] = JsonConvert.SerializeObject(value);
        Write(filePath, entries);
    }

    public static void DeleteKey(string key, string filePath)
    {
        var entries = Read(filePath);
        if (entries.Remove(key)) Write(filePath, entries);
    }

    private static Dictionary<string, string> Read(string filePath)
    {
        return File.Exists(filePath)
            ? File.ReadAllLines(filePath).Select(line => line.Split(new[] { '\t' }, 2)).Where(parts => parts.Length == 2).ToDictionary(parts => parts[0], parts => parts[1])
            : new Dictionary<string, string>();
    }

    private static void Write(string filePath, Dictionary<string, string> entries)
    {
        File.WriteAllLines(filePath, entries.Select(entry => entry.Key + "\t" + entry.Value));
    }
}
