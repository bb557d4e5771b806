/*
 * Maps the types of this process to the type names written in a stream and back. The default
 * binder writes types under their own assembly and full names.
 */
using Lantedor.Reflection;

namespace Lantedor.Serialization
{
    public class TypeBinder
    {
        public static readonly TypeBinder Default = new TypeBinder();

        public virtual TypeDefinition BindToExternalType(TypeDefinition localType)
        {
            return localType;
        }

        public virtual TypeDefinition BindToLocalType(TypeDefinition externalType)
        {
            return externalType;
        }
    }
}
