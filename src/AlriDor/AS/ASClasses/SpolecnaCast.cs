using System.Collections.Generic;

namespace AlriDor.AS.ASClasses
{
    /// <summary>
    /// The part shared by the modules of the application server.
    /// </summary>
    public static class SpolecnaCast
    {
        /// <summary>
        /// The licensed notification modules at disposal (Helper.IsEnabled grants a feature when its
        /// name is here and the licence has "NOTIF_" + name). A module comes here only with its
        /// licence; without a licence key nothing adds to it and the list stays empty.
        /// </summary>
        public static List<string> modulyKDispozici { get; } = new List<string>();
    }
}
