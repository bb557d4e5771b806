namespace Lantedor.Interop.PInvoke
{
}
