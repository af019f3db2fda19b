/*
 * Fetches the transport-type code list through a caller-supplied delegate; the public method
 * serializes the returned DataTable to JSON with Microsoft-style dates, while the underscore
 * method returns the raw table.
 */
using AlriDor.KSDataAPI;
using Newtonsoft.Json;
using System.Data;

namespace WCFLib.KSWebAPI.MobileApp
{
    class Sluzebky
    {
        public static DataTable _getDruhyDopravy(decimal adc_os_cislo, string verification, System.Func<AlriDor.AS.WCF.KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            AlriDor.AS.WCF.KSWebAPI_Parameters parameter = new AlriDor.AS.WCF.KSWebAPI_Parameters();
            parameter.ItemGroup = "SluzCestyCiselnikDruhDopravy";
            // The columns go as one comma-separated string next to the item group; the delegate
            // alone decides how they are fetched.
            parameter.Items = "Kod, Nazev, VyberVozu, KmPov";
            return func_dataRequest(parameter, verification);
        }
        public static string getDruhyDopravy(decimal adc_os_cislo, string verification, System.Func<AlriDor.AS.WCF.KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            DataTable dt = _getDruhyDopravy(adc_os_cislo, verification, func_dataRequest);

            KSData oKS = new KSData(APIType.MobilApp, "");
            return oKS.GetJson(dt, DateFormatHandling.MicrosoftDateFormat);
        }
    }
}
