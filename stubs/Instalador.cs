// Stand-in for the game's installer, ValmeTro-Instalador.exe: installs the data file that Baixador
// downloads beside it by copying it into a ValmeTro folder under the local application data.
// Any failure ends it with an unhandled exception, so the exit code is not 0.
using System;
using System.IO;

internal static class Instalador
{
    private static void Main()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValmeTro");
        Directory.CreateDirectory(folder);
        File.Copy("ValmeTro-Instalador-1.bin", Path.Combine(folder, "ValmeTro-Instalador-1.bin"), true);
    }
}
