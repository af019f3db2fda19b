// Stand-in for the HR system's attendance result types (AlriDor.Dochazka): a month of days with
// their terminal passages.
using System;
using System.Collections.Generic;

namespace AlriDor.Dochazka
{
    public class ResultD4
    {
        public List<DenD4> Data { get; set; } = new List<DenD4>();
    }

    public class DenD4
    {
        public DateTime Den { get; set; }

        public List<PruchodD4> Pruchody { get; set; } = new List<PruchodD4>();
    }

    /// <summary>Jeden průchod terminálem: kód, jeho název a čas.</summary>
    public class PruchodD4
    {
        public int Kod { get; set; }

        public string KodNazev { get; set; }

        public DateTime Cas { get; set; }
    }
}
