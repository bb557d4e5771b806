namespace QualaZo.Tools.Cuistot.Application.Windows.Enumerations
{
    /// <summary>
    /// "Icacls Command" enumeration.
    /// </summary>
    public enum Command
    {
        /// <summary>
        /// "GrantRightsAdd" rights.
        /// </summary>
        GrantRightsAdd,

        /// <summary>
        /// "GrantRightsReplace" rights.
        /// </summary>
        GrantRightsReplace,

        /// <summary>
        /// "Deny" rights.
        /// </summary>
        Deny,

        /// <summary>
        /// "RemoveGrantedRights" rights.
        /// </summary>
        RemoveGrantedRights,

        /// <summary>
        /// "RemoveDeniedRights" rights.
        /// </summary>
        RemoveDeniedRights,

        /// <summary>
        /// "EnableInheritance" rights.
        /// </summary>
        EnableInheritance,

        /// <summary>
        /// "DisableInheritance" rights.
        /// </summary>
        DisableInheritance,

        /// <summary>
        /// "RemoveAllInheritedAces" rights.
        /// </summary>
        RemoveAllInheritedAces,

        /// <summary>
        /// "Setintegritylevel" rights.
        /// </summary>
        Setintegritylevel
    }
}
