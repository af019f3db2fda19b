// Stand-in for the HR system's request processing (AlriDor.Pozadavky): the request instance by type
// and its expiry, read from the table pozadavky_expirace.
using System;
using System.Data;
using System.Globalization;
using AlriDor.Data;
using AlriDor.Extensions;

namespace AlriDor.Pozadavky
{
    public enum ExpiraceDatumSpec
    {
        KONECNE_DATUM,
        OBDOBI
    }

    public class ExpiraceInfo
    {
        public DateTime? ReferencniDatum { get; set; }

        public DateTime? PlatnostDo { get; set; }

        public ExpiraceDatumSpec PlatnostDoSpec { get; set; }
    }

    public abstract class PozadavekZpracovaniAbstract
    {
        protected PozadavekZpracovaniAbstract(int idPoz, string typ, ExpiraceInfo expirace)
        {
            IdPoz = idPoz;
            Typ = typ;
            Expirace = expirace;
        }

        public int IdPoz { get; }

        public string Typ { get; }

        public ExpiraceInfo Expirace { get; }

        /// <summary>
        /// Instance požadavku podle jeho typu. Platnost "OBDOBI" končí posledním dnem měsíce
        /// platnost_do, "KONECNE_DATUM" (výchozí) přímo datem platnost_do.
        /// </summary>
        public static PozadavekZpracovaniAbstract GenerujInstanciPozadavkuPodleTypu(int idPoz)
        {
            DataRow row = DbPomocnik.PrvniRadek(
                "SELECT typ, referencni_datum, platnost_do, platnost_do_spec FROM pozadavky_expirace WHERE id_poz = @p0 LIMIT 1", idPoz);
            if (row == null)
                throw new ArgumentException($"Požadavek {idPoz} neexistuje.");

            var expirace = new ExpiraceInfo
            {
                ReferencniDatum = DbPomocnik.NaDatum(row["referencni_datum"]),
                PlatnostDo = DbPomocnik.NaDatum(row["platnost_do"]),
                PlatnostDoSpec = string.Equals(Convert.ToString(row["platnost_do_spec"], CultureInfo.InvariantCulture), "OBDOBI", StringComparison.OrdinalIgnoreCase)
                    ? ExpiraceDatumSpec.OBDOBI
                    : ExpiraceDatumSpec.KONECNE_DATUM
            };
            if (expirace.PlatnostDoSpec == ExpiraceDatumSpec.OBDOBI && expirace.PlatnostDo.HasValue)
                expirace.PlatnostDo = expirace.PlatnostDo.Value.PosledniDen();

            string typ = GetNullOrData.GetString(row["typ"]);
            return new PozadavekZpracovani(idPoz, typ, expirace);
        }
    }

    /// <summary>Požadavek libovolného typu; typ se bere z jeho záznamu.</summary>
    internal sealed class PozadavekZpracovani : PozadavekZpracovaniAbstract
    {
        internal PozadavekZpracovani(int idPoz, string typ, ExpiraceInfo expirace)
            : base(idPoz, typ, expirace)
        {
        }
    }
}
