namespace AlriDor.AS.ASClasses
{
    /// <summary>
    /// The information the service keeps cached per session: the row rights (rad_prava), the action
    /// permissions (PravaAkce) and the active deputy (Zastupovany). The token gate loads each entry
    /// only while it is null.
    /// </summary>
    public static class CacheInfo
    {
        /// <summary>Drops the cached entries, so the next request loads them again.</summary>
        public static void Clear()
        {
            SessionInfo.SetVariable(GlobalsKeySessions.rad_prava.Key, null);
            SessionInfo.SetVariable(GlobalsKeySessions.PravaAkce.Key, null);
            SessionInfo.SetVariable(GlobalsKeySessions.Zastupovany.Key, null);
        }
    }
}
