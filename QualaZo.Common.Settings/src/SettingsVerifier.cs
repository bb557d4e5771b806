/*
 * Checks setting types and live object graphs by reflection and throws an exception at the first
 * broken rule. AssertObjectSize walks an object through array elements and all instance fields,
 * comparing each struct's managed size with a limit. The two type checks walk member types
 * recursively with a visited set, so self-referencing types end. One requires setting members of
 * classes to be readonly. The other forbids setting members of class type anywhere below a struct.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using QualaZo.Common.Utilities.Reflection;

namespace QualaZo.Common.Settings
{
    public class SettingsVerifier
    {
        /// <summary>
        /// Asserts whether an object is smaller than the given size limit.
        /// </summary>
        public static void AssertObjectSize(object obj, int sizeLimit)
        {
            // Null values, and values that are neither a class nor a struct, end the walk without
            // error.
            if (obj == null)
                return;
            var type = obj.GetType();
            if (type.IsArray)
            {
                Array arrayObj = (Array)obj;
                for (int i = 0; i < arrayObj.Length; i++ )
                {
                    // Each element is checked in turn; the array itself has no size check.
                    AssertObjectSize(arrayObj.GetValue(i), sizeLimit);
                }
                return;
            }
            if (!ReflectionUtilities.IsStructOrClass(type))
                return;
            if (ReflectionUtilities.IsAStruct(type))
            {
                // Only structs are measured, by their type. Classes are not measured, but their
                // fields are still walked.
                var managedSize = QualaZo.Common.Utilities.Reflection.ReflectionUtilities.GetManagedSize(type);
                if (managedSize > sizeLimit)
                    throw new Exception(string.Format("Type {0} size {1} exceeds size limit {2}.", type, managedSize, sizeLimit));
            }
            // Every instance field is followed, with or without a setting attribute; properties
            // are not.
            foreach (var memberinfo in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                AssertObjectSize(memberinfo.GetValue(obj), sizeLimit);
            }
        }
        
        /// <summary>
        /// Asserts that all non-primitive, marked as setting, type members are readonly.
        /// Readonly members can be copied efficiently by copying the wrapper structure.
        /// </summary>
        public static void AssertAllMembersAreReadonly(Type type)
        {
            AssertAllMembersAreReadonly(type, new HashSet<Type>());
        }

        private static void AssertAllMembersAreReadonly(Type type, HashSet<Type> visited)
        {
            // A type already seen is skipped, which stops recursion on types that refer to
            // themselves.
            if (!visited.Add(type))
                return;
            if (type.IsArray)
            {
                Type elementType = type.GetElementType();
                if (elementType == null)
                    return;
                AssertAllMembersAreReadonly(elementType, visited);
                return;
            }
            if (!ReflectionUtilities.IsStructOrClass(type))
                return;
            // Only class members must be readonly. Struct members are not checked, but their types
            // are still walked.
            bool isClass = ReflectionUtilities.IsAClass(type);
            foreach (var memberinfo in type.GetMemberInfos(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (ReflectionUtilities.GetSettingAttribute(memberinfo) != null)
                {
                    if (isClass)
                    {
                        if (!memberinfo.IsReadonly())
                            throw new Exception(string.Format("Type {0} has field/property {1} that is not readonly and that can be dangerously modified in runtime.", type.Name, memberinfo.Name));
                    }
                    // Recursion follows only members that have a setting attribute.
                    AssertAllMembersAreReadonly(memberinfo.GetFieldOrPropertyType(), visited);
                }
            }
        }
        
        /// <summary>
        /// Asserts under all paths of type that no value object contains a reference type member.
        /// Value object reference members can be copied efficiently by copying the wrapper structure.
        /// </summary>
        public static void AssertValueObjectsDoNotContainReferenceObjects(Type type)
        {
            AssertValueObjectsDoNotContainReferenceObjects(type, null);
        }

        // Traverses whole object graph of the type to assert that no object graph contains ref. objects
        private static void AssertValueObjectsDoNotContainReferenceObjects(Type type, Type parentTypeThatIsValueObject)
        {
            // Each call from the public method starts a fresh visited set.
            AssertValueObjectsDoNotContainReferenceObjects(type, parentTypeThatIsValueObject, new HashSet<Tuple<Type, Type>>());
        }

        private static void AssertValueObjectsDoNotContainReferenceObjects(Type type, Type parentTypeThatIsValueObject, HashSet<Tuple<Type, Type>> visited)
        {
            // Visited is keyed on the pair of type and enclosing struct, so a class reached both
            // outside and inside a struct is checked in both contexts.
            if (!visited.Add(Tuple.Create(type, parentTypeThatIsValueObject)))
                return;
            if (type.IsArray)
            {
                Type elementType = type.GetElementType();
                if (elementType == null)
                    return;
                AssertValueObjectsDoNotContainReferenceObjects(elementType, parentTypeThatIsValueObject, visited);
                return;
            }
            if (!ReflectionUtilities.IsStructOrClass(type))
                return;
            // The outermost struct becomes the enclosing struct and stays so for everything below
            // it, including inner structs.
            if (parentTypeThatIsValueObject == null && ReflectionUtilities.IsAStruct(type))
                parentTypeThatIsValueObject = type;
            foreach (var memberinfo in type.GetMemberInfos(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (parentTypeThatIsValueObject != null)
                {
                    // Only a setting member of class type is an error. Other class-typed members
                    // are still walked below.
                    if (ReflectionUtilities.GetSettingAttribute(memberinfo) != null && ReflectionUtilities.IsAClass(memberinfo.GetFieldOrPropertyType()))
                    {
                        throw new Exception(string.Format("Type {0} has field/property {1} that is a class and that can be shared dangerously when copying aggregating type {2}.", type.Name, memberinfo.Name, parentTypeThatIsValueObject.Name));
                    }
                }

                // Every member's type is walked, with or without a setting attribute, carrying the
                // enclosing struct down.
                AssertValueObjectsDoNotContainReferenceObjects(memberinfo.GetFieldOrPropertyType(), parentTypeThatIsValueObject, visited);
            }
        }
    }
}
