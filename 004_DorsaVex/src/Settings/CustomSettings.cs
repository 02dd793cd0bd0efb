/*
 * Carries the CustomSettings section as a string dictionary, empty by default.
 */
namespace DorsaVex.Settings;

public class CustomSettings
{
    public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
}
