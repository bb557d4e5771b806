namespace Lantedor.Interop.PInvoke
{
    #region Enums and structures


    #endregion
}
