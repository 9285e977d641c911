/*
 * A WPF setup window that installs a Revit add-in for each Revit year the user checks. When
 * launched with --auto-update, it instead updates one Revit year without user input. The
 * constructor reads the arguments, shows either the manual panel or the auto-update panel, and
 * then builds one checkbox row per year from DetectRevit, which looks under Program Files and then
 * in the registry. Both modes end in InstallSelectedVersionsAsync, which calls InstallForYear for
 * each year. InstallForYear extracts the embedded DLL and deps file picked by
 * GetPayloadVariantForRevit, then writes the .addin manifest and the version and runtime marker
 * files. The _installationInProgress flag blocks re-entry and keeps the install button disabled
 * while work runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace FenlaTix.Setup
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Computed once, when the class is first used; it is shown in the footer and messages and
        /// written to version.txt.
        /// </summary>
        private static readonly string ProductVersion = GetProductVersion();

        /// <summary>
        /// Written unchanged into each generated manifest, so every install and update of a year
        /// produces the same AddInId.
        /// </summary>
        private const string AddInId = "7D8C5D31-5B37-4E99-A87D-83E637E92A41";

        /// <summary>
        /// Years that get a row, in this order; a row can only be checked if its year is also in
        /// _availableBuilds.
        /// </summary>
        private readonly int[] _years = { 2021, 2022, 2023, 2024, 2025, 2026, 2027 };
        /// <summary>
        /// Years with an embedded payload. The auto-update path and InstallForYear reject years
        /// outside this set, and GetPayloadVariantForRevit rejects any year other than 2026 as
        /// well.
        /// </summary>
        private readonly HashSet<int> _availableBuilds = new() { 2026 };
        /// <summary>
        /// Maps each year to its row checkbox; DetectRevitVersions rebuilds it, and the install
        /// button state and the selection are read from it.
        /// </summary>
        private readonly Dictionary<int, System.Windows.Controls.CheckBox> _boxes = new();

        private bool _autoUpdateMode;
        /// <summary>
        /// True while an install or auto-update runs; Refresh, the install click,
        /// StartAutomaticUpdateAsync and UpdateInstallButton all check it.
        /// </summary>
        private bool _installationInProgress;
        /// <summary>
        /// Stays 2026 when --revit= is absent or not a number; the auto-update checks and the Open
        /// Revit button both use this year.
        /// </summary>
        private int _autoUpdateRevitYear = 2026;

        public MainWindow()
        {
            InitializeComponent();

            // Arguments must be read first, because ConfigureExecutionMode picks the panel from
            // _autoUpdateMode and displays _autoUpdateRevitYear.
            ReadCommandLineArguments();
            ConfigureExecutionMode();

            FooterStatusText.Text = "Setup " + ProductVersion + "  •  Build disponible: Revit 2026";
            // Rows are built in both modes, because the auto-update path later checks its year's
            // box in _boxes.
            DetectRevitVersions();

            if (_autoUpdateMode)
            {
                // Deferred to Loaded so the update starts only once the window is loaded, not
                // inside the constructor.
                Loaded += MainWindow_AutoUpdateLoaded;
            }
        }

        private void ReadCommandLineArguments()
        {
            try
            {
                // The first element is the executable path, which matches neither flag. For
                // example, "--revit=2026" sets the year to 2026, while "--revit=abc" leaves the
                // default. A later --revit= overrides an earlier one.
                foreach (var arg in Environment.GetCommandLineArgs())
                {
                    if (string.Equals(arg, "--auto-update", StringComparison.OrdinalIgnoreCase))
                    {
                        _autoUpdateMode = true;
                        continue;
                    }

                    if (arg.StartsWith("--revit=", StringComparison.OrdinalIgnoreCase))
                    {
                        var raw = arg.Substring("--revit=".Length);

                        if (int.TryParse(raw, out var year))
                        {
                            _autoUpdateRevitYear = year;
                        }
                    }
                }
            }
            catch
            {
                // Any failure while reading the arguments drops back to manual mode, but a year
                // already parsed is kept.
                _autoUpdateMode = false;
            }
        }

        private void ConfigureExecutionMode()
        {
            if (_autoUpdateMode)
            {
                // Auto mode hides the manual panel and resets the auto panel to its starting
                // state; the completion panel and the Open Revit button stay hidden until
                // ShowAutoUpdateCompleted.
                ManualSetupPanel.Visibility = Visibility.Collapsed;
                AutoUpdatePanel.Visibility = Visibility.Visible;

                AutoUpdateVersionText.Text =
                    $"Versión {ProductVersion}  •  Autodesk Revit {_autoUpdateRevitYear}";

                AutoUpdateTitleText.Text = "ACTUALIZANDO FENLATIX";
                AutoUpdateDescriptionText.Text = "Preparando la actualización automática. No cierres esta ventana.";
                AutoUpdateStatusText.Text = "Preparando...";
                AutoUpdateFooterText.Text = "FENLATIX " + ProductVersion;

                AutoUpdateProgressBar.Value = 0;

                AutoUpdateCompletedPanel.Visibility = Visibility.Collapsed;
                OpenRevitButton.Visibility = Visibility.Collapsed;

                return;
            }

            ManualSetupPanel.Visibility = Visibility.Visible;
            AutoUpdatePanel.Visibility = Visibility.Collapsed;
        }

        private void SetAutoUpdateState(
            string status,
            double progress,
            string description)
        {
            // Does nothing in manual mode, so shared code can call it without checking the mode
            // first.
            if (!_autoUpdateMode)
            {
                return;
            }

            AutoUpdateStatusText.Text = status;
            AutoUpdateDescriptionText.Text = description;

            // Indeterminate is cleared so that the given Value is actually drawn.
            AutoUpdateProgressBar.IsIndeterminate = false;
            AutoUpdateProgressBar.Value = progress;
        }

        /// <summary>
        /// Only reached from InstallSelectedVersionsAsync when automaticUpdate is true; unlike the
        /// other auto-panel helpers, it does not check the mode itself.
        /// </summary>
        private void ShowAutoUpdateCompleted()
        {
            AutoUpdateIconText.Text = "✓";
            AutoUpdateIconText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(50, 213, 131));
            AutoUpdateTitleText.Text = "FENLATIX ESTÁ ACTUALIZADO";
            AutoUpdateDescriptionText.Text = "La actualización se completó correctamente.";
            AutoUpdateStatusText.Text = "100%  •  Instalación completada";

            AutoUpdateProgressBar.IsIndeterminate = false;
            AutoUpdateProgressBar.Value = 100;

            AutoUpdateCompletedText.Text =
                $"FENLATIX {ProductVersion} está listo para Autodesk Revit {_autoUpdateRevitYear}.";

            AutoUpdateCompletedPanel.Visibility = Visibility.Visible;
            OpenRevitButton.Visibility = Visibility.Visible;

            AutoUpdateFooterText.Text =
                "Actualización completada  •  FENLATIX " + ProductVersion;
        }

        private void ShowAutoUpdateError(string message)
        {
            if (!_autoUpdateMode)
            {
                return;
            }

            // The progress bar value is left where the failure happened.
            AutoUpdateIconText.Text = "!";

            AutoUpdateTitleText.Text =
                "NO SE PUDO COMPLETAR LA ACTUALIZACIÓN";

            AutoUpdateDescriptionText.Text = message;
            AutoUpdateStatusText.Text =
                "Revisa el mensaje mostrado e intenta nuevamente.";

            AutoUpdateProgressBar.IsIndeterminate = false;
            AutoUpdateFooterText.Text =
                "FENLATIX - Actualización";
        }

        /// <summary>
        /// An event handler has to be async void; StartAutomaticUpdateAsync catches its own
        /// exceptions, so none escape here.
        /// </summary>
        private async void MainWindow_AutoUpdateLoaded(
            object sender,
            RoutedEventArgs e)
        {
            await StartAutomaticUpdateAsync();
        }

        private async Task StartAutomaticUpdateAsync()
        {
            // Stops a second run if the handler fires again while an update is active.
            if (_installationInProgress)
            {
                return;
            }

            try
            {
                _installationInProgress = true;

                // Both checks run before Revit is asked to close. An unsupported year or a missing
                // Revit throws into the catch, which shows the error and leaves Revit running.
                if (!_availableBuilds.Contains(_autoUpdateRevitYear))
                {
                    throw new InvalidOperationException(
                        $"No existe un build validado de FENLATIX para Revit {_autoUpdateRevitYear}.");
                }

                var autoRevitPath = DetectRevit(_autoUpdateRevitYear);

                if (string.IsNullOrWhiteSpace(autoRevitPath))
                {
                    throw new InvalidOperationException(
                        $"No se detectó Autodesk Revit {_autoUpdateRevitYear} en este equipo.");
                }

                // Checks only the update year's box. Each Checked or Unchecked event calls
                // UpdateInstallButton, which keeps the button disabled because the flag is already
                // set.
                foreach (var item in _boxes)
                {
                    item.Value.IsChecked = item.Key == _autoUpdateRevitYear;
                }

                InstallButton.IsEnabled = false;
                DetectionSummaryText.Text =
                    $"Actualización preparada para Autodesk Revit {_autoUpdateRevitYear}.";

                FooterStatusText.Text =
                    "Cerrando Autodesk Revit para completar la actualización...";

                InstallProgressBar.Visibility = Visibility.Visible;
                InstallProgressBar.IsIndeterminate = true;

                SetAutoUpdateState(
                    "Solicitando cierre de Autodesk Revit...",
                    10,
                    "Autodesk Revit debe cerrarse para reemplazar de forma segura los archivos de FENLATIX.");

                // Asks each Revit window to close rather than ending the process, so Revit may
                // prompt the user first, and the loop below waits for as long as that takes.
                RequestRevitClose();

                // Polls every 750 ms with no timeout; awaiting keeps the UI responsive. If
                // IsRevitRunning fails it returns false, which ends the loop.
                while (IsRevitRunning())
                {
                    FooterStatusText.Text =
                        "Esperando que Autodesk Revit se cierre...";

                    SetAutoUpdateState(
                        "Esperando que Autodesk Revit se cierre...",
                        20,
                        "La actualización continuará automáticamente cuando Revit termine de cerrarse.");

                    await Task.Delay(750);
                }

                FooterStatusText.Text =
                    "Revit cerrado. Preparando actualización...";

                InstallProgressBar.IsIndeterminate = false;
                InstallProgressBar.Value = 5;

                SetAutoUpdateState(
                    "Autodesk Revit cerrado correctamente.",
                    35,
                    "Preparando los archivos de la nueva versión...");

                await Task.Delay(1200);

                // Runs a one-year list with automaticUpdate true, so progress and the result go to
                // the auto panel. Install errors are handled inside that method and do not reach
                // the catch below.
                await InstallSelectedVersionsAsync(
                    new List<int> { _autoUpdateRevitYear },
                    true);
            }
            catch (Exception ex)
            {
                InstallProgressBar.IsIndeterminate = false;
                FooterStatusText.Text = "La actualización no pudo completarse.";

                if (_autoUpdateMode)
                {
                    ShowAutoUpdateError(ex.Message);
                }
                else
                {
                    MessageBox.Show(
                        "No se pudo actualizar FENLATIX.\n\n" +
                        ex.Message,
                        "FENLATIX - Setup",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }

                // The flag is reset here because a failure before the install step never reaches
                // InstallSelectedVersionsAsync's finally block.
                _installationInProgress = false;
                UpdateInstallButton();
            }
        }

        private static void RequestRevitClose()
        {
            try
            {
                // Matches processes named Revit. Each one is disposed in finally, an error on one
                // process is ignored so the others are still asked, and the outer catch covers a
                // failure to list processes.
                foreach (var process in Process.GetProcessesByName("Revit"))
                {
                    try
                    {
                        // A process can exit between being listed and reaching this check.
                        if (process.HasExited)
                        {
                            continue;
                        }

                        process.CloseMainWindow();
                    }
                    catch
                    {
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
            }
            catch
            {
            }
        }

        private static string GetProductVersion()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();

                var informational = assembly
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion;

                if (!string.IsNullOrWhiteSpace(informational))
                {
                    var plusIndex = informational.IndexOf('+');

                    if (plusIndex >= 0)
                    {
                        informational = informational.Substring(0, plusIndex);
                    }

                    return informational.Trim();
                }

                var fallback = assembly.GetName().Version;

                if (fallback is not null)
                {
                    return $"{fallback.Major}.{fallback.Minor}.{fallback.Build}";
                }
            }
            catch
            {
            }

            return "0.0.0";
        }

        /// <summary>
        /// Rebuilds every row from scratch. Clearing _boxes discards the old checkboxes, so any
        /// selection is lost on refresh.
        /// </summary>
        private void DetectRevitVersions()
        {
            VersionsPanel.Children.Clear();
            _boxes.Clear();

            var detected = 0;

            foreach (var year in _years)
            {
                var path = DetectRevit(year);
                var found = !string.IsNullOrWhiteSpace(path);
                // found means a Revit install was located for this year; ready means the setup
                // embeds a payload for it. A row is enabled only when both are true.
                var ready = _availableBuilds.Contains(year);

                if (found)
                {
                    detected++;
                }

                var border = new System.Windows.Controls.Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(13, 28, 43)),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(24, 49, 73)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(16, 12, 16, 12),
                    Margin = new Thickness(0, 0, 0, 8)
                };

                var grid = new System.Windows.Controls.Grid();

                grid.ColumnDefinitions.Add(
                    new System.Windows.Controls.ColumnDefinition());

                grid.ColumnDefinitions.Add(
                    new System.Windows.Controls.ColumnDefinition
                    {
                        Width = System.Windows.GridLength.Auto
                    });

                // Tag holds the year. The tooltip shows the install folder when the row is
                // installable; otherwise it shows why the row is disabled.
                var box = new System.Windows.Controls.CheckBox
                {
                    Content = $"AUTODESK REVIT {year}",
                    Tag = year,
                    IsEnabled = found && ready,
                    Foreground = found && ready
                        ? System.Windows.Media.Brushes.White
                        : new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(82, 101, 120)),
                    FontSize = 13,
                    VerticalAlignment =
                        System.Windows.VerticalAlignment.Center,
                    ToolTip = found
                        ? ready
                            ? path
                            : $"Revit {year} detectado. Build FRACTAL pendiente de validación."
                        : $"Revit {year} no detectado."
                };

                // Both events are wired so that the install button follows every toggle.
                box.Checked += VersionCheckBox_Changed;
                box.Unchecked += VersionCheckBox_Changed;

                _boxes[year] = box;

                string statusText;
                System.Windows.Media.Brush statusColor;

                // A missing Revit takes precedence over a missing build: a year that is not
                // installed shows NO INSTALADO whether or not a payload exists.
                if (!found)
                {
                    statusText = "NO INSTALADO";

                    statusColor = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(82, 101, 120));
                }
                else if (!ready)
                {
                    statusText = "BUILD PENDIENTE";

                    statusColor = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(230, 171, 62));
                }
                else
                {
                    statusText = "● LISTO PARA INSTALAR";

                    statusColor = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(50, 213, 131));
                }

                var statusBlock = new System.Windows.Controls.TextBlock
                {
                    Text = statusText,
                    Foreground = statusColor,
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment =
                        System.Windows.VerticalAlignment.Center
                };

                System.Windows.Controls.Grid.SetColumn(statusBlock, 1);

                grid.Children.Add(box);
                grid.Children.Add(statusBlock);
                border.Child = grid;
                VersionsPanel.Children.Add(border);
            }

            // Counts installed Revit years, including years that have no payload.
            DetectionSummaryText.Text = detected switch
            {
                0 => "No se detectaron instalaciones de Autodesk Revit.",
                1 => "1 instalación de Autodesk Revit detectada.",
                _ => $"{detected} instalaciones de Autodesk Revit detectadas."
            };

            FooterStatusText.Text =
                "Setup " + ProductVersion + "  •  Build disponible: Revit 2026";

            // New checkboxes start unchecked, so the button ends up disabled after a rebuild.
            UpdateInstallButton();
        }

        /// <summary>
        /// Returns the folder that holds Revit.exe, or an empty string. It first tries the default
        /// Program Files folder, for example "Autodesk\Revit 2026\Revit.exe". It then tries the
        /// 64-bit and 32-bit registry views, each with a direct key and a WOW6432Node key, and four
        /// value names in order. The first value whose folder contains Revit.exe wins.
        /// </summary>
        private static string DetectRevit(int year)
        {
            var common = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Autodesk",
                $"Revit {year}",
                "Revit.exe");

            if (File.Exists(common))
            {
                // The ?? keeps the contract that the result is never null.
                return Path.GetDirectoryName(common) ?? string.Empty;
            }

            foreach (var view in new[]
                     {
                         RegistryView.Registry64,
                         RegistryView.Registry32
                     })
            {
                // A failure in one registry view moves on to the next view instead of ending the
                // search.
                try
                {
                    using var baseKey =
                        RegistryKey.OpenBaseKey(
                            RegistryHive.LocalMachine,
                            view);

                    foreach (var subKey in new[]
                             {
                                 $@"SOFTWARE\Autodesk\Revit\Autodesk Revit {year}",
                                 $@"SOFTWARE\WOW6432Node\Autodesk\Revit\Autodesk Revit {year}"
                             })
                    {
                        using var key =
                            baseKey.OpenSubKey(subKey);

                        if (key is null)
                        {
                            continue;
                        }

                        foreach (var valueName in new[]
                                 {
                                     "InstallationLocation",
                                     "InstallLocation",
                                     "InstallPath",
                                     "Path"
                                 })
                        {
                            // Values that are missing or not strings are skipped.
                            if (key.GetValue(valueName) is not string folder)
                            {
                                continue;
                            }

                            // A registry value is accepted only if Revit.exe actually exists in
                            // that folder.
                            if (!string.IsNullOrWhiteSpace(folder)
                                && File.Exists(Path.Combine(folder, "Revit.exe")))
                            {
                                return folder;
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            return string.Empty;
        }

        private void VersionCheckBox_Changed(
            object sender,
            RoutedEventArgs e)
        {
            UpdateInstallButton();
        }

        private void UpdateInstallButton()
        {
            // Returns early while the XAML-generated field is not yet assigned.
            if (InstallButton is null)
            {
                return;
            }

            if (_installationInProgress)
            {
                InstallButton.IsEnabled = false;
                return;
            }

            // Enabled when at least one box is checked; the user cannot check a disabled box.
            InstallButton.IsEnabled =
                _boxes.Values.Any(
                    x => x.IsChecked == true);
        }

        private void RefreshButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (_installationInProgress)
            {
                return;
            }

            DetectRevitVersions();
        }

        private async void InstallButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (_installationInProgress)
            {
                return;
            }

            var selected = _boxes
                .Where(x => x.Value.IsChecked == true)
                .Select(x => x.Key)
                .ToList();

            if (selected.Count == 0)
            {
                return;
            }

            // Manual mode refuses to run while Revit is open, whereas the auto-update path asks
            // Revit to close.
            if (IsRevitRunning())
            {
                MessageBox.Show(
                    "Cierra Autodesk Revit antes de instalar o actualizar FENLATIX.",
                    "FENLATIX - Setup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            await InstallSelectedVersionsAsync(
                selected,
                false);
        }

        /// <summary>
        /// Sets progress to 10, then InstallForYear sets 30, 65 and 90 for each year, and finally
        /// 100; with several years the bar drops back to 30 for each one. Task.Yield lets the UI
        /// render between years, while the file work itself runs on the UI thread. The loop stops
        /// at the first year that throws, and years already done stay installed.
        /// </summary>
        private async Task InstallSelectedVersionsAsync(
            List<int> selected,
            bool automaticUpdate)
        {
            try
            {
                _installationInProgress = true;

                InstallButton.IsEnabled = false;
                InstallProgressBar.IsIndeterminate = false;
                InstallProgressBar.Visibility = Visibility.Visible;
                InstallProgressBar.Value = 10;

                FooterStatusText.Text = automaticUpdate
                    ? "Actualizando FENLATIX a " + ProductVersion + "..."
                    : "Preparando FENLATIX " + ProductVersion + "...";

                if (automaticUpdate)
                {
                    SetAutoUpdateState(
                        "Instalando nueva versión...",
                        50,
                        "Actualizando FENLATIX a la versión " + ProductVersion + ".");
                }

                await Task.Yield();

                foreach (var year in selected)
                {
                    InstallForYear(year);
                    await Task.Yield();
                }

                InstallProgressBar.Value = 100;

                FooterStatusText.Text = automaticUpdate
                    ? "Actualización completada  •  FENLATIX " + ProductVersion
                    : "Instalación completada  •  FENLATIX " + ProductVersion;

                if (automaticUpdate)
                {
                    ShowAutoUpdateCompleted();
                    return;
                }

                MessageBox.Show(
                    "FENLATIX " + ProductVersion + " se instaló correctamente.\n\nAbre Revit y verifica la pestaña FENLATIX.",
                    "INSTALACIÓN COMPLETADA",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                FooterStatusText.Text = automaticUpdate
                    ? "La actualización no pudo completarse."
                    : "La instalación no pudo completarse.";

                if (automaticUpdate)
                {
                    ShowAutoUpdateError(ex.Message);
                    // In auto mode the error goes to the auto panel instead of a message box; the
                    // finally block still runs.
                    return;
                }

                MessageBox.Show(
                    "No se pudo instalar FENLATIX.\n\n" + ex.Message,
                    "FENLATIX - Setup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Reset on both success and failure, after which UpdateInstallButton enables the
                // button again according to the checked boxes.
                _installationInProgress = false;
                UpdateInstallButton();
            }
        }

        /// <summary>
        /// Installs for the current user only. The payload goes to a per-year folder under local
        /// app data, and the manifest goes to the per-year Revit Addins folder under roaming app
        /// data. It throws on an unsupported year, an undetectable runtime, a missing resource or
        /// an IO error.
        /// </summary>
        private void InstallForYear(int year)
        {
            if (!_availableBuilds.Contains(year))
            {
                throw new InvalidOperationException($"No existe todavía un build validado para Revit {year}.");
            }

            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            var installDir = Path.Combine(
                local,
                "Lumen Works",
                "FenlaTix",
                year.ToString());

            var addinDir = Path.Combine(
                roaming,
                "Autodesk",
                "Revit",
                "Addins",
                year.ToString());

            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(installDir);
            Directory.CreateDirectory(addinDir);

            InstallProgressBar.Value = 30;
            FooterStatusText.Text = $"Instalando FENLATIX {ProductVersion} para Revit {year}...";

            if (_autoUpdateMode)
            {
                SetAutoUpdateState(
                    "Actualizando archivos de FENLATIX...",
                    65,
                    $"Instalando la versión {ProductVersion} para Autodesk Revit {year}.");
            }

            var dllPath = Path.Combine(
                installDir,
                "FenlaTix.dll");

            var depsPath = Path.Combine(
                installDir,
                "FenlaTix.deps.json");

            // The year and the variant form the middle of both resource names, so 2026 with NET10
            // reads the DLL and deps file stored under the 2026 NET10 payload.
            var selectedRuntime = GetPayloadVariantForRevit(year);

            // Existing files are overwritten; if the DLL is locked, for example by a running
            // Revit, this throws.
            ExtractEmbeddedResource(
                $"FenlaTix.Setup.Payload.{year}.{selectedRuntime}.FenlaTix.dll",
                dllPath);

            ExtractEmbeddedResource(
                $"FenlaTix.Setup.Payload.{year}.{selectedRuntime}.FenlaTix.deps.json",
                depsPath);

            InstallProgressBar.Value = 65;

            var addinPath = Path.Combine(
                addinDir,
                "FenlaTix.addin");

            // UTF8Encoding(false) writes the files without a byte order mark.
            File.WriteAllText(
                addinPath,
                BuildAddinManifest(dllPath),
                new UTF8Encoding(false));

            File.WriteAllText(
                Path.Combine(installDir, "version.txt"),
                ProductVersion,
                new UTF8Encoding(false));

            // Records which runtime variant was installed.
            File.WriteAllText(
                Path.Combine(installDir, "runtime.txt"),
                selectedRuntime,
                new UTF8Encoding(false));

            InstallProgressBar.Value = 90;

            // Final check that the DLL and the manifest exist after all writes.
            if (!File.Exists(dllPath) || !File.Exists(addinPath))
            {
                throw new IOException(
                    $"No se pudo verificar la instalación para Revit {year}.");
            }
        }

        /// <summary>
        /// Tries sources in order. First, the framework major version in Revit's runtimeconfig
        /// gives NET10 if it is 10 or more and NET8 if it is 8. Otherwise, Revit.exe's file version
        /// gives NET10 when the major part is 26 and the minor part is at least 5, and NET8 for a
        /// lower minor part. Last, the version text is searched for 26 followed by an update
        /// number. If none of these decides, it throws.
        /// </summary>
        private static string GetPayloadVariantForRevit(int year)
        {
            if (year != 2026)
            {
                // Esta regla queda preparada para publicar un build por Revit.
                // Los Revit anteriores todavía no están habilitados en el Setup.
                throw new InvalidOperationException(
                    $"No existe una regla de runtime configurada para Revit {year}.");
            }

            var revitPath = DetectRevit(year);

            if (string.IsNullOrWhiteSpace(revitPath))
            {
                throw new FileNotFoundException(
                    $"No se encontró Autodesk Revit {year}.");
            }

            var runtimeConfigPath = Path.Combine(
                revitPath,
                "Revit.exe.runtimeconfig.json");

            if (File.Exists(runtimeConfigPath))
            {
                try
                {
                    using var document = System.Text.Json.JsonDocument.Parse(
                        File.ReadAllText(runtimeConfigPath));

                    if (TryGetRuntimeMajorVersion(document.RootElement, out var runtimeMajor))
                    {
                        // A major version of 9, or below 8, matches neither case and falls through
                        // to the Revit.exe checks.
                        if (runtimeMajor >= 10)
                        {
                            return "NET10";
                        }

                        if (runtimeMajor == 8)
                        {
                            return "NET8";
                        }
                    }
                }
                catch
                {
                    // Si el runtimeconfig cambia o no se puede leer,
                    // se intenta validar con la versión real de Revit.exe.
                }
            }

            var revitExePath = Path.Combine(
                revitPath,
                "Revit.exe");

            if (!File.Exists(revitExePath))
            {
                throw new FileNotFoundException(
                    $"No se encontró Revit.exe para Autodesk Revit {year}.");
            }

            try
            {
                var info = FileVersionInfo.GetVersionInfo(revitExePath);

                if (info.FileMajorPart == 26)
                {
                    return info.FileMinorPart >= 5
                        ? "NET10"
                        : "NET8";
                }

                // Uses ProductVersion if it has text, otherwise FileVersion, otherwise an empty
                // string.
                var productVersion =
                    string.IsNullOrWhiteSpace(info.ProductVersion)
                        ? info.FileVersion ?? string.Empty
                        : info.ProductVersion;

                if (TryGetRevit2026UpdateNumber(
                        productVersion,
                        out var revitUpdate))
                {
                    return revitUpdate >= 5
                        ? "NET10"
                        : "NET8";
                }
            }
            catch
            {
                // Si no hay número de actualización, el instalador no supone
                // por extensión que Revit 2026.0-2026.4 usa .NET 10.
            }

            throw new InvalidOperationException(
                "No se pudo determinar si Autodesk Revit 2026 utiliza .NET 8 o .NET 10." + "\n\n" +
                "FENLATIX no continuará para evitar instalar un build incompatible.");
        }

        /// <summary>
        /// Reads runtimeOptions.framework.version first, then each entry of the
        /// runtimeOptions.frameworks array until one parses. For example, "version": "8.0.0" gives
        /// 8. runtimeMajor is 0 whenever the result is false.
        /// </summary>
        private static bool TryGetRuntimeMajorVersion(
            System.Text.Json.JsonElement root,
            out int runtimeMajor)
        {
            runtimeMajor = 0;

            try
            {
                if (!root.TryGetProperty("runtimeOptions", out var runtimeOptions))
                {
                    return false;
                }

                if (runtimeOptions.TryGetProperty("framework", out var framework))
                {
                    if (TryReadFrameworkMajorVersion(
                            framework,
                            out runtimeMajor))
                    {
                        return true;
                    }
                }

                // The first array entry with a readable version wins, whatever its framework name.
                if (runtimeOptions.TryGetProperty("frameworks", out var frameworks)
                    && frameworks.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var item in frameworks.EnumerateArray())
                    {
                        if (TryReadFrameworkMajorVersion(
                                item,
                                out runtimeMajor))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                runtimeMajor = 0;
                return false;
            }

            runtimeMajor = 0;
            return false;
        }

        private static bool TryReadFrameworkMajorVersion(
            System.Text.Json.JsonElement framework,
            out int runtimeMajor)
        {
            runtimeMajor = 0;

            try
            {
                if (!framework.TryGetProperty("version", out var versionElement))
                {
                    return false;
                }

                // GetString throws for a version that is not a string; the catch below turns that
                // into false.
                var versionText = versionElement.GetString();

                if (string.IsNullOrWhiteSpace(versionText))
                {
                    return false;
                }

                // Takes the text before the first dot, so "10.0.1" gives 10 and "10" gives 10.
                var majorText = versionText.Split('.')[0];

                return int.TryParse(majorText, out runtimeMajor);
            }
            catch
            {
                runtimeMajor = 0;
                return false;
            }
        }

        private static bool TryGetRevit2026UpdateNumber(
            string versionText,
            out int updateNumber)
        {
            updateNumber = 0;

            if (string.IsNullOrWhiteSpace(versionText))
            {
                return false;
            }

            var parts = versionText.Split(
                new[] { '.', ' ', '-', '_' },
                StringSplitOptions.RemoveEmptyEntries);

            // Stops one token before the end so that parts[i + 1] always exists; a trailing 26
            // cannot match.
            for (var i = 0; i < parts.Length - 1; i++)
            {
                if (!int.TryParse(parts[i], out var major))
                {
                    continue;
                }

                if (major != 26)
                {
                    continue;
                }

                // If the next token is not numeric, the scan goes on to later tokens.
                if (int.TryParse(parts[i + 1], out updateNumber))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies the named embedded resource to the destination, replacing any existing file and
        /// holding it unshared while writing; a missing resource throws with its name in the
        /// message.
        /// </summary>
        private static void ExtractEmbeddedResource(
            string resourceName,
            string destinationPath)
        {
            using var stream =
                Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream(resourceName);

            if (stream is null)
                throw new FileNotFoundException(
                    "El instalador no contiene el recurso requerido:\n"
                    + resourceName);

            using var output =
                new FileStream(
                    destinationPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None);

            stream.CopyTo(output);
        }

        /// <summary>
        /// Escapes XML special characters in the path, so a folder name containing '&amp;' is
        /// written as "&amp;amp;" and the manifest stays well formed; the ?? guards a null result
        /// from Escape.
        /// </summary>
        private static string BuildAddinManifest(string dllPath)
        {
            var escaped =
                SecurityElement.Escape(dllPath)
                ?? dllPath;

            return $@"<?xml version=""1.0"" encoding=""utf-8"" standalone=""no""?>
<RevitAddIns>
  <AddIn Type=""Application"">
    <Name>FENLATIX</Name>
    <Assembly>{escaped}</Assembly>
    <AddInId>{AddInId}</AddInId>
    <FullClassName>FenlaTix.App</FullClassName>
    <VendorId>FRACTAL</VendorId>
    <VendorDescription>Lumen Works - BIM Technology</VendorDescription>
  </AddIn>
</RevitAddIns>";
        }

        /// <summary>
        /// Starts the detected Revit for the update year through the shell and then closes the
        /// setup window; on failure the window stays open and the error is shown in the auto panel.
        /// </summary>
        private void OpenRevitButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                var revitPath =
                    DetectRevit(_autoUpdateRevitYear);

                if (string.IsNullOrWhiteSpace(revitPath))
                {
                    throw new FileNotFoundException(
                        $"No se encontró Autodesk Revit {_autoUpdateRevitYear}.");
                }

                var exePath =
                    Path.Combine(revitPath, "Revit.exe");

                if (!File.Exists(exePath))
                {
                    throw new FileNotFoundException(
                        $"No se encontró Revit.exe para Autodesk Revit {_autoUpdateRevitYear}.");
                }

                Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = exePath,
                        UseShellExecute = true
                    });

                Close();
            }
            catch (Exception ex)
            {
                ShowAutoUpdateError(
                    "La actualización terminó correctamente, pero Autodesk Revit no pudo abrirse automáticamente." +
                    "\n\n" +
                    ex.Message);
            }
        }

        /// <summary>
        /// Any process named Revit counts as running; a failure to list processes is treated as not
        /// running.
        /// </summary>
        private static bool IsRevitRunning()
        {
            try
            {
                return Process.GetProcessesByName("Revit").Length > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
