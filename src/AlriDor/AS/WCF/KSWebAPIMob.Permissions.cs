/*
 * Declares a private enum nested in the partial KSWebAPIMob class that maps named permissions to
 * fixed integer codes.
 */
namespace AlriDor.AS.WCF
{
    using System.Diagnostics.CodeAnalysis;
    using System.ServiceModel;

    public partial class KSWebAPIMob : KSWebAPI, IKSWebAPIMob
    {
        /// <summary>
        /// Being private, it is visible only inside KSWebAPIMob, across all of its partial parts.
        /// </summary>
        private enum Permissions
        {
            Anketa = 366,
            Vyveska = 364,
            ZapnutiZastupu = 112,
            ZmenaUctuWf = 303,
            SluzebniCestyVytvoritWF = 182,
            DovolenaWF = 361,
            NepritomnostWF = 180,
            ZmenaOsUdajuWF = 215,
            Jubilea = 515,
            DochTerminal = 14,
            DochSumace = 16,
        }
    }
}
