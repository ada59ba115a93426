using System;
using System.Linq;

namespace MotorActualizacion;

public static class UrlsActualizador
{
    public static string UrlManifiesto(string contenedor) => $"{contenedor}/manifiesto.json";

    // Each segment is escaped on its own so the '/' between folders stays a path separator.
    public static string UrlArchivo(string contenedor, string version, string ruta) =>
        $"{contenedor}/{version}/{string.Join("/", ruta.Split('/').Select(Uri.EscapeDataString))}";
}
