using System;
using System.Collections.Generic;
using System.IO;

internal partial class AssemblyTracker
{
    private static void TrackLocation( string location )
    {
        m_locations.Add(location);
    }

    // Throws when an assembly loaded through OnAssemblyResolve is no longer where it was loaded from.
    public static void VerifyAssemblies()
    {
        foreach (string location in m_locations)
        {
            if (!File.Exists(location))
            {
                throw new NativeLoadException(StatusCode.Missing, "Assembly is no longer where it was loaded from: " + location);
            }
        }
    }

    public static void EnsureLoaded()
    {
        VerifyAssemblies();
    }

    // fields
    static readonly List<string> m_locations = new List<string>();
}
