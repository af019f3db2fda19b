// Stand-in for the HR system's access rights (AlriDor.Prava): roles, their actions and user profiles,
// from the tables role, role_akce, uziv_role, profily, profily_role and uziv_profily.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlriDor.Data;

namespace AlriDor.Prava
{
    public static class PravaAkce
    {
        /// <summary>Smí aktuální uživatel provést akci? Akce jsou v session (GlobalsKeySessions.PravaAkce); bez nich ne.</summary>
        public static bool PristupPovolen(int akce)
        {
            return (SessionInfo.GetVariable(GlobalsKeySessions.PravaAkce.Key) as IEnumerable<int>)?.Contains(akce) == true;
        }

        /// <summary>Výchozí role (role.vychozi = 'a').</summary>
        public static List<string> VychoziRole(string login)
        {
            return DbPomocnik.PrvniSloupec("SELECT nazev FROM role WHERE vychozi = 'a' ORDER BY id_role")
                .Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))
                .ToList();
        }

        /// <summary>Id role podle názvu; neznámá role 0.</summary>
        public static int GetRoleId(string roleName)
        {
            object id = DbPomocnik.Hodnota("SELECT id_role FROM role WHERE nazev = @p0 LIMIT 1", roleName);
            return id == null ? 0 : Convert.ToInt32(id, CultureInfo.InvariantCulture);
        }

        /// <summary>Název role; neznámá role prázdný text.</summary>
        public static string GetRoleName(int roleId)
        {
            return GetNullOrData.GetString(DbPomocnik.Hodnota("SELECT nazev FROM role WHERE id_role = @p0 LIMIT 1", roleId));
        }

        /// <summary>Množina akcí povolených daným rolím.</summary>
        public static HashSet<int> AkceProRole(int[] roleIds)
        {
            if (roleIds == null || roleIds.Length == 0)
                return new HashSet<int>();

            string seznam = string.Join(", ", roleIds.Select((_, i) => "@p" + i.ToString(CultureInfo.InvariantCulture)));
            return new HashSet<int>(DbPomocnik.PrvniSloupec($"SELECT DISTINCT akce FROM role_akce WHERE id_role IN ({seznam})", roleIds.Cast<object>().ToArray())
                .Select(v => Convert.ToInt32(v, CultureInfo.InvariantCulture)));
        }
    }

    public static class UzivProfily
    {
        /// <summary>Id rolí z profilů uživatele.</summary>
        public static IEnumerable<int> UzivRole(string login)
        {
            return DbPomocnik.PrvniSloupec(
                    "SELECT DISTINCT pr.id_role FROM uziv_profily up JOIN profily_role pr ON pr.id_profil = up.id_profil WHERE up.login = @p0",
                    login ?? string.Empty)
                .Select(v => Convert.ToInt32(v, CultureInfo.InvariantCulture))
                .ToList();
        }
    }

    public class KSRoleProvider
    {
        /// <summary>Názvy rolí přidělených uživateli (uziv_role).</summary>
        public string[] GetRolesForUser(string username)
        {
            return DbPomocnik.PrvniSloupec(
                    "SELECT r.nazev FROM uziv_role ur JOIN role r ON r.id_role = ur.id_role WHERE ur.login = @p0 ORDER BY r.id_role",
                    username ?? string.Empty)
                .Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))
                .ToArray();
        }
    }
}
