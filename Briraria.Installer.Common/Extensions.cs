/*
 * Small helpers for converting strings and for filtering or looking up packages by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Briraria.Installer.Common.Abstraction;

namespace Briraria.Installer.Common;

public static class Extensions
{
    public static DirectoryInfo? ToDirectoryInfo(this string? folder)
    {
        // Null and empty input both give null rather than a DirectoryInfo.
        if (string.IsNullOrEmpty(folder))
            return null;
        
        return new DirectoryInfo(folder);
    }

    public static string ThrowIfNullOrEmpty(this string? value, string message)
    {
        if (string.IsNullOrEmpty(value))
            throw new ArgumentException(message);
        
        return value;
    }

    public static IEnumerable<T> NotNull<T>(this IEnumerable<T?> items)
    {
        // OfType also drops nulls, and it narrows the element type from T? to T.
        return items.Where(item => item is not null).OfType<T>();
    }
    
    public static T? TryGetById<T>(this IEnumerable<T> items, string id) where T : IPackage
    {
        // Ids are compared case-insensitively and the first match wins, so "MyApp" finds "myapp";
        // if nothing matches, the result is default.
        return items.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    }

    public static T GetById<T>(this IEnumerable<T> items, string id) where T : IPackage
    {
        var p = items.TryGetById(id);
        // Unlike TryGetById, this throws when the id is not found.
        if (p is null)
            throw new Exception("No package with id " + id + " found.");

        return p;
    }
}
