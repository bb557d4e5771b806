/*
 * Tags a class with a numeric message Id; one per class, not inherited.
 */
namespace Lantedor.Updater.Shared.Messaging
{
    using System;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class MessageTypeAttribute : Attribute
    {
        public uint Id { get; set; }
    }
}
