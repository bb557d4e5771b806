/*
 * Declares a class with no state whose only constructor does nothing.
 */
namespace Lantedor.IntelMediaSdk.Bridges
{
  public class IntelMediaSdkExceptionTranslator
  {
    public IntelMediaSdkExceptionTranslator()
    {
    }
  }
}
