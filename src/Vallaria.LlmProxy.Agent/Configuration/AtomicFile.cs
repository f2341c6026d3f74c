/*
 * Writes to a sibling .tmp file first, then moves it over the target.
 */
namespace Vallaria.LlmProxy.Agent.Configuration;

public static class AtomicFile
{
    public static void WriteAllText(string path, string content)
    {
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, content);
        File.Move(temporary, path, overwrite: true);
    }
}
