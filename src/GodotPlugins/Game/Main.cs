/*
 * Exported entry point the native host calls to set up the managed side of a game. It points the
 * binding assembly's native imports at the given library handle, sets up native function pointers,
 * fills the managed callback table and registers this assembly's scripts. It returns False, after
 * printing the exception, on any failure.
 */
using System;
using System.Runtime.InteropServices;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;

namespace GodotPlugins.Game;

internal static class Main
{
    [UnmanagedCallersOnly(EntryPoint = "godotsharp_game_main_init")]
    private static godot_bool InitializeFromGameProject(nint godotDllHandle, nint outManagedCallbacks, nint unmanagedCallbacks, int unmanagedCallbacksSize)
    {
        try
        {
            DllImportResolver dllImportResolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;
            NativeLibrary.SetDllImportResolver(typeof(GodotObject).Assembly, dllImportResolver);

            NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);
            ManagedCallbacks.Create(outManagedCallbacks);

            ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);
            return godot_bool.True;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            // Exceptions must not escape an UnmanagedCallersOnly method, so every failure becomes
            // False here.
            return godot_bool.False;
        }
    }
}
