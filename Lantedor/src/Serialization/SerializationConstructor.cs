/*
 * Empty class whose private constructor blocks creation from outside it.
 */
namespace Lantedor.Serialization
{
    public class SerializationConstructor
    {
        private SerializationConstructor()
        {
        }
    }
}
