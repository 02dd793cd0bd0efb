/*
 * Holds the database and operator login values bound at startup from the ConnectionPluginSettings
 * section; keys not present stay null.
 */
namespace DorsaVex.Settings;

public class ConnectionPluginSettings
{
    public string PluginName { get; set; }
    public string SqlServer { get; set; }
    public string DataBase { get; set; }
    public string SqlLogin { get; set; }
    public string SqlPassword { get; set; }
    public string UserLogin { get; set; }
    public string UserPassword { get; set; }
}
