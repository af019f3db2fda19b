/*
 * Converts fixed-format time and date strings to DateTime values and back, finds the next weekday
 * or weekend day, and answers feature and role questions from an embedded XML resource. ToTime
 * validates through IsTime and IsCorrect before parsing, while ToDate parses directly and catches
 * any failure. IsEnabled, FindUsersInRole, IsUserInRole, RoleExists, GetAllRoles and
 * GetUsersInRole each reload UvolneneFunkcionality.xml from the assembly's manifest resources on
 * every call and query its Funkce elements by ID attribute with XPath. FindUsersInRole and
 * IsUserInRole call RoleExists, which loads the resource a second time. In these XML lookups every
 * exception is caught and turned into false or null.
 */
using AlriDor.AS.ASClasses;
using AlriDor.AS.Extensions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.ApplicationServices;
using System.Xml;

namespace AlriDor.AS.Extensions
{
    /// <summary>
    /// The whole class carries the Obsolete attribute, so each use of any member in it raises an
    /// obsolete warning with this message.
    /// </summary>
    [Obsolete("Tuto metodu nevyužívat. UvolneneFunkcionality.xml není ve WCFLib.")]
    public static class Helper
    {
        /// <summary>
        /// Returns the same string for non-null input and an empty string for null, so callers can
        /// concatenate or measure the result without a null check.
        /// </summary>
        public static string StringifyNullable(this string p_s)
        {
            return p_s == null ? "" : p_s;
        }

        /// <summary>
        /// Ověří, zda daný string reprezenetuje čas ve formátu 'hh:mm:ss'.
        /// </summary>
        public static bool IsTime(this string p_s)
        {
            // Calling IsTime as an extension on a null reference is legal, so ToTime relies on
            // this check to reject null input.
            if (p_s == null)
                return false;

            string l_hh, l_mm, l_ss;

            // Only lengths 6 and 8 are accepted. For example, "7:05:00" has 7 characters and is
            // rejected before any parsing.
            switch (p_s.Length)
            {
                case 6:
                    // hhmmss
                    l_hh = p_s.Substring(0, 2);
                    l_mm = p_s.Substring(2, 2);
                    l_ss = p_s.Substring(4, 2);
                    break;
                case 8:
                    // hh:mm:ss
                    if (p_s[2] != ':' || p_s[5] != ':')
                        return false;

                    l_hh = p_s.Substring(0, 2);
                    l_mm = p_s.Substring(3, 2);
                    l_ss = p_s.Substring(6, 2);
                    break;
                default:
                    return false;
            }

            // Each two-character part must parse and fall in its own range. For example,
            // "24:00:00" fails on the hour, and "23:59:60" fails on the seconds.
            return (IsCorrect(l_hh, 0, 23)
                    && IsCorrect(l_mm, 0, 59)
                    && IsCorrect(l_ss, 0, 59));
        }

        /// <summary>
        /// Ověří, zda daný part_of_time je správný.
        /// </summary>
        static bool IsCorrect(string p_part_of_time, int p_min, int p_max)
        {
            int l_i_value;
            // int.TryParse with default styles accepts a leading sign or surrounding whitespace,
            // so a part such as " 5" or "+5" passes as 5 as long as it is in range.
            if (!int.TryParse(p_part_of_time, out l_i_value))
                return false;
            if (l_i_value < p_min)
                return false;
            if (l_i_value > p_max)
                return false;

            return true;
        }

        /// <summary>
        /// Převede string na datetime.
        /// Předpokládá formát "hh:mm:ss" nebo "hhmmss". Časová zóna závisí na systému.
        /// </summary>
        public static DateTime ToTime(this string p_s_time)
        {
            // ověříme daný string
            if (!p_s_time.IsTime())
                return DateTime.MinValue;

            // pevně dané číslo (počet znaků)
            int hh = 0, mm = 0, ss = 0;
            // IsTime has already restricted the length to 6 or 8 and checked each part with the
            // same parsing rules, so one of these branches always runs and the Parse calls cannot
            // fail.
            if (p_s_time.Length == 8)
            {
                hh = Int32.Parse(p_s_time.Substring(0, 2));
                mm = Int32.Parse(p_s_time.Substring(3, 2));
                ss = Int32.Parse(p_s_time.Substring(6, 2));
            }
            else if (p_s_time.Length == 6)
            {
                hh = Int32.Parse(p_s_time.Substring(0, 2));
                mm = Int32.Parse(p_s_time.Substring(2, 2));
                ss = Int32.Parse(p_s_time.Substring(4, 2));
            }

            // Only the time comes from the input. The date is today's local date, so the same
            // string yields different values on different days.
            DateTime today = DateTime.Today;
            return new DateTime(today.Year, today.Month, today.Day, hh, mm, ss);
        }

