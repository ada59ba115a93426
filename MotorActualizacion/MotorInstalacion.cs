/*
 * Installs or updates an app folder and keeps its Windows registry entries. The update sequence
 * the tests follow has a fixed order. It clears leftover .old files, reads the previously applied
 * manifest, moves staged files into place, deletes files that only the old manifest listed, and
 * then saves the new manifest. The old manifest must be read before GuardarManifiestoAplicado
 * overwrites it. Separate steps create shortcuts, register a per-user uninstall entry, find an
 * existing install through that entry or through Inno Setup entries, and remove the Inno
 * leftovers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace MotorActualizacion;

/// <summary>
/// Pasos de la instalación sobre disco y registro. Lo que no necesita detener la instalación se
/// informa por <c>log</c> en lugar de lanzar.
/// </summary>
public static class MotorInstalacion
{
    private const string NombreExe = "DataObra.exe";
    private const string NombreManifiesto = "manifiesto.json";
    private const string NombreAcceso = "DataObra+IA.lnk";
    private const string RutaUninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// RegistrarDesinstalador writes this key, ResolverCarpetaInstalacionExistente reads it, and
    /// its HKCU path is also embedded in the uninstall command line.
    /// </summary>
    private const string ClaveDesinstalador = RutaUninstall + @"\DataObra";

    // A sibling folder stays on the same volume as the app, so applying is a move, not a copy.
    public static string RutaStaging(string carpetaApp) => carpetaApp + ".staging";

    /// <summary>
    /// Searches subfolders too. A .old file that is still locked stays and is retried on a later
    /// run; a missing carpetaApp makes GetFiles throw.
    /// </summary>
    public static void LimpiarResiduosOld(string carpetaApp, Action<string> log)
    {
        foreach (var viejo in Directory.GetFiles(carpetaApp, "*.old", SearchOption.AllDirectories))
        {
            try { File.Delete(viejo); }
            catch (Exception ex) { log($"No se pudo borrar {viejo} (¿en uso?): {ex.Message}"); }
        }
    }

    /// <summary>
    /// Returns null when the manifest is absent or unreadable, and BorrarObsoletos treats null as
    /// having no previous file list.
    /// </summary>
    public static ManifiestoApp? LeerManifiestoAplicado(string carpetaApp, Action<string> log)
    {
        var ruta = Path.Combine(carpetaApp, NombreManifiesto);
        if (!File.Exists(ruta)) return null;
        try { return ManifiestoApp.Parsear(File.ReadAllText(ruta)); }
        catch (Exception ex)
        {
            log($"Manifiesto aplicado ilegible, se ignora: {ex.Message}");
            return null;
        }
    }

    public static void GuardarManifiestoAplicado(string carpetaApp, string json) =>
        File.WriteAllText(Path.Combine(carpetaApp, NombreManifiesto), json);

    /// <summary>
    /// Moves each staged file to the same relative path under carpetaApp, creating folders, and
    /// returns the count moved. Emptied staging folders stay behind.
    /// </summary>
    public static int AplicarStaging(string staging, string carpetaApp, Action<string> log)
    {
        int movidos = 0;
        foreach (var origen in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
        {
            // Drops the staging prefix and the leading separator; a remainder such as
            // "\runtimes\a.dll" would be rooted, and Path.Combine would then ignore carpetaApp.
            var relativa = origen.Substring(staging.Length).TrimStart(Path.DirectorySeparatorChar);
            var destino = Path.Combine(carpetaApp, relativa);
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            if (File.Exists(destino))
            {
                try { File.Delete(destino); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Windows lets a file in use be renamed though not deleted; the .old is removed
                    // by LimpiarResiduosOld on a later run.
                    var viejo = destino + ".old";
                    // File.Move without overwrite fails if the target exists, so an earlier .old
                    // is removed first.
                    if (File.Exists(viejo)) File.Delete(viejo);
                    File.Move(destino, viejo);
                    log($"{relativa} está en uso: se renombró a .old.");
                }
            }
            File.Move(origen, destino);
            movidos++;
        }
        return movidos;
    }

    /// <summary>
    /// Deletes files listed by anterior but not by manifiesto and counts only the files actually
    /// removed. Paths compare case-insensitively, so "Sub/Quitado.dll" and "SUB/quitado.dll" are
    /// the same file, which is kept. Files already missing are skipped without counting.
    /// </summary>
    public static int BorrarObsoletos(ManifiestoApp? anterior, ManifiestoApp manifiesto, string carpetaApp,
        Action<string> log)
    {
        if (anterior == null) return 0;
        var vigentes = new HashSet<string>(manifiesto.Archivos.Select(a => a.Ruta), StringComparer.OrdinalIgnoreCase);
        int borrados = 0;
        foreach (var archivo in anterior.Archivos.Where(a => !vigentes.Contains(a.Ruta)))
        {
            var ruta = Path.Combine(carpetaApp, archivo.RutaLocal);
            try
            {
                if (!File.Exists(ruta)) continue;
                File.Delete(ruta);
                borrados++;
            }
            catch (Exception ex) { log($"No se pudo borrar el obsoleto {archivo.Ruta}: {ex.Message}"); }
        }
        return borrados;
    }

    /// <summary>
    /// Desktop first, Start menu Programs second; RegistrarDesinstalador depends on this order
    /// through indexes 0 and 1.
    /// </summary>
    private static string[] RutasAccesosDirectos() => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), NombreAcceso),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), NombreAcceso),
    };

    /// <summary>
    /// Uses the WScript.Shell COM object late-bound through dynamic. Any failure is logged and
    /// stops the remaining shortcuts.
    /// </summary>
    public static void CrearAccesosDirectos(string carpetaApp, Action<string> log)
    {
        try
        {
            var tipo = Type.GetTypeFromProgID("WScript.Shell")
                ?? throw new PlatformNotSupportedException("Windows Script Host no está disponible.");
            dynamic shell = Activator.CreateInstance(tipo)!;
            foreach (var ruta in RutasAccesosDirectos())
            {
                var acceso = shell.CreateShortcut(ruta);
                acceso.TargetPath = Path.Combine(carpetaApp, NombreExe);
                acceso.WorkingDirectory = carpetaApp;
                acceso.Save();
                log($"Acceso directo creado: {ruta}");
            }
        }
        catch (Exception ex) { log($"No se pudieron crear los accesos directos: {ex.Message}"); }
    }

    /// <summary>
    /// CreateSubKey also opens an existing key, so re-registering overwrites the values with the
    /// new version.
    /// </summary>
    public static void RegistrarDesinstalador(string carpetaApp, string version, Action<string> log)
    {
        try
        {
            var accesos = RutasAccesosDirectos();
            using var clave = Registry.CurrentUser.CreateSubKey(ClaveDesinstalador)!;
            clave.SetValue("DisplayName", "DataObra+IA");
            clave.SetValue("DisplayVersion", version);
            clave.SetValue("Publisher", "DataObra");
            clave.SetValue("InstallLocation", carpetaApp);
            clave.SetValue("DisplayIcon", Path.Combine(carpetaApp, NombreExe));
            clave.SetValue("NoModify", 1, RegistryValueKind.DWord);
            clave.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // One cmd.exe line, so uninstalling needs no program left inside the folder it removes.
            clave.SetValue("UninstallString",
                $"cmd.exe /c rmdir /s /q \"{carpetaApp}\" & del /f /q \"{accesos[0]}\" \"{accesos[1]}\"" +
                $" & reg delete \"HKCU\\{ClaveDesinstalador}\" /f");
            log($"Desinstalador registrado (versión {version}).");
        }
        catch (Exception ex) { log($"No se pudo registrar el desinstalador: {ex.Message}"); }
    }

    /// <summary>
    /// Checks its own uninstall key first and then the Inno entries, current user before machine.
    /// It returns the first folder that holds DataObra.exe. A registry error ends the search and
    /// yields null.
    /// </summary>
    public static string? ResolverCarpetaInstalacionExistente(Action<string> log)
    {
        try
        {
            using (var clave = Registry.CurrentUser.OpenSubKey(ClaveDesinstalador))
            {
                var carpeta = clave?.GetValue("InstallLocation") as string;
                if (TieneExe(carpeta))
                {
                    log($"Instalación existente: {carpeta}");
                    return carpeta;
                }
            }
            foreach (var (_, nombre, carpeta) in BuscarClavesInno())
            {
                if (!TieneExe(carpeta)) continue;
                log($"Instalación de Inno Setup existente ({nombre}): {carpeta}");
                return carpeta;
            }
        }
        catch (Exception ex) { log($"No se pudo leer el registro: {ex.Message}"); }
        log("No hay una instalación existente.");
        return null;
    }

    /// <summary>
    /// Each Inno key is deleted separately, so one failure does not stop the others. Then
    /// unins*.exe and unins*.dat are removed from the top folder only.
    /// </summary>
    public static void MigrarDesdeInno(string carpetaApp, Action<string> log)
    {
        try
        {
            foreach (var (raiz, nombre, _) in BuscarClavesInno())
            {
                try
                {
                    // Nombre holds the full path below raiz, so deleting from the root removes the
                    // whole entry.
                    raiz.DeleteSubKeyTree(nombre);
                    log($"Clave de Inno Setup eliminada: {nombre}");
                }
                catch (Exception ex) { log($"No se pudo eliminar la clave de Inno Setup {nombre}: {ex.Message}"); }
            }
            foreach (var desinstalador in Directory.GetFiles(carpetaApp, "unins*.exe")
                .Concat(Directory.GetFiles(carpetaApp, "unins*.dat")))
            {
                try { File.Delete(desinstalador); }
                catch (Exception ex) { log($"No se pudo borrar {desinstalador}: {ex.Message}"); }
            }
        }
        catch (Exception ex) { log($"Migración desde Inno Setup incompleta: {ex.Message}"); }
    }

    private static bool TieneExe(string? carpeta) =>
        !string.IsNullOrEmpty(carpeta) && File.Exists(Path.Combine(carpeta, NombreExe));

    // Inno Setup registers "<AppId>_is1" per user, or machine-wide in the 32-bit view, and keeps a
    // trailing separator on InstallLocation.
    private static List<(RegistryKey Raiz, string Nombre, string? Carpeta)> BuscarClavesInno()
    {
        var claves = new List<(RegistryKey, string, string?)>();
        foreach (var raiz in new[]
            { Registry.CurrentUser, RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32) })
        {
            // Only the Uninstall subkey is disposed here; the root key is returned so
            // MigrarDesdeInno can delete from it.
            using var uninstall = raiz.OpenSubKey(RutaUninstall);
            if (uninstall == null) continue;
            foreach (var nombre in uninstall.GetSubKeyNames()
                .Where(n => n.EndsWith("_is1", StringComparison.OrdinalIgnoreCase)))
            {
                using var clave = uninstall.OpenSubKey(nombre);
                // Skips keys that cannot be opened, keys without a DisplayName, and keys whose
                // DisplayName does not start with "DataObra".
                if (!((clave?.GetValue("DisplayName") as string)?.StartsWith("DataObra",
                        StringComparison.OrdinalIgnoreCase) ?? false)) continue;
                // Trimming makes "C:\Apps\DataObra\" equal to the separator-free folder paths the
                // rest of the code builds.
                var carpeta = (clave!.GetValue("InstallLocation") as string)?.TrimEnd(Path.DirectorySeparatorChar);
                claves.Add((raiz, RutaUninstall + @"\" + nombre, carpeta));
            }
        }
        return claves;
    }
}
