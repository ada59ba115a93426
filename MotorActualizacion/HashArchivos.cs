using System;
using System.IO;
using System.Security.Cryptography;

namespace MotorActualizacion;

public static class HashArchivos
{
    /// <summary>SHA-256 del archivo en hexadecimal; se lee como stream porque hay archivos grandes.</summary>
    public static string CalcularSha256(string ruta)
    {
        using var stream = File.OpenRead(ruta);
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
}
