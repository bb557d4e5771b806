/*
 * Lists the states of an upload, including unknown and canceled.
 */
namespace QualaZo.Tools.Cuistot.Domain.Enumerations
{
    public enum UploadStatus
    {
        Unknown,
        Pending,
        Started,
        Succeeded,
        Failed,
        Canceled
    }
}
