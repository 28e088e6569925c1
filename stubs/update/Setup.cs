// Substituto do instalador do DorleRel (DorleRel-Setup.exe), servido por stubs/update: os scripts o compilam
// com o mcs do Mono. Não instala nada: só registra que foi iniciado, em DorleRel-Setup.log na pasta temporária.
using System;
using System.IO;

internal static class Setup
{
    private static void Main() =>
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "DorleRel-Setup.log"), DateTime.Now.ToString("s") + " instalador iniciado\n");
}
