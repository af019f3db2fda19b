// Stand-in for the HR system's Active Directory query error (AlriDor.AD.ADQueryException).
using System;

namespace AlriDor.AD
{
    public class ADQueryException : Exception
    {
        public ADQueryException(string message)
            : base(message)
        {
        }
    }
}
