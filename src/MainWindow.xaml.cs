/*
 * Runs a WPF installer that reads a remote manifest, finds local files whose size or SHA-256 hash
 * differ from it, downloads those into a staging folder with resumable retries, and hands staging
 * to MotorInstalacion to finish the install. The window's Loaded event starts IniciarAsync, which
 * reads the command-line switches and fixes the target folder and container. It then either runs
 * EjecutarAsync at once or waits for the Instalar button. One shared CancellationTokenSource,
 * cancelled only by the Cancelar button, is checked by the process wait, the verification, the
 * download and the retry delays. The process exits with code 0 on success or user cancel and 1 on
 * error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MotorActualizacion;

namespace InstaladorDataObra;

public partial class MainWindow : Window
{
    /// <summary>
    /// The path is static so the static Log method can write to it from UI-thread code and from
    /// Task.Run bodies alike.
    /// </summary>
    private static readonly string RutaLog = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DataObra", "instalador.log");
    /// <summary>
    /// This is an inactivity limit, not a total time limit: each download attempt re-arms it after
    /// every chunk read, so only 40 seconds without data aborts an attempt.
    /// </summary>
    private static readonly TimeSpan EsperaSinDatos = TimeSpan.FromSeconds(40);
    /// <summary>
    /// Appends are serialized because Log runs both on the UI thread and on thread-pool threads
    /// inside Task.Run.
    /// </summary>
    private static readonly object LockLog = new();
    /// <summary>
    /// This counts consecutive attempts that add no bytes; any attempt that writes at least one new
    /// byte resets the count to zero.
    /// </summary>
    private const int MaxIntentosSinAvance = 6;

    private readonly CancellationTokenSource _cts = new();
    private string _carpetaApp = @"C:\DataObra";
    private string _contenedor = "https://updates.example/actualizador";
    private bool _silencioso;
    /// <summary>
    /// Set only by the /app: switch; after the files are applied it skips shortcuts, uninstaller
    /// registration and Inno migration.
    /// </summary>
    private bool _modoCarpetaForzada;

    public MainWindow()
    {
        InitializeComponent();
        // The OR adds TLS 1.2 to the protocols already enabled instead of replacing them.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        Loaded += async (_, _) => await IniciarAsync();
    }

    // ── arranque ────────────────────────────────────────────────────────

    private async Task IniciarAsync()
    {
        // The log folder must exist before the first Log call; a failure here is ignored because
        // Log also swallows its own write errors.
        try { Directory.CreateDirectory(Path.GetDirectoryName(RutaLog)!); } catch { }

        // Skip(1) drops the executable path that GetCommandLineArgs returns first.
        var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
        _silencioso = args.Any(a => a.Equals("/SILENT", StringComparison.OrdinalIgnoreCase)
            || a.Equals("/VERYSILENT", StringComparison.OrdinalIgnoreCase));
        var contenedorArg = args.FirstOrDefault(a => a.StartsWith("/contenedor:", StringComparison.OrdinalIgnoreCase));
        if (contenedorArg != null)
            _contenedor = "https://updates.example/" + contenedorArg.Substring("/contenedor:".Length).Trim('/');

        // /app:<carpeta> fuerza la carpeta de los binarios (pruebas): no registra
        // desinstalador, no migra Inno ni crea accesos directos.
        var appArg = args.FirstOrDefault(a => a.StartsWith("/app:", StringComparison.OrdinalIgnoreCase))
            ?.Substring("/app:".Length).Trim().Trim('"');
        // For /app: the value is trimmed of spaces, then quotes, then a trailing separator, so
        // "/app:\"C:\Pruebas\\\"" becomes C:\Pruebas.
        bool hayInstalacion;
        if (!string.IsNullOrWhiteSpace(appArg))
        {
            _carpetaApp = appArg.TrimEnd(Path.DirectorySeparatorChar);
            _modoCarpetaForzada = true;
            // In forced-folder mode an install counts as existing only if DataObra.exe is already
            // in that folder.
            hayInstalacion = File.Exists(Path.Combine(_carpetaApp, "DataObra.exe"));
        }
        else
        {
            // A null result means no install was detected, and the default folder stays in place.
            var detectada = MotorInstalacion.ResolverCarpetaInstalacionExistente(Log);
            hayInstalacion = detectada != null;
            if (hayInstalacion) _carpetaApp = detectada!;
        }

        // An existing install or a silent run proceeds without asking; a first interactive install
        // waits for the Instalar button.
        if (hayInstalacion || _silencioso)
            await EjecutarAsync();
        else
        {
            lblEstado.Text = $"Se instalará DataObra+IA en {_carpetaApp}.";
            btnInstalar.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// EjecutarAsync catches every exception itself, so this async void handler does not let
    /// failures escape to the dispatcher.
    /// </summary>
    private async void btnInstalar_Click(object sender, RoutedEventArgs e)
    {
        btnInstalar.Visibility = Visibility.Collapsed;
        await EjecutarAsync();
    }

    private void btnCancelar_Click(object sender, RoutedEventArgs e)
    {
        // While the window waits for Instalar nothing watches the token, so the installer closes here.
        if (btnInstalar.Visibility == Visibility.Visible) { Application.Current.Shutdown(0); return; }
        // Running phases notice the cancel only at their next token check, so the button is
        // disabled to stop repeated clicks while that happens.
        btnCancelar.IsEnabled = false;
        lblEstado.Text = "Cancelando...";
        _cts.Cancel();
    }

    // ── flujo principal ─────────────────────────────────────────────────

    private async Task EjecutarAsync()
    {
        // Computed before the try so both catch blocks can remove the staging folder.
        var staging = MotorInstalacion.RutaStaging(_carpetaApp);
        try
        {
            Log($"── instalación ── contenedor={_contenedor} app={_carpetaApp}");
            lblEstado.Text = "Consultando la última versión...";

            ManifiestoApp manifiesto;
            string jsonManifiesto;
            using (var cliente = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                // With the 30-second client timeout, a slow server raises
                // OperationCanceledException while _cts is not cancelled, so it takes the error
                // path.
                jsonManifiesto = await cliente.GetStringAsync(UrlsActualizador.UrlManifiesto(_contenedor));
                // The raw JSON is kept so the exact text can be saved later through
                // GuardarManifiestoAplicado.
                manifiesto = ManifiestoApp.Parsear(jsonManifiesto);
            }
            Log($"Manifiesto: versión {manifiesto.Version}, {manifiesto.Archivos.Count} archivos.");

            // The wait comes before verification so that hashing and writes run after the app has
            // closed or the 30-second wait has run out.
            await EsperarCierreAppAsync();

            lblEstado.Text = "Verificando archivos existentes...";
            var totalBytes = manifiesto.Archivos.Sum(a => a.Tamano);
            IProgress<long> progresoVerif = new Progress<long>(verificados =>
            {
                // A divisor of 1 avoids dividing by zero when the manifest lists no bytes.
                var divisor = totalBytes > 0 ? totalBytes : 1;
                progressBar.Value = Math.Min(100.0, verificados * 100.0 / divisor);
                lblPorcentaje.Text = $"Verificados {FormatBytes(verificados)} de {FormatBytes(totalBytes)}";
            });
            // Progress<long> is created on the UI thread, so its callback runs there even though
            // this hashing loop runs on the thread pool.
            var faltantes = await Task.Run(() =>
            {
                var lista = new List<ArchivoManifiesto>();
                long acumulado = 0;
                foreach (var archivo in manifiesto.Archivos)
                {
                    _cts.Token.ThrowIfCancellationRequested();
                    var local = Path.Combine(_carpetaApp, archivo.RutaLocal);
                    // Because of short-circuiting, a missing file or a size mismatch skips
                    // hashing; the SHA-256 is computed only when the size already matches, and the
                    // hash comparison ignores case.
                    if (!File.Exists(local) || new FileInfo(local).Length != archivo.Tamano
                        || !string.Equals(HashArchivos.CalcularSha256(local),
                            archivo.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        lista.Add(archivo);
                    }
                    // The counter adds every file's manifest size, matching or not, so the bar
                    // reaches totalBytes at the end of the loop.
                    acumulado += archivo.Tamano;
                    progresoVerif.Report(acumulado);
                }
                return lista;
            }, _cts.Token);
            Log($"{faltantes.Count} archivo(s) a descargar.");

            if (faltantes.Count > 0)
            {
                progressBar.Value = 0;
                lblPorcentaje.Text = "";
                // Staging is rebuilt from scratch each run, so leftovers from an aborted run never
                // get applied; if it can't be cleared the install stops with an error.
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, recursive: true);
                }
                Directory.CreateDirectory(staging);
                var totalDescarga = faltantes.Sum(a => a.Tamano);
                long acumulado = 0;
                // This 30-minute timeout applies to each request; DescargarArchivoAsync adds its
                // own 40-second inactivity limit on top.
                using var cliente = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
                foreach (var archivo in faltantes)
                {
                    _cts.Token.ThrowIfCancellationRequested();
                    lblEstado.Text = $"Descargando {archivo.Ruta}...";
                    var destino = Path.Combine(staging, archivo.RutaLocal);
                    Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                    var url = UrlsActualizador.UrlArchivo(_contenedor, manifiesto.Version, archivo.Ruta);
                    // baseAcumulado fixes the bytes finished before this file, so with 3 MB done
                    // and 500 KB read the bar shows 3.5 MB.
                    var baseAcumulado = acumulado;
                    await DescargarArchivoAsync(cliente, url, destino,
                        leidos =>
                        {
                            var divisor = totalDescarga > 0 ? totalDescarga : 1;
                            var porcentaje = (baseAcumulado + leidos) * 100.0 / divisor;
                            progressBar.Value = Math.Min(100.0, porcentaje);
                            lblPorcentaje.Text = $"{FormatBytes(baseAcumulado + leidos)} de {FormatBytes(totalDescarga)}";
                        });
                    // It advances by the manifest size, not by the bytes actually received.
                    acumulado += archivo.Tamano;

                    lblEstado.Text = $"Verificando {archivo.Ruta}...";
                    // A hash mismatch after download aborts the whole install through the error
                    // path.
                    var hashDestino = await Task.Run(() =>
                        HashArchivos.CalcularSha256(destino), _cts.Token);
                    if (!string.Equals(hashDestino, archivo.Hash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(
                            $"El archivo descargado no coincide con el manifiesto: {archivo.Ruta}. Reintentá la instalación.");
                }
            }

            lblEstado.Text = "Instalando archivos...";
            lblPorcentaje.Text = "";
            progressBar.IsIndeterminate = true;
            // The apply phase never checks the token, so cancelling is switched off before files
            // in the app folder start to change.
            btnCancelar.IsEnabled = false;
            await Task.Run(() =>
            {
                Directory.CreateDirectory(_carpetaApp);
                MotorInstalacion.LimpiarResiduosOld(_carpetaApp, Log);
                // The previous manifest is read before GuardarManifiestoAplicado overwrites it,
                // because BorrarObsoletos compares that old manifest with the new one.
                var anterior = MotorInstalacion.LeerManifiestoAplicado(_carpetaApp, Log);
                if (Directory.Exists(staging))
                {
                    int aplicados = MotorInstalacion.AplicarStaging(staging, _carpetaApp, Log);
                    Log($"{aplicados} archivo(s) aplicados.");
                }
                var borrados = MotorInstalacion.BorrarObsoletos(anterior, manifiesto, _carpetaApp, Log);
                if (borrados > 0) Log($"{borrados} obsoleto(s) eliminados.");
                MotorInstalacion.GuardarManifiestoAplicado(_carpetaApp, jsonManifiesto);
                // Failing to remove staging after a successful apply is only logged and does not
                // fail the install.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); }
                catch (Exception ex) { Log($"No se pudo borrar el staging: {ex.Message}"); }
            });

            if (!_modoCarpetaForzada)
            {
                lblEstado.Text = "Configurando accesos directos...";
                MotorInstalacion.CrearAccesosDirectos(_carpetaApp, Log);
                MotorInstalacion.RegistrarDesinstalador(_carpetaApp, manifiesto.Version, Log);
                MotorInstalacion.MigrarDesdeInno(_carpetaApp, Log);
            }
            else Log("Modo /app: — se saltean accesos directos, registro y migración de Inno.");

            lblEstado.Text = "¡Listo! Iniciando DataObra+IA...";
            Log("Instalación completada.");
            // A launch failure is logged, but the install still counts as successful and exits
            // with code 0.
            try { Process.Start(new ProcessStartInfo
                { FileName = Path.Combine(_carpetaApp, "DataObra.exe"),
                  WorkingDirectory = _carpetaApp, UseShellExecute = true }); }
            catch (Exception ex) { Log($"No se pudo lanzar la app: {ex.Message}"); }
            // The short delay leaves the final status visible before the window closes.
            await Task.Delay(800);
            Application.Current.Shutdown(0);
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            // A cancel leaves no staging behind, and the installer exits with code 0. An HttpClient
            // timeout is an OperationCanceledException too, so the filter sends it to the error path.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); } catch { }
            Application.Current.Shutdown(0);
        }
        catch (Exception ex)
        {
            // ex.ToString() writes the type, message and stack trace to the log, while the dialog
            // shows only the message.
            Log("ERROR: " + ex);
            progressBar.IsIndeterminate = false;
            lblEstado.Text = "Error durante la instalación.";
            lblPorcentaje.Text = "";
            btnCancelar.Content = "Cerrar";
            btnCancelar.IsEnabled = true;
            // A silent run shows no dialog and reports the failure only through exit code 1 and
            // the log.
            if (!_silencioso)
                MessageBox.Show($"Ocurrió un error durante la instalación:\n\n{ex.Message}\n\nDetalle en: {RutaLog}",
                    "DataObra+IA", MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown(1);
        }
    }

    private async Task EsperarCierreAppAsync()
    {
        // 60 checks at 500 ms give the 30-second maximum wait.
        for (int intento = 0; intento < 60; intento++)
        {
            var procesos = Process.GetProcessesByName("DataObra");
            var corriendo = procesos.Any(p =>
            {
                // Only DataObra processes whose executable path starts with the app folder count;
                // MainModule can throw for inaccessible processes, which are then treated as not
                // running.
                try { return p.MainModule?.FileName?.StartsWith(_carpetaApp, StringComparison.OrdinalIgnoreCase) ?? false; }
                catch { return false; }
            });
            foreach (var p in procesos) p.Dispose();
            if (!corriendo) return;
            lblEstado.Text = "Esperando que se cierre DataObra...";
            // Cancelling during this delay throws OperationCanceledException, which EjecutarAsync
            // handles as a user cancel.
            await Task.Delay(500, _cts.Token);
        }
        Log("DataObra.exe seguía corriendo tras 30s de espera — se continúa (locked → .old).");
    }

    /// <summary>
    /// Descarga con reintentos y <b>reanudación automática</b>: si se corta la
    /// conexión, espera y vuelve a pedir desde el último byte escrito (Range:
    /// bytes=N-). Sin límite total de intentos: mientras la descarga avance,
    /// sigue reintentando. Se rinde únicamente si no logra <b>avanzar nada</b> en
    /// varios intentos seguidos.
    /// </summary>
    private async Task DescargarArchivoAsync(HttpClient cliente, string url, string destino,
        Action<long> onProgreso)
    {
        // leidos survives across attempts and is both the resume offset and the progress figure
        // passed to onProgreso.
        var leidos = 0L;
        var intentosSinAvance = 0;

        while (true)
        {
            _cts.Token.ThrowIfCancellationRequested();
            var leidosAlEmpezar = leidos;
            var completo = false;
            Exception? fallo = null;

            // Each attempt gets its own linked source, so the inactivity timeout and a user cancel
            // both stop the attempt; the using disposes it at the end of each loop pass.
            using var ctsIntento = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            HttpResponseMessage? respuesta = null;
            CancellationTokenRegistration registro = default;

            try
            {
                // Arming the timer before SendAsync makes connecting and receiving headers subject
                // to the same 40-second limit.
                ctsIntento.CancelAfter(EsperaSinDatos);
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                // An open-ended range asks for everything from byte leidos to the end of the file.
                if (leidos > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(leidos, null);
                respuesta = await cliente.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ctsIntento.Token);
                respuesta.EnsureSuccessStatusCode();

                // A 200 reply to a range request carries the whole file, so writing restarts at
                // zero; resetting leidosAlEmpezar as well lets any bytes received count as
                // progress.
                if (leidos > 0 && respuesta.StatusCode != HttpStatusCode.PartialContent)
                {
                    leidos = 0;
                    leidosAlEmpezar = 0;
                }

                var respuestaLocal = respuesta;
                // When the token fires, disposing the response also ends a pending read, in
                // addition to the token passed to ReadAsync.
                registro = ctsIntento.Token.Register(() => { try { respuestaLocal.Dispose(); } catch { } });

                using (var stream = await respuesta.Content.ReadAsStreamAsync())
                using (var salida = new FileStream(destino, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                {
                    // OpenOrCreate keeps earlier bytes; SetLength cuts the file back to leidos,
                    // which drops a partial tail and empties the file when restarting from zero.
                    salida.SetLength(leidos);
                    salida.Seek(leidos, SeekOrigin.Begin);

                    var buffer = new byte[81920];
                    int n;
                    while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, ctsIntento.Token)) > 0)
                    {
                        // Re-arming after every chunk keeps a slow but steady download alive.
                        ctsIntento.CancelAfter(EsperaSinDatos);
                        await salida.WriteAsync(buffer, 0, n);
                        leidos += n;
                        onProgreso(leidos);
                    }
                }
                completo = true;
            }
            catch (Exception ex)
            {
                // Every failure, including the inactivity timeout, is kept here; a real user
                // cancel is rethrown just below.
                fallo = ex;
            }
            finally
            {
                registro.Dispose();
                respuesta?.Dispose();
            }

            if (completo) return;
            _cts.Token.ThrowIfCancellationRequested();

            // Example: an attempt from 10 MB that ends at 12 MB resets the count, one that ends at
            // 10 MB adds one, and the sixth such attempt in a row throws.
            intentosSinAvance = leidos > leidosAlEmpezar ? 0 : intentosSinAvance + 1;
            Log($"Descarga interrumpida en {FormatBytes(leidos)} ({Path.GetFileName(destino)}), " +
                $"intento sin avance {intentosSinAvance}/{MaxIntentosSinAvance}: {fallo?.GetType().Name}: {fallo?.Message}");
            if (intentosSinAvance >= MaxIntentosSinAvance)
                throw new InvalidOperationException(
                    "Se cortó la conexión a internet y no se pudo retomar la descarga. Revisá la conexión y volvé a ejecutar el instalador.",
                    fallo);

            lblEstado.Text = "Se cortó la conexión. Reintentando...";
            // The backoff is 3 seconds times the count, from 3 s up to 15 s; after an attempt that
            // made progress, Max keeps it at 3 s.
            await Task.Delay(TimeSpan.FromSeconds(3 * Math.Max(1, intentosSinAvance)), _cts.Token);
            lblEstado.Text = $"Descargando {Path.GetFileName(destino)}...";
        }
    }

    /// <summary>
    /// Below 1 MB it shows whole KB, so 512000 gives "500 KB"; larger values show one decimal, so
    /// 5242880 gives "5.0 MB", with the current culture's decimal separator.
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes < 1024 * 1024 ? $"{bytes / 1024.0:F0} KB" : $"{bytes / 1048576.0:F1} MB";

    /// <summary>
    /// Logging failures are swallowed so a locked or unwritable log never breaks the install;
    /// timestamps use local time.
    /// </summary>
    private static void Log(string mensaje)
    {
        try
        {
            lock (LockLog)
                File.AppendAllText(RutaLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {mensaje}\r\n");
        }
        catch { }
    }
}
