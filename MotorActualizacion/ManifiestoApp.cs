/*
 * Models the update manifest as JSON: a version plus a list of files, each with a '/'-separated
 * server path, a size and a hash. Parsear turns text into this model, and RutaLocal turns a server
 * path into a local one for joining under the app folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MotorActualizacion;

public class ManifiestoApp
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("archivos")]
    public List<ArchivoManifiesto> Archivos { get; set; } = new();

    /// <summary>
    /// Deserialize returns null only for the JSON literal null, which is rejected here; malformed
    /// or empty text throws JsonException instead.
    /// </summary>
    public static ManifiestoApp Parsear(string json) =>
        JsonSerializer.Deserialize<ManifiestoApp>(json)
        ?? throw new InvalidDataException("El manifiesto está vacío.");
}

public class ArchivoManifiesto
{
    /// <summary>Ruta relativa tal como está en el servidor, separada por '/'.</summary>
    [JsonPropertyName("ruta")]
    public string Ruta { get; set; } = "";

    [JsonPropertyName("tamano")]
    public long Tamano { get; set; }

    [JsonPropertyName("hash")]
    public string Hash { get; set; } = "";

    [JsonIgnore]
    public string RutaLocal => Ruta.Replace('/', Path.DirectorySeparatorChar);
}