        /// <summary>
        /// Převede string na DateTime
        /// Předpokládá formát "yyyy-MM-dd HHmmss". Časová zóna závisí na systému.
        /// </summary>
        public static DateTime ToDate(this string p_s_date)
        {
            try
            {
                // The expected layout "yyyy-MM-dd HHmmss" is exactly 17 characters. A null input
                // throws here inside the try and ends in the catch, returning MinValue.
                if (p_s_date.Length != 17)
                    return DateTime.MinValue;

                // The string is split on spaces. Input of length 17 with no space throws an
                // IndexOutOfRangeException on the second element, which the catch turns into
                // MinValue.
                string datum = p_s_date.Split(' ')[0];
                string cas = p_s_date.Split(' ')[1];

                // The date part must split into at least three pieces on '-'. Any further pieces
                // are ignored, and non-numeric pieces make int.Parse throw.
                string[] rok_mesic_den = datum.Split('-');

                string rok = rok_mesic_den[0];
                string mesic = rok_mesic_den[1];
                string den = rok_mesic_den[2];

                string hodina = cas.Substring(0, 2);
                string minuta = cas.Substring(2, 2);
                string vterina = cas.Substring(4, 2);

                int roky = int.Parse(rok);
                int mesice = int.Parse(mesic);
                int dny = int.Parse(den);

                int hodiny = int.Parse(hodina);
                int minuty = int.Parse(minuta);
                int vteriny = int.Parse(vterina);

                // The DateTime constructor throws for out-of-range components such as month 13 or
                // hour 25, which the catch also handles.
                return new DateTime(roky, mesice, dny, hodiny, minuty, vteriny);
            }
            catch (Exception exc)
            {
                // Every parsing failure is written to the event log as a warning naming this
                // method, and the caller only sees DateTime.MinValue.
                EventLogWorker.PutToLog(string.Format("Nastala výjimka v {0} se zprávou {1}", "Extensions.Helper.ToDate", exc.Message), EventLogEntryType.Warning);
                new AsServerException(exc);

                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Vrátí datetime jako string "yyyy-MM-dd HHmmss"
        /// </summary>
        public static string ToCustomString(this DateTime p_d_date)
        {
            // D4 and D2 zero-pad each component. For example, hour 7, minute 5 and second 3 become
            // "070503" after the space.
            return string.Format("{0:D4}-{1:D2}-{2:D2} {3:D2}{4:D2}{5:D2}", p_d_date.Year, p_d_date.Month, p_d_date.Day, p_d_date.Hour, p_d_date.Minute, p_d_date.Second);
        }

        /// <summary>
        /// Vrátí datetime jako string "yyyy-MM-dd HHmmss"
        /// </summary>
        public static string ToCustomString(this DateTime? p_d_date)
        {
            // A null value is formatted as the current local time instead of producing an empty
            // string.
            var d = !p_d_date.HasValue ? DateTime.Now : p_d_date.Value;
            return string.Format("{0:D4}-{1:D2}-{2:D2} {3:D2}{4:D2}{5:D2}", d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second);
        }

        /// <summary>
        /// Vrátí datetime jako string "yyyy-MM-dd" nebo aktuální, pokud je datetime null
        /// </summary>
        public static string ToShortCustomString(this DateTime? p_d_date)
        {
            // Same substitution as above: null becomes today's local date.
            var d = !p_d_date.HasValue ? DateTime.Now : p_d_date.Value;
            return string.Format("{0:D4}-{1:D2}-{2:D2}", d.Year, d.Month, d.Day);
        }

        /// <summary>
        /// Vrátí null nebo string s odstraněnými okrajovými mezerami
        /// </summary>
        public static string NullOrTrimed(this string p_s)
        {
            // Null stays null, unlike StringifyNullable, which maps it to an empty string.
            return (p_s == null) ? null : p_s.Trim();
        }

        public static bool IsNullOrEmptyTrimed(this string p_s)
        {
            // A string made only of whitespace counts as empty.
            return p_s == null || p_s.Trim().Length == 0;
        }

        /// <summary>
        /// Vrátí hodnotu nebo nulu, pokud hodnota chybí
        /// </summary>
        public static short? NullOrTrimed(this short? p_s)
        {
            // Despite the nullable return type, the result is never null. A missing value becomes
            // 0.
            return p_s.GetValueOrDefault();
        }

        /// <summary>
        /// Vrací true pokud je platné pracovní datum
        /// </summary>
        public static bool IsPracovniDen(this DateTime p_date)
        {
            // Only the day of the week is checked. Public holidays are not considered.
            if (p_date.DayOfWeek == DayOfWeek.Saturday || p_date.DayOfWeek == DayOfWeek.Sunday)
                return false;

            return true;
        }

        /// <summary>
        /// Vrací zadané datum, pokud je pracovní den, jinak jde o další v pořadí
        /// </summary>
        public static DateTime NextPracovniDen(this DateTime p_date)
        {
            if (p_date.IsPracovniDen())
                return p_date;

            // Reached only on Saturday or Sunday, so the loop stops at the following Monday.
            // Saturday advances 2 days and Sunday advances 1.
            do
            {
                p_date = p_date.AddDays(1);
            } while (p_date.DayOfWeek != DayOfWeek.Monday);

            return p_date;
        }

        /// <summary>
        /// Vrací zadané datum, pokud je SOBOTA nebo NEDĚLE, jinak jde o další v pořadí
        /// </summary>
        public static DateTime NextNepracovniDen(this DateTime p_date)
        {
            if (!p_date.IsPracovniDen())
                return p_date;

            // Reached only on Monday to Friday, so the loop stops at the next Saturday. Monday
            // advances 5 days and Friday advances 1.
            do
            {
                p_date = p_date.AddDays(1);
            } while (p_date.DayOfWeek != DayOfWeek.Saturday);

            return p_date;
        }

        /// <summary>
        /// Vrací true pokud zákazník má modul z parametru.
        /// </summary>
        /// <param name="modulNotifikaceName"></param>
        /// <returns></returns>
        public static bool HasModul(string modulNotifikaceName)
        {
            // The whole answer comes from Zakaznik.HasModul. This wrapper adds no logic.
            return Zakaznik.HasModul(modulNotifikaceName);
        }

        /// <summary>
        /// Vrátí, zda má aktuální zákazník danou funkcionalitu povolenou.
        /// </summary>
        /// <param name="configIdName"></param>
        /// <returns></returns>
        public static bool IsEnabled(string configIdName)
        {
            try
            {
                // A module that is available and whose "NOTIF_"-prefixed name is active enables
                // the feature immediately. If this fails, the XML check below still runs, so it
                // can enable a feature but never deny one.
                if (SpolecnaCast.modulyKDispozici.Contains(configIdName) && Globals.RAActive("NOTIF_" + configIdName))
                {
                    return true;
                }

                //Předchozí klasická kontrola běžící nad xml souborem
                var l_doc = new XmlDocument();
                // Every manifest resource whose name ends with this file name is loaded, and each
                // Load replaces the previous document, so the last match wins. If none matches,
                // DocumentElement is null, the next XPath call throws, and the catch returns
                // false.
                foreach (var res in Assembly.GetExecutingAssembly().GetManifestResourceNames())
                {
                    if (res.EndsWith("UvolneneFunkcionality.xml"))
                    {
                        using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                        if (resourceStream != null)
                        {
                            l_doc.Load(resourceStream);
                        }
                    }
                }
                XmlNode l_rootNode = l_doc.DocumentElement;

                //pokud neexistuje tato funkcionalita, tak vracíme false
                if (l_rootNode.SelectNodes("//Funkce[@ID='" + configIdName.ToString() + "']").Count == 0)
                    return false;

                //kontrola zda existence zákazníci, kte®í mžou danou funkcionalitu používat v dokumentu Deny
                var l_funkce_zepovolnych_zakazniku = l_rootNode.SelectNodes("//Funkce[@ID='" + configIdName.ToString() + "']/Deny/Zakaznik");
                // Deny is checked before Allow, so a current customer listed under Deny is refused
                // even if also listed under Allow.
                if (l_funkce_zepovolnych_zakazniku.Count != 0)
                {
                    // Each listed customer name is trimmed and passed to Zakaznik.IsCurrent. The
                    // query is evaluated lazily by the Any call below.
                    var result_deny_zepovolnych_zakazniku = from XmlNode zakaznik in l_funkce_zepovolnych_zakazniku
                                                           select (Zakaznik.IsCurrent(zakaznik.InnerText.Trim()));

                    if (result_deny_zepovolnych_zakazniku.Any(result => result == true))
                    {
                        return false;
                    }
                }

                // The default value is overwritten on both branches below.
                bool IsEnabledInUvolneneFunkcionality = false; ;

                //kontrola zda existence zákazníci, kte®í mžou danou funkcionalitu používat v dokumentu Allow
                var l_funkcevse_zepovolnych_zakazniku = l_rootNode.SelectNodes("//Funkce[@ID='" + configIdName.ToString() + "']/Allow/Zakaznik");
                if (l_funkcevse_zepovolnych_zakazniku.Count != 0)
                {
                    var result_allow_zepovolnych_zakazniku = from XmlNode zakaznik in l_funkcevse_zepovolnych_zakazniku
                                                            select (Zakaznik.IsCurrent(zakaznik.InnerText.Trim()));

                    // With a non-empty Allow list, only a current customer named in it enables the
                    // feature. If the Allow list is absent or empty, the else branch enables it
                    // for everyone not denied.
                    IsEnabledInUvolneneFunkcionality = result_allow_zepovolnych_zakazniku.Any(result => result == true);
                }
                else //pokud neexistuje tak všemi povolena
                { IsEnabledInUvolneneFunkcionality = true; }

                return IsEnabledInUvolneneFunkcionality;
            }
            catch (Exception exception)
            {
                // Any failure, including a missing resource or a null configIdName, disables the
                // feature.
                new AsServerException(exception);
                return false;
            }
        }


        // Role
        //Vrátí seznam zákazníků v dané roli, jejichž jméno obsahuje zadané uživatelské jméno
        public static string[] FindUsersInRole(string role, string username)
        {
            // The list is filled only on the success path and returned as an array.
            List<string> _list = new List<string>();
            try
            {
                // Loads the resource with the same last-match-wins loop as IsEnabled.
                XmlDocument l_doc = new XmlDocument();
                foreach (var res in Assembly.GetExecutingAssembly().GetManifestResourceNames())
                {
                    if (res.EndsWith("UvolneneFunkcionality.xml"))
                    {
                        using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                        if (resourceStream != null)
                            l_doc.Load(resourceStream);
                    }
                }
                XmlNode l_rootNode = l_doc.DocumentElement;


                //pokud roli nenalezne, musí vrátit null, nelze hledat dál
                if (RoleExists(role) == false)
                {
                    // Null signals an unknown role, which is distinct from the empty array
                    // returned for a known role with no customers.
                    return null;
                }

                //kontrola zda existence daného zákaznika v dané roli
                var l_funkcevse_zakazniku = l_rootNode.SelectNodes("//Funkce[@ID='" + role + "']/Zakaznik");
                // Here customers are direct Zakaznik children of Funkce, not the Allow or Deny
                // children that IsEnabled reads.
                if (l_funkcevse_zakazniku.Count == 0)
                {
                    return new string[] { };
                }
                else
                {
                    // The match is a case-insensitive substring test. For example, username "ab"
                    // matches an entry "XABY". The trimmed original text of each match is
                    // returned, in document order.
                    _list.AddRange((from XmlNode zakaznik in l_funkcevse_zakazniku
                                    let result = zakaznik.InnerText.Trim().ToUpper().Contains(username.ToUpper().Trim())
                                    where result
                                    select zakaznik.InnerText.Trim()));
                    return _list.ToArray();
                }
            }
            catch (Exception exception)
            {
                new AsServerException(exception);
                // A null username throws inside the query, so it returns null just like an unknown
                // role.
                return null;
            }
        }



        //Vraci true pokud je uzivatel v roli
        //Pokud role neexistuje, vraci false!
        public static bool IsUserInRole(string username, string rolename)
        {
            try
            {
                XmlDocument l_doc = new XmlDocument();
                foreach (var res in Assembly.GetExecutingAssembly().GetManifestResourceNames())
                {
                    if (res.EndsWith("UvolneneFunkcionality.xml"))
                    {
                        using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                        if (resourceStream != null)
                            l_doc.Load(resourceStream);
                    }
                }
                XmlNode l_rootNode = l_doc.DocumentElement;

                //pokud role neexistuje, pak nesmí dát true
                if (RoleExists(rolename) == false)
                {
                    // An unknown role never grants membership.
                    return false;
                }

                //kontrola existence daného zákazníka v dané roli
                var l_funkcevse_zakazniku = l_rootNode.SelectNodes("//Funkce[@ID='" + rolename + "']/Zakaznik");
                if (l_funkcevse_zakazniku.Count == 0)
                {
                    // A role that exists but lists no Zakaznik children admits every user.
                    return true;
                }

                // Unlike FindUsersInRole, this requires the whole trimmed name to be equal,
                // ignoring case only.
                var result_uzivatel_v_roli = from XmlNode zakaznik in l_funkcevse_zakazniku
                                                       select
                                                           (zakaznik.InnerText.Trim().ToUpper() ==
                                                            username.ToUpper().Trim());

                return result_uzivatel_v_roli.Any(result => result == true);
            }
            catch (Exception exception)
            {
                new AsServerException(exception);
                // Errors, including a null username, deny membership.
                return false;
            }
        }

        //Pro danou roli vrati true pokud existuje
        public static bool RoleExists(string role)
        {
            try
            {
                XmlDocument l_doc = new XmlDocument();
                foreach (var res in Assembly.GetExecutingAssembly().GetManifestResourceNames())
                {
                    if (res.EndsWith("UvolneneFunkcionality.xml"))
                    {
                        using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                        if (resourceStream != null)
                            l_doc.Load(resourceStream);
                    }
                }
                // A missing resource leaves this null, and the SelectNodes call below then throws,
                // which makes the method return false.
                XmlNode l_rootNode = l_doc.DocumentElement;

                //pokud neexistuje tato role
                if (l_rootNode.SelectNodes("//Funkce[@ID='" + role + "']") == null || l_rootNode.SelectNodes("//Funkce[@ID='" + role + "']").Count == 0)
                    return false;
                else
                    return true;



            }
            catch (Exception exception)
            {
                new AsServerException(exception);
                // False therefore means either that no Funkce element has this ID or that the
                // resource could not be read.
                return false;
            }
        }

        // Vrací pole všech rolí
        //(1D array)
        public static string[] GetAllRoles()
        {
            try
            {
                XmlDocument l_doc = new XmlDocument();
                foreach (var res in Assembly.GetExecutingAssembly().GetManifestResourceNames())
                {
                    if (res.EndsWith("UvolneneFunkcionality.xml"))
                    {
                        using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                        if (resourceStream != null)
                            l_doc.Load(resourceStream);
                    }
                }

                // The query searches the whole document, so Funkce elements at any depth are
                // returned in document order. Duplicate IDs are kept.
                XmlNodeList xmlNodeList = l_doc.DocumentElement.SelectNodes("//Funkce");

                if (xmlNodeList.Count == 0)
                {
                    // No roles at all yields null rather than an empty array.
                    return null;
                }
                else
                {
                    var l_resultRole = new string[xmlNodeList.Count];
                    int x = 0;
                    foreach (XmlNode xmlResultNode in xmlNodeList)
                    {
                        // A Funkce element without an ID attribute makes Attributes["ID"] null,
                        // and the resulting exception makes the whole method return null.
                        l_resultRole[x++] = xmlResultNode.Attributes["ID"].Value;
                    }

                    return l_resultRole;
                }


            }
            catch (Exception exception)
            {
                new AsServerException(exception);
                return null;
            }
        }


        // Vrací seznam zákazníků v dané roli
        //(1D array)
        public static string[] GetUsersInRole(string rolename)
        {
            var _list = new List<string>();
            try
            {
                XmlDocument l_doc = new XmlDocument();
                // Same resource selection as the other methods, written with Where. The last
                // matching resource still wins.
                foreach (var res in Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(resource => resource.EndsWith("UvolneneFunkcionality.xml")))
                {
                    using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                    if (resourceStream != null)
                        l_doc.Load(resourceStream);
                }

                XmlNode l_rootNode = l_doc.DocumentElement;

                //kontrola zda existence daného zákaznika v dané roli
                var l_funkcevse_zakazniku = l_rootNode.SelectNodes("//Funkce[@ID='" + rolename + "']/Zakaznik");
                // Unlike FindUsersInRole, an unknown role is not distinguished here: it also
                // yields an empty array.
                if (l_funkcevse_zakazniku.Count == 0)
                {
                    return new string[] { };
                }
                else
                {
                    foreach (XmlNode xmlNode in l_funkcevse_zakazniku)
                    {
                        // Entries are trimmed but their case is kept, in document order.
                        _list.Add(xmlNode.InnerText.Trim());
                    }
                    return _list.ToArray();
                }
            }
            catch (Exception exception)
            {
                new AsServerException(exception);
                // Null is returned only on failure, for example when the resource is missing.
                return null;
            }
        }



    }
}
