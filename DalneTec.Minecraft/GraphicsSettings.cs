/*
 * Writes render distance, frame cap and fullscreen into options.txt in the game directory and
 * keeps every other line. The three keys are removed from the existing lines and appended with
 * their new values. The result is written to a temporary file that then replaces the original.
 */
namespace DalneTec.Minecraft;
using DalneTec.Shared;
public static class GraphicsSettings
{
    public static void Save(string gameDirectory, int renderDistance, int maxFps, bool fullscreen)
    {
        // Render distance must be 2–32 and the FPS cap 30–240.
        if (renderDistance is< 2 or> 32 || maxFps is< 30 or> 240) throw new InvalidDataException("Invalid graphics settings");
        SafePath.AssertNoLinks(gameDirectory);
        Directory.CreateDirectory(gameDirectory);
        var f = SafePath.Under(gameDirectory, "options.txt");
        if (File.Exists(f) && new FileInfo(f).Length > 1024*1024) throw new InvalidDataException("Options file too large");
        var keys = new Dictionary<string, string> {["renderDistance"] = renderDistance.ToString(), ["maxFps"] = maxFps.ToString(), ["fullscreen"] = fullscreen ? "true" : "false"};
        // A line's key is the text before its first ':'. For example, "maxFps:60" is dropped,
        // while "lang:en_us" and lines without a ':' are kept.
        var lines = File.Exists(f) ? File.ReadAllLines(f).Where(line => !keys.ContainsKey(line.Split(':', 2)[0])).ToList() : new List<string>();
        lines.AddRange(keys.Select(pair => pair.Key + ":" + pair.Value));
        var tmp = f + ".renrotro-new";
        SafePath.AssertNoLinks(tmp);
        File.WriteAllLines(tmp, lines);
        // The overwriting move replaces the file in one step, so a half-written options.txt is
        // never left in place.
        File.Move(tmp, f, true);
    }
}
