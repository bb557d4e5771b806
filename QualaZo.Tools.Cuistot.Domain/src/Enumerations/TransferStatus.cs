/*
 * Lists the states of one package download.
 */
namespace QualaZo.Tools.Cuistot.Domain.Enumerations
{
    public enum TransferStatus
    {
        Pending,
        Active,
        Succeeded,
        Failed,
        Bypassed,
        Success = Succeeded,
        Successful = Succeeded
    }
}
