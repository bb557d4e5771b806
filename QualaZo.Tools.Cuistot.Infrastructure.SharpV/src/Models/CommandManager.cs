/*
 * Converts a reply string to T using its TypeDescriptor converter. Any failure returns default(T),
 * so ConvertReply<int>("abc") gives 0.
 */
using System;
using System.ComponentModel;

namespace QualaZo.Tools.Cuistot.Infrastructure.SharpV.Models;

public static class CommandManager
{
    public static T ConvertReply<T>(string input)
    {
        var _typeConverter = TypeDescriptor.GetConverter(typeof(T));
        try
        {
            var result = _typeConverter.ConvertFromString(input);
            return (T) result;
        }
        catch (Exception)
        {
            return default(T);
        }
    }
}
