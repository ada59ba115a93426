/*
 * xUnit tests run the engine against a temporary folder and the real HKCU registry. Each test gets
 * a GUID-named root that the constructor creates and Dispose deletes recursively, and every log
 * message is collected in a list. One test replays the full update sequence on a prepared folder.
 * The registry tests delete the keys they create in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using MotorActualizacion;
using Xunit;

namespace MotorActualizacion.Tests;

public class MotorTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test has its own folder.
    /// </summary>
    private readonly string _raiz = Path.Combine(Path.GetTempPath(), "motor-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _log = new();

    public MotorTests() => Directory.CreateDirectory(_raiz);

    public void Dispose() => Directory.Delete(_raiz, recursive: true);

    /// <summary>
    /// Converts a '/' path to a local one, creates its folders, writes the text and returns the
    /// full path.
    /// </summary>
    private string Escribir(string carpeta, string ruta, string contenido)
    {
        var completa = Path.Combine(carpeta, ruta.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(completa)!);
        File.WriteAllText(completa, contenido);
        return completa;
    }

    /// <summary>
    /// Builds the JSON by concatenation, so paths must not contain quotes or backslashes. Size and
    /// hash are fixed because none of the tested steps read them.
    /// </summary>
    private static string Manifiesto(string version, params string[] rutas) =>
        $"{{\"version\":\"{version}\",\"archivos\":[" +
        string.Join(",", rutas.Select(r => $"{{\"ruta\":\"{r}\",\"tamano\":1,\"hash\":\"x\"}}")) + "]}";

    [Fact]
    public void LeeElManifiestoArmaLasUrlsYCalculaElHash()
    {
        var manifiesto = ManifiestoApp.Parsear(
            "{\"version\":\"2.3.0\",\"archivos\":[{\"ruta\":\"runtimes/win-x64/native/e_sqlite3.dll\",\"tamano\":1234,\"hash\":\"AB\"}]}");
        var archivo = Assert.Single(manifiesto.Archivos);
        Assert.Equal("2.3.0", manifiesto.Version);
        Assert.Equal(1234, archivo.Tamano);
        Assert.Equal("AB", archivo.Hash);
        Assert.Equal(Path.Combine("runtimes", "win-x64", "native", "e_sqlite3.dll"), archivo.RutaLocal);

        Assert.Equal("https://c/app/manifiesto.json", UrlsActualizador.UrlManifiesto("https://c/app"));
        // Each segment is escaped separately: the space becomes %20, á becomes its UTF-8 bytes
        // %C3%A1, and + becomes %2B, while the slash between folders stays.
        Assert.Equal("https://c/app/2.3.0/Datos%20y%20m%C3%A1s/a%2Bb.dll",
            UrlsActualizador.UrlArchivo("https://c/app", "2.3.0", "Datos y más/a+b.dll"));

        // WriteAllText writes UTF-8 without a BOM, so the file holds exactly the three bytes of
        // "abc".
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
            HashArchivos.CalcularSha256(Escribir(_raiz, "abc.txt", "abc")));
    }

    [Fact]
    public void ActualizaLaCarpetaComoEjecutarAsync()
    {
        var app = Path.Combine(_raiz, "DataObra");
        var staging = MotorInstalacion.RutaStaging(app);
        // The staging folder is a sibling of the app folder, _raiz\DataObra.staging.
        Assert.Equal(_raiz, Path.GetDirectoryName(staging));
        Escribir(app, "manifiesto.json", Manifiesto("1.0", "DataObra.exe", "viejo.dll", "Sub/Quitado.dll", "igual.dll"));
        Escribir(app, "DataObra.exe", "v1");
        Escribir(app, "viejo.dll", "v1");
        Escribir(app, "Sub/Quitado.dll", "v1");
        Escribir(app, "igual.dll", "v1");
        Escribir(app, "DataObra.exe.old", "residuo");
        Escribir(staging, "DataObra.exe", "v2");
        Escribir(staging, "runtimes/win-x64/nuevo.dll", "v2");
        // Compared with version 1.0, this manifest drops viejo.dll, keeps Sub/Quitado.dll with
        // different case, and adds nuevo.dll.
        var json = Manifiesto("2.0", "DataObra.exe", "runtimes/win-x64/nuevo.dll", "SUB/quitado.dll", "igual.dll");
        var manifiesto = ManifiestoApp.Parsear(json);

        MotorInstalacion.LimpiarResiduosOld(app, _log.Add);
        // Read before GuardarManifiestoAplicado replaces it, matching the required order.
        var anterior = MotorInstalacion.LeerManifiestoAplicado(app, _log.Add);
        // Two files are moved: DataObra.exe replaces v1, and nuevo.dll lands in newly created
        // folders.
        Assert.Equal(2, MotorInstalacion.AplicarStaging(staging, app, _log.Add));
        // Only viejo.dll is deleted, because the case-insensitive match keeps Sub/Quitado.dll.
        Assert.Equal(1, MotorInstalacion.BorrarObsoletos(anterior, manifiesto, app, _log.Add));
        MotorInstalacion.GuardarManifiestoAplicado(app, json);

        Assert.False(File.Exists(Path.Combine(app, "DataObra.exe.old")));
        Assert.False(File.Exists(Path.Combine(app, "viejo.dll")));
        Assert.True(File.Exists(Path.Combine(app, "Sub", "Quitado.dll")));
        Assert.Equal("v2", File.ReadAllText(Path.Combine(app, "DataObra.exe")));
        Assert.Equal("v2", File.ReadAllText(Path.Combine(app, "runtimes", "win-x64", "nuevo.dll")));
        // igual.dll was not staged, so it keeps its v1 content.
        Assert.Equal("v1", File.ReadAllText(Path.Combine(app, "igual.dll")));
        // The staging files are gone after the moves, but their folders may remain.
        Assert.Empty(Directory.GetFiles(staging, "*", SearchOption.AllDirectories));
        Assert.Equal("2.0", MotorInstalacion.LeerManifiestoAplicado(app, _log.Add)!.Version);
        Assert.Equal(0, MotorInstalacion.BorrarObsoletos(null, manifiesto, app, _log.Add));
    }

    [Fact]
    public void UnManifiestoAplicadoCorruptoSeLeeComoNulo()
    {
        // Truncated JSON makes Parsear throw, which produces exactly one log line and a null
        // result.
        Escribir(_raiz, "manifiesto.json", "{\"version\":");
        Assert.Null(MotorInstalacion.LeerManifiestoAplicado(_raiz, _log.Add));
        Assert.Single(_log);
    }

    private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    [Fact]
    public void RegistraElDesinstaladorYLoEncuentra()
    {
        // ResolverCarpetaInstalacionExistente accepts a folder only if DataObra.exe is in it.
        Escribir(_raiz, "DataObra.exe", "exe");
        try
        {
            MotorInstalacion.RegistrarDesinstalador(_raiz, "2.3.0", _log.Add);
            using (var clave = Registry.CurrentUser.OpenSubKey(Uninstall + @"\DataObra")!)
            {
                Assert.Equal("2.3.0", clave.GetValue("DisplayVersion"));
                Assert.Contains(_raiz, (string)clave.GetValue("UninstallString")!);
            }
            Assert.Equal(_raiz, MotorInstalacion.ResolverCarpetaInstalacionExistente(_log.Add));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(Uninstall + @"\DataObra", throwOnMissingSubKey: false); }
    }

    [Fact]
    public void MigraUnaInstalacionDeInno()
    {
        const string claveInno = Uninstall + @"\{DataObra-Prueba}_is1";
        // Removes the engine's own key first so that resolution falls through to the Inno entry.
        Registry.CurrentUser.DeleteSubKeyTree(Uninstall + @"\DataObra", throwOnMissingSubKey: false);
        Escribir(_raiz, "DataObra.exe", "exe");
        Escribir(_raiz, "unins000.exe", "inno");
        Escribir(_raiz, "unins000.dat", "inno");
        try
        {
            using (var clave = Registry.CurrentUser.CreateSubKey(claveInno)!)
            {
                clave.SetValue("DisplayName", "DataObra 1.9");
                // The trailing separator checks that BuscarClavesInno trims it before the result
                // is compared with _raiz.
                clave.SetValue("InstallLocation", _raiz + Path.DirectorySeparatorChar);
            }
            Assert.Equal(_raiz, MotorInstalacion.ResolverCarpetaInstalacionExistente(_log.Add));

            MotorInstalacion.MigrarDesdeInno(_raiz, _log.Add);

            Assert.Null(Registry.CurrentUser.OpenSubKey(claveInno));
            // Only DataObra.exe is left, because both unins000 files were removed.
            Assert.Equal(new[] { "DataObra.exe" }, Directory.GetFiles(_raiz).Select(Path.GetFileName));
            // With the Inno key gone and no key of its own, no install is found.
            Assert.Null(MotorInstalacion.ResolverCarpetaInstalacionExistente(_log.Add));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(claveInno, throwOnMissingSubKey: false); }
    }
}
