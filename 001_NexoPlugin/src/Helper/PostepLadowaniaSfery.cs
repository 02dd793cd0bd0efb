using NLog;

namespace NexoPlugin.Helper
{
    /// <summary>
    /// Odbiera kolejne kroki ładowania uchwytu Sfery i zapisuje każdy w logu.
    /// </summary>
    public class PostepLadowaniaSfery : IProgress<string>
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public void Report(string krok)
        {
            _log.Info("Sfera: {Krok}", krok);
        }
    }
}
