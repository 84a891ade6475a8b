/*
 * Runs a WPF game launcher window that restores a saved RAM value and tries a silent Microsoft
 * sign-in on load. The user can sign in interactively or type a nickname to play offline. Pressing
 * play saves the RAM value and locks the inputs. It then gets a portable Java, writes a Fabric
 * profile, mirrors mods from a remote repository, fetches a server list and lets CmlLib install
 * and start the game. _session is the shared state that login, logout and play read to decide
 * which controls to enable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Auth.Microsoft;
using CmlLib.Core.ProcessBuilder;

namespace TorneVel;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null means offline play, and PlayButton_Click then builds an offline session from the typed
    /// nickname.
    /// </summary>
    private MSession? _session;
    /// <summary>
    /// Holds the last RAM slider value as plain number text; PlayButton_Click writes it and
    /// MainWindow_Loaded reads it back.
    /// </summary>
    private readonly string _ramFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft", "brivivik_ram.txt");

    public MainWindow()
    {
        InitializeComponent();
        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // A missing file or text that does not parse as a double leaves the slider at its XAML
        // default.
        if (File.Exists(_ramFilePath) && double.TryParse(File.ReadAllText(_ramFilePath), out double savedRam))
        {
            RamSlider.Value = savedRam;
        }

        try
        {
            StatusLabel.Text = "Sprawdzanie sesji Premium...";
            var handler = JELoginHandlerBuilder.BuildDefault();
            // Uses cached credentials without opening a window; a null result and any exception
            // both leave _session null and the launcher offline.
            var session = await handler.AuthenticateSilently();
            
            if (session != null)
            {
                _session = session;
                UsernameBox.Text = session.Username;
                // The nickname box and login button are locked so the name used at play time
                // matches the signed-in account.
                UsernameBox.IsEnabled = false;
                MSLoginButton.IsEnabled = false;
                MSLoginButton.Background = Brushes.Gold;
                MSLoginButton.Content = "ZALOGOWANO PREMIUM";
                MSLogoutButton.Visibility = Visibility.Visible;
                StatusLabel.Text = $"Witaj z powrotem, {session.Username}!";
            }
            else
            {
                StatusLabel.Text = "Gotowy do gry (Offline)";
            }
        }
        catch
        {
            StatusLabel.Text = "Gotowy do gry (Offline)";
        }
    }

    private void UsernameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Returns early while SkinHead is still null, so the handler cannot touch the image before
        // that control is set.
        if (SkinHead == null) return;
        string nick = UsernameBox.Text.Trim();
        // Names of one or two characters and the placeholder text skip the request and keep the
        // previous image; typing "Ab" does nothing, "Abc" requests Abc's 128-pixel avatar.
        if (nick.Length > 2 && nick != "Twój Nick")
        {
            try {
                // A nickname that makes the Uri invalid throws here and is ignored, leaving the
                // old image.
                SkinHead.Source = new BitmapImage(new Uri($"https://minotar.net/avatar/{nick}/128.png"));
            }
            catch { /* ignorujemy */ }
        }
    }

    private async void MSLoginButton_Click(object sender, RoutedEventArgs e)
    {
        StatusLabel.Text = "Otwieranie okna logowania Microsoft...";
        try
        {
            var handler = JELoginHandlerBuilder.BuildDefault();
            // Cancelling or failing throws before the assignment completes, so _session keeps its
            // previous value and the catch reports the error.
            _session = await handler.AuthenticateInteractively();
            
            UsernameBox.Text = _session.Username;
            UsernameBox.IsEnabled = false;
            MSLoginButton.IsEnabled = false;
            MSLoginButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#c49d16"));
            MSLoginButton.Content = "ZALOGOWANO PREMIUM";
            MSLogoutButton.Visibility = Visibility.Visible;
            MSLogoutButton.IsEnabled = true;
            StatusLabel.Text = $"Zalogowano Premium: {_session.Username}";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Logowanie anulowane lub błąd: {ex.Message}");
            StatusLabel.Text = "Gotowy do gry";
        }
    }

    private async void MSLogoutButton_Click(object sender, RoutedEventArgs e)
    {
        StatusLabel.Text = "Wylogowywanie...";
        
        try
        {
            var handler = JELoginHandlerBuilder.BuildDefault();
            // Sign-out errors are ignored, so the local state below is reset to offline in every
            // case.
            await handler.Signout();
        }
        catch { }
        
        _session = null;
        
        UsernameBox.Text = "";
        UsernameBox.IsEnabled = true;
        
        MSLoginButton.IsEnabled = true;
        MSLoginButton.Content = "ZALOGUJ MICROSOFT";
        MSLoginButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00a4ef"));
        
        MSLogoutButton.Visibility = Visibility.Collapsed;
        SkinHead.Source = new BitmapImage(new Uri("https://minotar.net/avatar/char/128.png"));
        
        StatusLabel.Text = "Wylogowano. Możesz grać offline lub zalogować się ponownie.";
    }

    private async void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        string username = UsernameBox.Text.Trim();
        
        // An empty box or the placeholder text stops the launch; a signed-in user passes because
        // the box holds their username.
        if (string.IsNullOrEmpty(username) || username == "Twój Nick")
        {
            MessageBox.Show("Mordo, najpierw wpisz swój nick!");
            return;
        }

        try
        {
            // Saving is best-effort: a write failure, such as a missing .minecraft folder, does
            // not block the launch.
            File.WriteAllText(_ramFilePath, RamSlider.Value.ToString());
        } catch {  }

        // All inputs stay locked for the whole install and play run; both the success and the
        // error path below unlock them again.
        PlayButton.IsEnabled = false;
        MSLoginButton.IsEnabled = false;
        MSLogoutButton.IsEnabled = false;
        UsernameBox.IsEnabled = false;
        RamSlider.IsEnabled = false;
        RamTextBox.IsEnabled = false;
        DownloadBar.Visibility = Visibility.Visible;

        try
        {
            var path = new MinecraftPath();
            var launcher = new MinecraftLauncher(path);

            // A signed-in session takes priority over the typed name.
            MSession currentSession = _session ?? MSession.CreateOfflineSession(username);
            string javaPath = await GetPortableJavaPath();
            
            StatusLabel.Text = "Sprawdzanie wersji Fabric...";
            // The profile JSON is written before InstallAsync so the version named fabricVersion
            // exists when the launcher installs it.
            string fabricVersion = await InstallFabricManual(path, "26.1", "0.18.5");
            
            // Both helpers catch their own errors, so a failed mod or server-list sync does not
            // stop the launch.
            await SyncBRIVIVIKMods(path);
            await EnsureServersDat(path);

            StatusLabel.Text = "Instalowanie plików gry...";
            await launcher.InstallAsync(fabricVersion);

            var launchOption = new MLaunchOption
            {
                Session = currentSession,
                MaximumRamMb = (int)RamSlider.Value,
                JavaPath = javaPath
            };

            StatusLabel.Text = "BRIVIVIK odpala... Do zobaczenia na serwerze!";
            using var process = await launcher.CreateProcessAsync(fabricVersion, launchOption);

            // WaitForExit runs on a pool thread so the UI thread stays free; the code after the
            // await runs on the UI thread again once the game exits.
            this.Hide();
            process.Start();

            await Task.Run(() => {
                process.WaitForExit();
            });
            this.Show();
            PlayButton.IsEnabled = true;
            RamSlider.IsEnabled = true;
            RamTextBox.IsEnabled = true;
            DownloadBar.Visibility = Visibility.Hidden;

            // Only the controls matching the current mode are restored: signed in gets logout
            // back, offline gets the nickname box and login button.
            if (_session != null)
            {
                MSLogoutButton.IsEnabled = true; 
            }
            else
            {
                MSLoginButton.IsEnabled = true;
                UsernameBox.IsEnabled = true;
            }
                
            StatusLabel.Text = "Witaj z powrotem!";
        }
        catch (Exception ex)
        {
            // Show is needed because the window may already be hidden if Start threw.
            this.Show();
            MessageBox.Show($"Błąd krytyczny: {ex.Message}");
            PlayButton.IsEnabled = true;
            RamSlider.IsEnabled = true;
            RamTextBox.IsEnabled = true;
            DownloadBar.Visibility = Visibility.Hidden;
            
            if (_session != null)
            {
                MSLogoutButton.IsEnabled = true;
            }
            else
            {
                MSLoginButton.IsEnabled = true;
                UsernameBox.IsEnabled = true;
            }
            
            StatusLabel.Text = "Wystąpił błąd.";
        }
    }

    private void DiscordButton_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://discord.example/invite") { UseShellExecute = true });
    }

    private void ModsFolderButton_Click(object sender, RoutedEventArgs e)
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft", "mods");
        // The folder is created first so Explorer opens an existing path.
        if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        Process.Start("explorer.exe", path);
    }

    /// <summary>
    /// Returns javaw.exe under runtime/java25 beside the launcher, downloading and unpacking a JDK
    /// archive only when that file is missing.
    /// </summary>
    private async Task<string> GetPortableJavaPath()
    {
        string launcherDir = AppDomain.CurrentDomain.BaseDirectory;
        string javaExe = Path.Combine(launcherDir, "runtime", "java25", "bin", "javaw.exe");

        if (File.Exists(javaExe)) return javaExe;
        StatusLabel.Text = "Pobieranie środowiska Java 25 (ok. 160MB)...";

        string downloadUrl = "https://api.adoptium.net/v3/binary/latest/25/ga/windows/x64/jdk/hotspot/normal/eclipse?project=jdk";
        string tempZip = Path.Combine(launcherDir, "java_temp.zip");
        string tempExtract = Path.Combine(launcherDir, "temp_java");
        string runtimeDir = Path.Combine(launcherDir, "runtime");
        string targetDir = Path.Combine(runtimeDir, "java25");

        // Leftovers from an interrupted earlier download are removed so extraction starts into an
        // empty folder.
        if (Directory.Exists(tempExtract)) Directory.Delete(tempExtract, true);
        if (File.Exists(tempZip)) File.Delete(tempZip);

        using (var client = new HttpClient())
        {
            // The whole archive is held in memory before being written to disk.
            var bytes = await client.GetByteArrayAsync(downloadUrl);
            await File.WriteAllBytesAsync(tempZip, bytes);

            StatusLabel.Text = "Rozpakowywanie Javy...";
            System.IO.Compression.ZipFile.ExtractToDirectory(tempZip, tempExtract);

            // Takes the first top-level folder of the archive as the JDK; an empty extract throws
            // here and the launch fails.
            string extractedJdkFolder = Directory.GetDirectories(tempExtract).First();
            
            if (!Directory.Exists(runtimeDir)) Directory.CreateDirectory(runtimeDir);
            // Directory.Move needs a target that does not exist, so a partial java25 folder
            // without javaw.exe is removed first.
            if (Directory.Exists(targetDir)) Directory.Delete(targetDir, true);
            Directory.Move(extractedJdkFolder, targetDir);

            Directory.Delete(tempExtract, true);
            File.Delete(tempZip);
        }

        return javaExe;
    }

    /// <summary>
    /// Mirrors the top-level .jar files of the remote repository listing: local jars absent from
    /// the listing are deleted and missing ones downloaded. A local file with a matching name is
    /// kept even if its content differs.
    /// </summary>
    private async Task SyncBRIVIVIKMods(MinecraftPath path)
    {
        string modsFolder = Path.Combine(path.BasePath, "mods");
        if (!Directory.Exists(modsFolder)) Directory.CreateDirectory(modsFolder);

        string repoApi = "https://api.github.com/repos/Landenex/BRIVIVIK-Mody/contents/";
        string rawUrl = "https://raw.githubusercontent.com/Landenex/BRIVIVIK-Mody/main/";

        using (var client = new HttpClient())
        {
            client.DefaultRequestHeaders.Add("User-Agent", "BRIVIVIK");

            // Any failure, such as no network or an error response from the API, stops the sync at
            // that point and leaves the folder as it is, with some jars possibly deleted and not
            // yet downloaded.
            try
            {
                StatusLabel.Text = "Synchronizacja modów z serwerem...";
                var response = await client.GetStringAsync(repoApi);
                // Keeps names ending in .jar that equal their own file name, so names with path
                // separators are dropped; entries without a name become empty strings and fall
                // out.
                var serverMods = JsonNode.Parse(response)!.AsArray()
                                         .Select(x => x?["name"]?.GetValue<string>() ?? "")
                                         .Where(x => x.EndsWith(".jar") && x == Path.GetFileName(x)).ToList();

                var localMods = Directory.GetFiles(modsFolder, "*.jar").Select(Path.GetFileName).ToList();
                foreach (var local in localMods)
                {
                    // Jars added by hand that are not in the listing are deleted as well.
                    if (local != null && !serverMods.Contains(local)) File.Delete(Path.Combine(modsFolder, local));
                }

                foreach (var remote in serverMods)
                {
                    string localPath = Path.Combine(modsFolder, remote);
                    if (!File.Exists(localPath))
                    {
                        StatusLabel.Text = $"Pobieranie moda: {remote}...";
                        var bytes = await client.GetByteArrayAsync(rawUrl + remote);
                        await File.WriteAllBytesAsync(localPath, bytes);
                    }
                }
            }
            catch { }
        }
    }
    /// <summary>
    /// Downloads the server list only when servers.dat is absent, so an existing file is never
    /// overwritten; errors leave it missing and the launch goes on.
    /// </summary>
    private async Task EnsureServersDat(MinecraftPath path)
    {
        string serverFile = Path.Combine(path.BasePath, "servers.dat");
        if (!File.Exists(serverFile))
        {
            try
            {
                StatusLabel.Text = "Konfiguracja listy serwerów...";
                
                using (var client = new HttpClient())
                {
                    string url = "https://raw.githubusercontent.com/Landenex/BRIVIVIK-Mody/main/servers.dat";
                    var bytes = await client.GetByteArrayAsync(url);
                    await File.WriteAllBytesAsync(serverFile, bytes);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Builds a version name such as fabric-loader-0.18.5-26.1 from the arguments, writes the
    /// loader profile JSON into that version folder and returns the name. An existing JSON is
    /// reused without checking its content, so the network is used only when the file is missing.
    /// </summary>
    private async Task<string> InstallFabricManual(MinecraftPath path, string mcVersion, string loaderVersion)
    {
        string versionName = $"fabric-loader-{loaderVersion}-{mcVersion}";
        string versionPath = Path.Combine(path.Versions, versionName);
        string jsonPath = Path.Combine(versionPath, $"{versionName}.json");
        
        if (!File.Exists(jsonPath))
        {
            Directory.CreateDirectory(versionPath);
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("User-Agent", "BRIVIVIK");
                string url = $"https://meta.fabricmc.net/v2/versions/loader/{mcVersion}/{loaderVersion}/profile/json";
                string json = await client.GetStringAsync(url);
                await File.WriteAllTextAsync(jsonPath, json);
            }
        }

        return versionName;
    }
}
