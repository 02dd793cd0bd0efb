/*
 * Holds login, company, path, version and SQL settings as mutable strings for a caller to fill in.
 */
namespace OptimaPlugin.SDKModel
{
    public class DaneDoUruchomieniaOptimy
    {

        /// <summary>
        /// Every property starts as an empty string, so it is not null unless a caller assigns
        /// null.
        /// </summary>
        public string UserLogin { get; set; } = "";
        public string UserPassword { get; set; } = "";
        public string Company { get; set; } = "";
        public string ComPath { get; set; } = "";
        public string OptimaVer { get; set; } = "";
        public string ApiPath { get; set; } = "";
        public string SqlServer { get; set; } = "";
        public string SqlLogin { get; set; } = "";
        public string SqlPassword { get; set; } = "";
    }
}
