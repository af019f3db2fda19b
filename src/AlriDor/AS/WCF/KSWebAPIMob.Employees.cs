/*
 * Builds a JSON list of the caller's subordinate employees, grouped by the first letter of the
 * surname, for the mobile API. The single method checks the header token, picks the person whose
 * subordinates are listed, and loads the base employee rows. It then fetches contacts, employment
 * rows, languages, education and notes for those people, and fills code columns with readable
 * names from codebook tables. Finally it joins everything per employee in memory and serializes
 * the result. Any failed fetch returns a serialized error response at once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Text;
using System.Web.Script.Serialization;
using AlriDor.Extensions;
using WCFLib.KSWebAPI.MobileApp;

namespace AlriDor.AS.WCF
{


	public partial class KSWebAPIMob : KSWebAPI, IKSWebAPIMob
	{

		/// <summary>
		/// Returns serialized JSON on every path except a failed token check, which returns
		/// ocs.ErrorText as it is. Each data request below is wrapped the same way: on an exception
		/// the result of _ProcessException is serialized and returned at once, so
		/// OnOperationContractEnd is reached only when all fetches succeed.
		/// </summary>
		public string GetemployeesRequests() {
			string token = GetTokenFromHeader();
			OperationContractStart ocs = new OperationContractStart();
			// Fills ocs with the user and their personal number. It must run before anything reads
			// ocs.
			OnOperationContractStart(token, ref ocs);
			if (ocs.Error)
			{
				return ocs.ErrorText;
			}
			string user = ocs.User;

			decimal reqos_cislo;
			KSWebAPI_Parameters requestParams;
			DataTable dt;
			KSWebAPI_Response api_Response;

			decimal? reqVedOs = ocs.Os_cislo;
			// Os_cislo must hold a value here, because the nullable cast has no fallback.
			reqos_cislo = (decimal)reqVedOs;

			//***** here we will overwrite reqOSCislo. If there is some zastupovany von, our reqOsCislo is equal to value of this zastupovany
			if (Globals.Zastupovany != 0) {
				// A non-zero Globals.Zastupovany takes precedence over the caller's own number.
				// Every later filter built from reqos_cislo then lists that person's subordinates
				// instead.
				reqos_cislo = Globals.Zastupovany;
			}

			requestParams = new KSWebAPI_Parameters();
			dt = null;
			KSWebAPI_Response _rsp;
			try {
				// The base employee rows. Every later request is narrowed to the OsCislo values
				// found here, so this table decides who appears in the output.
				dt = GetKmenoveUdaje(user, null, @"{ 'PodrizZam': 1, 'OsCislo': " + reqos_cislo.ToString() + "}".Replace("'", "\""));
			} catch (Exception E) {
				_rsp = _ProcessException(E, user);
				return new JavaScriptSerializer().Serialize(_rsp);
			}


			api_Response = new KSWebAPI_Response();
			// This default stays when no employees are found, so the empty case still returns a
			// JSON array.
			api_Response.Data = "[]";


			StringBuilder json = new StringBuilder();
			json.Append("[");

			// One entry per base row. These values feed the shared filterOsCisla used by the
			// contacts, languages, education and notes requests.
			List<decimal> OsCislaList = dt.AsEnumerable().Select(row => row.Field<decimal>("OsCislo")).ToList();

			if (OsCislaList.Count > 0)
			{
				//kontakty
				string filterOsCisla = WCFLib.KSWebAPI.JsonSearchCriteriaBuilder.Get(OsCislaList, "OsCislo");
				// Only these five contact kinds are fetched. The per-employee lookups further down
				// compare Specifikace against the same exact strings, so a change here must also
				// be made there.
				string filterSpecifikace = WCFLib.KSWebAPI.JsonSearchCriteriaBuilder.Get(new List<string> { "Telefon do práce", "Mobil do práce", "E-mail výpl.lístek", "Naléhavý případ", "E-mail do práce" }, "Specifikace");

				requestParams = new KSWebAPI_Parameters();
				requestParams.ItemGroup = "Kontakty";
				requestParams.Items = "OsCislo, Hodnota, Specifikace";
				// The personal-number filter and the contact-kind filter are merged by
				// JsonSearchCriteriaBuilder.Get into one criteria string for the Kontakty request.
				requestParams.JsonSearchCriteria = WCFLib.KSWebAPI.JsonSearchCriteriaBuilder.Get(new List<string> { filterOsCisla, filterSpecifikace });
				DataTable dt1 = null;
				try {
					dt1 = GetDataRequest(requestParams, user);
				} catch (Exception E) {
					_rsp = _ProcessException(E, user);
					return new JavaScriptSerializer().Serialize(_rsp);
				}

				//PracovniPomery
				DataTable dt2 = null;
				try {
					// Employment rows use the same subordinate filter as the base rows. They are
					// matched to people later by OsCislo.
					dt2 = GetPomery(user, null, @"{ 'PodrizZam': 1, 'OsCislo': " + reqos_cislo.ToString() + "}".Replace("'", "\""));
				} catch (Exception E) {
					_rsp = _ProcessException(E, user);
					return new JavaScriptSerializer().Serialize(_rsp);
				}
				
				// Distinct workplace ids from the employment rows. Rows with a null IdPracmist are
				// dropped before the non-nullable read.
				List<int> listPracMistCislo = dt2.AsEnumerable().Where(aa => aa.Field<Nullable<int>>("IdPracmist") != null).Select(aa => aa.Field<Int32>("IdPracmist")).Distinct().ToList();

				//aj pracovniMista by boli vhodne, ale od roku 2023 nie su mandatory data, tak nebudem odosielat
				requestParams = new KSWebAPI_Parameters();
				requestParams.ItemGroup = "PracovniMista";
				requestParams.Items = "IdPracmist,NazPracmist";
				requestParams.JsonSearchCriteria = WCFLib.KSWebAPI.JsonSearchCriteriaBuilder.Get(listPracMistCislo, "IdPracmist");
				try {
					GetDataRequest(requestParams, user);
				} catch (Exception E) {
					_rsp = _ProcessException(E, user);
					return new JavaScriptSerializer().Serialize(_rsp);
				}


				//jazykove znalosti
				requestParams = new KSWebAPI_Parameters();
				requestParams.ItemGroup = "JazykoveZnalosti";
				requestParams.Items = "OsCislo,Jazyk,Stupen,DruhZkousky";
				requestParams.JsonSearchCriteria = filterOsCisla;
				DataTable jaz = null;
				try {
					jaz = GetDataRequest(requestParams, user);
				} catch (Exception E) {
					_rsp = _ProcessException(E, user);
					return new JavaScriptSerializer().Serialize(_rsp);
				}

				//upresnim stupen
				requestParams = new KSWebAPI_Parameters();
				// No search criteria is set for this codebook request, unlike the education
				// codebooks further down.
				requestParams.ItemGroup = "StupneJazZnalosti";
				requestParams.Items = "Cislo,Vyznam";
				DataTable stupnejaz = null;
				try {
					stupnejaz = GetDataRequest(requestParams, user);
				} catch (Exception E) {
					_rsp = _ProcessException(E, user);
					return new JavaScriptSerializer().Serialize(_rsp);
				}
				// These two columns are added empty and filled by the loop below. A row whose code
				// is DBNull keeps a null text.
				jaz.Columns.Add("stupen_text", typeof(String));
				jaz.Columns.Add("jazyk_text", typeof(String));
				//upresnim jazyk
				requestParams = new KSWebAPI_Parameters();
				requestParams.ItemGroup = "CiselnikJazyku";
				requestParams.Items = "Jazyk,Nazev";
				DataTable jazyk = null;
				try {
					jazyk = GetDataRequest(requestParams, user);
				} catch (Exception E) {
					_rsp = _ProcessException(E, user);
					return new JavaScriptSerializer().Serialize(_rsp);
				}

				foreach (DataRow dr in jaz.Rows)
				{

					if (dr["Jazyk"] != DBNull.Value)
					{
						//upresnenie jazyka
						String jazLeft = dr["Jazyk"].ToString().Trim();
						// Codes are compared after trimming both sides, so a stored "A " matches a
						// codebook entry "A". When nothing matches, DefaultIfEmpty yields ""
						// rather than null.
						dr["jazyk_text"] = jazyk.AsEnumerable().Where(aa => aa.Field<String>("Jazyk").Trim() == jazLeft).Select(aa => aa.Field<String>("Nazev")).DefaultIfEmpty("").FirstOrDefault().ToString();
					}
					if (dr["Stupen"] != DBNull.Value)
					{
						//upresnenie stupna
						String stupen = dr["Stupen"].ToString().Trim();
						dr["stupen_text"] = stupnejaz.AsEnumerable().Where(aa => aa.Field<String>("Cislo").Trim() == stupen).Select(aa => aa.Field<String>("Vyznam")).DefaultIfEmpty("").FirstOrDefault().ToString();
					}

				}

				//vzdelani
				requestParams = new KSWebAPI_Parameters();
				requestParams.ItemGroup = "Vzdelani";
				requestParams.Items = "OsCislo,Stupen,Obor,RokUkonc,DruhZkousky";
				requestParams.JsonSearchCriteria = filterOsCisla;
				DataTable vzdelaniDT = null;
				try {
					vzdelaniDT = GetDataRequest(requestParams, user);
				} catch (Exception E) {
					_rsp = _ProcessException(E, user);
					return new JavaScriptSerializer().Serialize(_rsp);
				}
				// Extra name columns, filled from the two education codebooks in the loop further
				// down.
				vzdelaniDT.Columns.Add("OborNazev", typeof(String));
				vzdelaniDT.Columns.Add("StupenNazev", typeof(String));

				// Distinct non-null field codes, used to ask the codebook only for the codes that
				// occur. The same is done for degree codes on the next line.
				List<String> oborlist = vzdelaniDT.AsEnumerable().Where(aa => aa.Field<String>("Obor") != null).Select(aa => aa.Field<String>("Obor")).Distinct().ToList();
				List<String> stupenlist = vzdelaniDT.AsEnumerable().Where(aa => aa.Field<String>("Stupen") != null).Select(aa => aa.Field<String>("Stupen")).Distinct().ToList();

				//vzdelani obor
				//upresnenie obor
				requestParams = new KSWebAPI_Parameters();
				requestParams.ItemGroup = "CiselnikOboruVzdelani";
				requestParams.Items = "Obor,Vyznam";
				requestParams.JsonSearchCriteria = WCFLib.KSWebAPI.JsonSearchCriteriaBuilder.Get(oborlist, "Obor");

				DataTable oborDT = null;
				try {
					oborDT = GetDataRequest(requestParams, user);
				} catch (Exception E) {
					_rsp = _ProcessException(E, user);
					return new JavaScriptSerializer().Serialize(_rsp);
				}

				//upresnenie stupen
				requestParams = new KSWebAPI_Parameters();
				requestParams.ItemGroup = "CiselnikStupnuVzdelani";
				requestParams.Items = "Stupen,Vyznam";
				requestParams.JsonSearchCriteria = WCFLib.KSWebAPI.JsonSearchCriteriaBuilder.Get(stupenlist, "Stupen");
				DataTable stupenDT = null;
				try {
					stupenDT = GetDataRequest(requestParams, user);
				} catch (Exception E) {
					_rsp = _ProcessException(E, user);
					return new JavaScriptSerializer().Serialize(_rsp);
				}

				foreach (DataRow dr in vzdelaniDT.Rows)
				{

					if (dr["Obor"] != DBNull.Value)
					{
						//upresnenie oboru
						String oborLeft = dr["Obor"].ToString().Trim();
						// Works like the language lookup, but the found name is trimmed too, and a
						// missing code gives "".
						dr["OborNazev"] = oborDT.AsEnumerable().Where(aa => aa.Field<String>("Obor").Trim() == oborLeft).Select(aa => aa.Field<String>("Vyznam")).DefaultIfEmpty("").FirstOrDefault().ToString().Trim();
					}
					if (dr["Stupen"] != DBNull.Value)
					{
						//upresnenie stupna
						String stupen = dr["Stupen"].ToString().Trim();
						dr["StupenNazev"] = stupenDT.AsEnumerable().Where(aa => aa.Field<String>("Stupen").Trim() == stupen).Select(aa => aa.Field<String>("Vyznam")).DefaultIfEmpty("").FirstOrDefault().ToString().Trim();
					}
				}


				//poznamky
				requestParams = new KSWebAPI_Parameters();
				requestParams.ItemGroup = "Poznamky";
				requestParams.Items = "OsCislo,Hlavicka,Obsah";
				requestParams.JsonSearchCriteria = filterOsCisla;
				DataTable poznamky = null;
				try {
					poznamky = GetDataRequest(requestParams, user);
				} catch (Exception E) {
					_rsp = _ProcessException(E, user);
					return new JavaScriptSerializer().Serialize(_rsp);
				}

				// Projects the base rows into typed values for grouping. DatumNastupu is read as a
				// non-nullable DateTime.
				var usersByFirstLetter = from p in dt.AsEnumerable()
										 select
										   new
										   {
											   OsCislo = p.Field<decimal>("OsCislo"),
											   Jmeno = p.Field<String>("Jmeno"),
											   Prijmeni = p.Field<String>("Prijmeni"),
											   DatumNastupu = p.Field<DateTime>("DatumNastupu"),
											   TrvaleBydliste = p.Field<String>("TrvaleBydliste"),
											   PrechodneBydliste = p.Field<String>("PrechodneBydliste"),
											   RodinStav_text = p.Field<String>("RodinStav_text"),
											   KmenStr_text = p.Field<String>("KmenStr_text"),
											   ZP_text = p.Field<String>("ZP_text")
										   };
				//send this clean data
				 var groupedUsersByLetter = usersByFirstLetter.OrderBy(x => x.Prijmeni.Substring(0, 1).ToUpper())
									.GroupBy(x => x.Prijmeni.Substring(0, 1).ToUpper(), (letter, data) => new { letter, zamci = data.OrderBy(x => x.Prijmeni).ToList() }).ToList()
									.OrderBy(x => x.letter);


				// One Employees entry per letter, each holding its employees in the order set
				// above.
				List<Employees> employeelistContainer = new List<Employees>();
				foreach (var usersInLetter in groupedUsersByLetter)
				{
					Employees zamOfLetter = new Employees();
					zamOfLetter.letter = usersInLetter.letter;

					zamOfLetter.zamci = new List<Employee>();

					foreach (var zam in usersInLetter.zamci)
					{
						Employee temp = new Employee();

						temp.OsCislo = zam.OsCislo;
						temp.Prijmeni = zam.Prijmeni;
						temp.Jmeno = zam.Jmeno;
						// Nested lists are filled by scanning the whole table for this OsCislo.
						// Each scan costs rows × employees, which stays small only while the
						// subordinate list is short.
						temp.DatumNastupu = zam.DatumNastupu;
						// Gives one PracPom for each employment row of this person, matched on
						// OsCislo against the same dt2 that was fetched with the subordinate
						// filter. A row without a workplace gives IdPracmist 0.
						var pomeryLinq = dt2.AsEnumerable().Where(aa => aa.Field<decimal>("OsCislo") == temp.OsCislo)
							.Select(aa => new PracPom { CisloPom = aa.Field<short>("CisloPom"),
								DruhPom_text = aa.Field<String>("DruhPom_text"),
								PovFunkce_text = aa.Field<String>("PovFunkce_text"),
								PracStr_text = aa.Field<String>("PracStr_text"),
								TypKal_text = aa.Field<String>("TypKal_text"),
								Smena = aa.Field<Nullable<short>>("Smena"),
								DatumNastupu = aa.Field<DateTime>("DatumNastupu"),
								ZkDoba = aa.Field<Nullable<DateTime>>("ZkDoba"),
								DobaUvazku_text = aa.Field<String>("DobaUvazku_text"),
								IdPracmist = aa.Field<Nullable<int>>("IdPracmist") ?? 0,
							});
						temp.Pomery = new List<PracPom>();
						if (pomeryLinq != null)
						{
							temp.Pomery.AddRange(pomeryLinq);
						}

						temp.TrvaleBydliste = zam.TrvaleBydliste;
						temp.PrechodneBydliste = zam.PrechodneBydliste;
						temp.RodinStav_text = zam.RodinStav_text;
						temp.KmenStr_text = zam.KmenStr_text;
						temp.ZP_text = zam.ZP_text;

						// The first matching contact value of the given kind, or "" when the
						// person has none. If there are duplicates, only the first row in table
						// order counts. The next four lines apply the same rule.
						temp.EmailVyplListek = dt1.AsEnumerable().Where(aa => aa.Field<String>("Specifikace") == "E-mail výpl.lístek" && aa.Field<decimal>("OsCislo") == temp.OsCislo).Select(a => a.Field<String>("Hodnota")).DefaultIfEmpty("").FirstOrDefault().ToString();
						temp.EmailDoPrace = dt1.AsEnumerable().Where(aa => aa.Field<String>("Specifikace") == "E-mail do práce" && aa.Field<decimal>("OsCislo") == temp.OsCislo).Select(a => a.Field<String>("Hodnota")).DefaultIfEmpty("").FirstOrDefault().ToString();
						temp.MobilDoPrace = dt1.AsEnumerable().Where(aa => aa.Field<String>("Specifikace") == "Mobil do práce" && aa.Field<decimal>("OsCislo") == temp.OsCislo).Select(a => a.Field<String>("Hodnota")).DefaultIfEmpty("").FirstOrDefault().ToString();
						temp.NalehavyPripad = dt1.AsEnumerable().Where(aa => aa.Field<String>("Specifikace") == "Naléhavý případ" && aa.Field<decimal>("OsCislo") == temp.OsCislo).Select(a => a.Field<String>("Hodnota")).DefaultIfEmpty("").FirstOrDefault().ToString();
						temp.TelefonDoPrace = dt1.AsEnumerable().Where(aa => aa.Field<String>("Specifikace") == "Telefon do práce" && aa.Field<decimal>("OsCislo") == temp.OsCislo).Select(a => a.Field<String>("Hodnota")).DefaultIfEmpty("").FirstOrDefault().ToString();


						// Uses the name columns filled earlier, not the raw codes. SafeTrim is
						// applied to each field.
						var jazykyLinq = jaz.AsEnumerable().Where(aa => aa.Field<decimal>("OsCislo") == temp.OsCislo)
							.Select(aa => new Jazyky {
								Jazyk = aa.Field<String>("jazyk_text").SafeTrim(),
								Stupen = aa.Field<String>("stupen_text").SafeTrim(),
								DruhZkousky = aa.Field<String>("DruhZkousky").SafeTrim()
							});
						if (jazykyLinq != null) { temp.Jazyky = jazykyLinq.ToList(); }


						//upresnim stupen a obor
						var vzdelaniLinq = vzdelaniDT.AsEnumerable().Where(aa => aa.Field<decimal>("OsCislo") == temp.OsCislo)
							.Select(aa => new Vzdelani
							{
								OborNazev = aa.Field<String>("OborNazev").SafeTrim(),
								Obor = aa.Field<String>("Obor").SafeTrim(),
								RokUkonc = aa.Field<Nullable<short>>("RokUkonc"),
								Stupen = aa.Field<string>("Stupen"),
								StupenNazev = aa.Field<String>("StupenNazev")
							});
						if (vzdelaniLinq != null) { temp.Vzdelani = vzdelaniLinq.ToList(); }

						var poznamkyLinq = poznamky.AsEnumerable().Where(aa => aa.Field<decimal>("OsCislo") == temp.OsCislo)
							.Select(aa => new Poznamky
							{
								Hlavicka = aa.Field<String>("Hlavicka"),
								Obsah = aa.Field<String>("Obsah")
							});
						if (poznamkyLinq != null) { temp.Poznamky = poznamkyLinq.ToList(); }


						zamOfLetter.zamci.Add(temp);
					}
					employeelistContainer.Add(zamOfLetter);
				}

				// Data holds JSON text. It is serialized again as a string inside the outer
				// response at the end.
				api_Response.Data = new JavaScriptSerializer().Serialize(employeelistContainer);

				api_Response.StatusCode = "200";
			}

			else
			{
				// An empty subordinate list still reports 200, and Data keeps "[]".
				api_Response.StatusCode = "200";
			}

			// Reached only on the success and empty paths, after the response is complete.
			OnOperationContractEnd();
			return new JavaScriptSerializer().Serialize(api_Response);
		}
	}
}
