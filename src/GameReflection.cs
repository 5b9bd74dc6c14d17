namespace SpaceEngineers.HighFPSFix;

using System;
using System.Linq;
using System.Reflection;

// Locating members of the game's assemblies. Everything is found by name and checked for
// presence: a game update that renames something must switch the hook off with a message,
// not crash handlers.
internal static class GameReflection
{
    /// <summary>
    /// DeclaredOnly means members inherited from base types are not found; they must be looked up
    /// on the declaring type.
    /// </summary>
    public const BindingFlags All =
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

    public static Assembly Assembly(string name) =>
        AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
        ?? throw new DetourException($"assembly {name} is not loaded");

    public static Type Type(Assembly assembly, string fullName) =>
        assembly.GetType(fullName, throwOnError: false)
        ?? throw new DetourException($"type {fullName} not found in {assembly.GetName().Name}");

    public static MethodInfo Method(Type type, string name, params Type[] parameters) =>
        type.GetMethods(All).FirstOrDefault(
            method => method.Name == name && method.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameters))
        ?? throw new DetourException($"method {type.FullName}::{name}({string.Join(", ", parameters.Select(p => p.Name))}) not found");

    public static FieldInfo Field(Type type, string name) =>
        type.GetField(name, All) ?? throw new DetourException($"field {type.FullName}::{name} not found");

    public static PropertyInfo Property(Type type, string name) =>
        type.GetProperty(name, All) ?? throw new DetourException($"property {type.FullName}::{name} not found");
}
