using InsERT.Moria.Sfera;
using NexoPlugin.SDKModel;

namespace NexoPlugin.Helper
{
    public static class Uchwyty
    {
        public static Uchwyt UtworzNowy(DaneDoUruchomieniaSfery dane) => UtworzNowy(dane, null);

        /// <summary>
        /// Otwiera uchwyt Sfery na bazie (login SQL), loguje operatora do produktu i zwraca uchwyt.
        /// Błąd otwarcia lub logowania rzuca wyjątek z przyczyną; uchwyt jest wtedy zamykany.
        /// </summary>
        public static Uchwyt UtworzNowy(DaneDoUruchomieniaSfery dane, PostepLadowaniaSfery postep)
        {
            var uchwyt = new Uchwyt(dane.Serwer, dane.Baza, dane.LoginSql, dane.HasloSql, postep);
            try
            {
                uchwyt.ZalogujOperatora(dane.Produkt, dane.LoginNexo, dane.HasloNexo);
            }
            catch
            {
                uchwyt.Dispose();
                throw;
            }
            return uchwyt;
        }
    }
}
