// Stand-in for the HR system's input checks (AlriDor.Security.InputChecker).
using System;
using AlriDor.Exceptions;

namespace AlriDor.Security
{
    public static class InputChecker
    {
        /// <summary>
        /// Kontrola přihlašovacího vstupu: kind "login" se ořízne a smí mít nejvýš 128 znaků, heslo
        /// nejvýš 256; řídicí znaky nejsou dovoleny. null je prázdný text.
        /// </summary>
        public static string Heslo(string value, string kind)
        {
            string text = value ?? string.Empty;
            bool login = string.Equals(kind, "login", StringComparison.OrdinalIgnoreCase);
            if (login)
                text = text.Trim();

            if (text.Length > (login ? 128 : 256))
                throw new LoginException("[%Neplatné přihlašovací údaje.%]");
            foreach (char c in text)
            {
                if (char.IsControl(c))
                    throw new LoginException("[%Neplatné přihlašovací údaje.%]");
            }
            return text;
        }
    }
}
