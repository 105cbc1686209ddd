/*
 * Drives a borderless window that installs and removes an add-in for each yearly version found
 * under the user's ApplicationData Addins folders. On load it probes cloud storage for consecutive
 * yearly ZIP packages to fill the view model's Versions, then checks whether anything is already
 * installed, and only then enables the buttons. Install and Delete both start with
 * RefreshInterface and FindRevitVersions, then walk Versions and remove old files; Install also
 * downloads and unpacks the package and a template file. All state is shared through the ViewModel
 * held in DataContext, and progress goes to the bar and text through ProgressStatusUpdate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace DorriRen;

/// <summary>
///     Логика взаимодействия для MainWindow.xaml
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Base address for packages, overridable through the IxveDorCloudPath environment variable;
    /// the year and file name are appended, so version 2024 is fetched from base +
    /// "2024/IxveDor.zip".
    /// </summary>
    private static readonly string CloudPath =
        Environment.GetEnvironmentVariable("IxveDorCloudPath") ?? "https://backend.example/storage/v1/object/public/IxveDor/";

    public MainWindow()
    {
        InitializeComponent();
        var vm = new ViewModel();
        DataContext = vm;
        // The ping runs without being awaited and its result is discarded.
        _ = CheckConnection();
        // Both buttons stay disabled until the Loaded handler finishes, because both actions read
        // Versions, which is empty until GetAvailableVersions has run.
        InstallStartButton.IsEnabled = DeleteStartButton.IsEnabled = false;
        Loaded += async (_, _) =>
        {
            // Versions must be filled first: FindAnyIxvedor loops over Versions and returns false
            // for an empty list.
            await GetAvailableVersions();
            vm.IsInstalled = FindAnyIxvedor();
            InstallStartButton.IsEnabled = DeleteStartButton.IsEnabled = true;
        };
    }

    /// <summary>
    /// DragMove only works while the left button is down, so other buttons are ignored.
    /// </summary>
    private void Move(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void Cancel(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Returns true only when a ping to IxveDorPingHost, or the built-in default host, answers with
    /// Success; a null reply, a failed status or any exception, such as having no network, gives
    /// false.
    /// </summary>
    private static async Task<bool> CheckConnection()
    {
        try
        {
            var ping = new Ping();
            var host = Environment.GetEnvironmentVariable("IxveDorPingHost") ?? "203.0.113.10";
            var reply = await ping.SendPingAsync(host);
            if (reply == null || reply.Status != IPStatus.Success)
            {
                return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Requests each year's ZIP starting at 2023, and the first failed request ends the scan, so
    /// Versions always holds a contiguous run of years. For example, if 2023 through 2025 answer
    /// and 2026 fails, Versions becomes 2023, 2024, 2025; if 2023 fails, the list stays empty.
    /// </summary>
    private async Task GetAvailableVersions()
    {
        if (DataContext is ViewModel vm)
        {
            vm.Versions.Clear();

            using var client = new HttpClient();
            for (var i = 2023; i < 2100; i++)
            {
                try
                {
                    // The stream is opened only to prove the package exists and is disposed right
                    // away.
                    using var stream = await client.GetStreamAsync(CloudPath + i + "/IxveDor.zip");
                    vm.Versions.Add(i);
                }
                catch
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Counts the versions that have an Addins subfolder; Install and Delete divide their progress
    /// steps by this count, and zero stops both before any work starts.
    /// </summary>
    private int FindRevitVersions()
    {
        if (DataContext is ViewModel vm)
        {
            var result = 0;
            var folder = Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData);
            foreach (var v in vm.Versions)
            {
                var fullPath = Path.Combine(folder, $"Autodesk\\Revit\\Addins\\{v}");
                if (Directory.Exists(fullPath))
                {
                    result++;
                }
            }

            return result;
        }

        return 0;
    }

    /// <summary>
    /// True when any version folder holds IxveDor.dll or the user-level QRKey variable is
    /// non-empty; the variable check sits inside the loop, so it counts only when Versions has at
    /// least one entry.
    /// </summary>
    private bool FindAnyIxvedor()
    {
        if (DataContext is ViewModel vm)
        {
            var folder = Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData);
            foreach (var version in vm.Versions)
            {
                if (File.Exists(Path.Combine(folder, $"Autodesk\\Revit\\Addins\\{version}\\IxveDor.dll")) ||
                    !string.IsNullOrEmpty(
                        Environment.GetEnvironmentVariable("QRKey", EnvironmentVariableTarget.User)))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Install turns this button back on only in the paths where it returns after a per-version
    /// failure.
    /// </summary>
    private async void InstallStart(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModel vm)
        {
            InstallStartButton.IsEnabled = false;
            RefreshInterface();
            var countVersions = FindRevitVersions();
            if (countVersions > 0)
            {
                await Install(vm, countVersions);
                // Install catches its own exceptions, so NotInProcess is set here even when it
                // ended with an error.
                vm.NotInProcess = true;
            }
            else
            {
                vm.ErrorText =
                    $"Не удалось обнаружить ни одну из поддерживаемых версий Autodesk Revit для IxveDor! ({string.Join(",", vm.Versions)})";
            }
        }
    }

    /// <summary>
    /// Deletion also needs an existing installation, which is checked after a version folder has
    /// been found.
    /// </summary>
    private async void DeleteStart(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModel vm)
        {
            RefreshInterface();
            var countVersions = FindRevitVersions();
            if (countVersions > 0)
            {
                if (FindAnyIxvedor())
                {
                    await Delete(vm, countVersions);
                    vm.NotInProcess = true;
                }
                else
                {
                    vm.ErrorText = "Не удалось обнаружить установленных версий IxveDor!";
                }
            }
            else
            {
                vm.ErrorText =
                    $"Не удалось обнаружить ни одну из поддерживаемых версий Autodesk Revit для IxveDor! ({string.Join(",", vm.Versions)})";
            }
        }
    }

    /// <summary>
    /// Both writes go through the dispatcher, and any exception is swallowed so that a progress
    /// update cannot abort install or delete.
    /// </summary>
    private void ProgressStatusUpdate(string text, int value)
    {
        try
        {
            Progress.Dispatcher.Invoke(() =>
            {
                Progress.Value = value;
            });
            Progress.Dispatcher.Invoke(() =>
            {
                ProgressText.Text = text;
            });
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Progress starts at 10, and each version folder adds 20, 30, 15, 20 and 20 divided by
    /// countVersions with integer division; with two folders the steps are 10, 15, 7, 10 and 10. A
    /// final call then sets it to 100.
    /// </summary>
    private async Task Install(ViewModel vm, int countVersions)
    {
        try
        {
            var percent = 10;
            ProgressStatusUpdate("Проверка соединения и доступа к облаку...", percent);
            await Task.Delay(200);
            if (await CheckConnection())
            {
                // Versions is probed again here, so the loop uses the current cloud list.
                await GetAvailableVersions();
                foreach (var version in vm.Versions)
                {
                    var settingsDirectoryGeneral =
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                        "\\IxveDor";
                    var settingsDirectory =
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                        $"\\IxveDor_{version}";
                    var templatePath = $"{settingsDirectory}\\IxveDor_R{version}.rvt";
                    var installDirectory = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        $"Autodesk\\Revit\\Addins\\{version}");
                    // Versions with no Addins folder are skipped without a message.
                    if (Directory.Exists(installDirectory))
                    {
                        try
                        {
                            percent += 20 / countVersions;
                            ProgressStatusUpdate($"Поиск и удаление IxveDor {version}...", percent);
                            await Task.Delay(200);
                            // The old installation is removed first: both settings folders and the
                            // .addin file are deleted with failures ignored, and only a failed DLL
                            // delete stops the whole install with a message asking the user to
                            // close the host application.
                            if (Directory.Exists(installDirectory))
                            {
                                try
                                {
                                    Directory.Delete(settingsDirectoryGeneral, true);
                                }
                                catch
                                {
                                    // ignored
                                }

                                try
                                {
                                    Directory.Delete(settingsDirectory, true);
                                }
                                catch
                                {
                                    // ignored
                                }

                                try
                                {
                                    File.Delete(Path.Combine(installDirectory, "IxveDor.addin"));
                                }
                                catch
                                {
                                    // ignored
                                }

                                try
                                {
                                    File.Delete(Path.Combine(installDirectory, "IxveDor.dll"));
                                }
                                catch
                                {
                                    vm.ErrorText =
                                        $"Не удалось удалить IxveDor {version}. Убедитесь, что у Вас закрыт программный продукт Autodesk Revit {version}!";
                                    InstallStartButton.IsEnabled = true;
                                    return;
                                }
                            }

                            // The version's settings folder is recreated so that the template
                            // download below has a place to go.
                            Directory.CreateDirectory(settingsDirectory);
                            await Task.Delay(200);

                            percent += 30 / countVersions;
                            ProgressStatusUpdate($"Загрузка IxveDor {version} из облака...", percent);
                            await Task.Delay(100);
                            using var client = new HttpClient();
                            // This stream is not in a using block, but the ZipArchive is created
                            // without leaveOpen, so disposing the archive also disposes the
                            // stream; the variable is then reused for the template download.
                            var stream = await client.GetStreamAsync(CloudPath + version + "/IxveDor.zip");
                            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
                            {
                                await Task.Delay(200);
                                percent += 15 / countVersions;
                                ProgressStatusUpdate($"Распаковка и установка IxveDor {version}...",
                                    percent);
                                await Task.Delay(200);
                                // The base path ends in exactly one separator, so the prefix check
                                // below rejects entries that escape the folder through ".." or
                                // absolute names, and a sibling folder such as "...\20240" cannot
                                // match "...\2024".
                                var baseDirectory =
                                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory)) +
                                    Path.DirectorySeparatorChar;
                                foreach (var entry in zip.Entries)
                                {
                                    var p = Path.GetFullPath(Path.Combine(installDirectory, entry.FullName));
                                    if (!p.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                                    {
                                        continue;
                                    }

                                    // Entries without an extension, which includes directory
                                    // entries ending in a separator, are not extracted; files are
                                    // overwritten, and the first failed write stops the install.
                                    if (!string.IsNullOrEmpty(Path.GetExtension(p)))
                                    {
                                        try
                                        {
                                            entry.ExtractToFile(p, true);
                                        }
                                        catch
                                        {
                                            vm.ErrorText =
                                                $"Не удалось развернуть IxveDor {version}, убедитесь, что папка {installDirectory} доступна и у Вас закрыт программный продукт Autodesk Revit {version}!";
                                            InstallStartButton.IsEnabled = true;
                                            return;
                                        }
                                    }
                                }
                            }

                            // The template is saved as IxveDor_R{version}.rvt inside the folder
                            // created above, replacing any existing file.
                            if (Directory.Exists(settingsDirectory))
                            {
                                using (stream =
                                    await client.GetStreamAsync(CloudPath + version + "/IxveDor_R" + version +
                                        ".rvt"))
                                {
                                    await Task.Delay(200);
                                    percent += 20 / countVersions;
                                    ProgressStatusUpdate($"Установка шаблона IxveDor {version}...", percent);
                                    await Task.Delay(200);
                                    await using (var outputFileStream = new FileStream(templatePath, FileMode.Create))
                                    {
                                        await stream.CopyToAsync(outputFileStream);
                                    }
                                }
                            }

                            await Task.Delay(200);
                            percent += 20 / countVersions;
                        }
                        catch (Exception ex)
                        {
                            // Any other failure for a version, such as a download error, stops the
                            // loop; versions already processed keep their new files.
                            vm.ErrorText = "Неизвестная ошибка! " + ex.Message;
                            InstallStartButton.IsEnabled = true;
                            return;
                        }
                    }
                }

                ProgressStatusUpdate("Продукт IxveDor успешно установлен!", 100);
                await Task.Delay(100);
                vm.SuccessInstalled = true;
                // IsInstalled is recomputed from disk and the environment, not simply set to true.
                vm.IsInstalled = FindAnyIxvedor();
            }
            else
            {
                // Reached when the ping fails; nothing on disk has been changed at this point.
                vm.ErrorText = "Ошибка! Проверьте интернет соединение и доступ к https://backend.example/!";
            }
        }
        catch (Exception ex)
        {
            vm.ErrorText = "Неизвестная ошибка! " + ex.Message;
        }
    }

    /// <summary>
    /// Progress starts at 10 and each version folder adds 80 / countVersions; with three folders it
    /// goes 10, 36, 62, 88 and then 100.
    /// </summary>
    private async Task Delete(ViewModel vm, int countVersions)
    {
        try
        {
            ProgressStatusUpdate("Поиск и удаление сервера лицензий...", 10);
            await Task.Delay(200);
            var percent = 10;
            // The user-level QRKey variable is cleared before any files are removed, so afterwards
            // FindAnyIxvedor depends only on the DLL files.
            Environment.SetEnvironmentVariable("QRKey", null, EnvironmentVariableTarget.User);
            await Task.Delay(200);
            foreach (var version in vm.Versions)
            {
                var settingsDirectoryGeneral =
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                    "\\IxveDor";
                var settingsDirectory =
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                    $"\\IxveDor_{version}";
                var installDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    $"Autodesk\\Revit\\Addins\\{version}");
                if (Directory.Exists(installDirectory))
                {
                    try
                    {
                        percent += 80 / countVersions;
                        ProgressStatusUpdate($"Поиск и удаление IxveDor {version}...", percent);
                        await Task.Delay(200);
                        if (Directory.Exists(installDirectory))
                        {
                            try
                            {
                                Directory.Delete(settingsDirectoryGeneral, true);
                            }
                            catch
                            {
                                // ignored
                            }

                            try
                            {
                                Directory.Delete(settingsDirectory, true);
                            }
                            catch
                            {
                                // ignored
                            }

                            try
                            {
                                File.Delete(Path.Combine(installDirectory, "IxveDor.addin"));
                            }
                            catch
                            {
                                // ignored
                            }

                            try
                            {
                                // A locked DLL stops the loop, so versions handled earlier stay
                                // removed while later ones are left in place.
                                File.Delete(Path.Combine(installDirectory, "IxveDor.dll"));
                            }
                            catch
                            {
                                vm.ErrorText =
                                    $"Не удалось удалить IxveDor {version}. Убедитесь, что у Вас закрыт программный продукт Autodesk Revit {version}!";
                                return;
                            }
                        }

                        await Task.Delay(200);
                    }
                    catch (Exception ex)
                    {
                        vm.ErrorText = "Неизвестная ошибка! " + ex.Message;
                        return;
                    }
                }
            }

            ProgressStatusUpdate("Продукт IxveDor успешно удален!", 100);
            await Task.Delay(200);
            // Recomputed so that the view reflects any DLL still present for another version.
            vm.IsInstalled = FindAnyIxvedor();
        }
        catch (Exception ex)
        {
            vm.ErrorText = "Неизвестная ошибка! " + ex.Message;
        }
    }

    /// <summary>
    /// Opens the link through the shell, ignoring failures; Handled is set so the hyperlink does
    /// not try to navigate on its own.
    /// </summary>
    private void Help(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // ignored
        }

        e.Handled = true;
    }

    /// <summary>
    /// Changing the selection clears the progress and any message from the previous run.
    /// </summary>
    private void PluginChange(object sender, SelectionChangedEventArgs e)
    {
        RefreshInterface();
    }

    /// <summary>
    /// Resets the bar, the text and the result flags; NotInProcess becomes false here and is set
    /// back to true by the button handlers once Install or Delete returns.
    /// </summary>
    private void RefreshInterface()
    {
        if (DataContext is ViewModel vm)
        {
            Progress.Value = 0;
            ProgressText.Text = string.Empty;
            vm.ErrorText = string.Empty;
            vm.SuccessInstalled = false;
            vm.NotInProcess = false;
        }
    }
}
