/*
 * A WPF launcher window that installs, updates and starts a game and rotates news images. The
 * constructor reads the local Version.txt files and sets the initial state, and the Loaded handler
 * then compares the local game version with the server's and reinstalls when they differ.
 * DownloadGameAsync streams the zip to disk, extracts it under the game folder with a path check,
 * deletes the zip and writes Version.txt last. All state changes go through SetGameState, which
 * keeps the Play button and the progress widgets in step with gameState. News is fetched
 * asynchronously, cut to the three newest items and cycled by a timer.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using System;
using Norbedex.Game.Launcher.Services.IServices;
using Norbedex.Game.Launcher.Services;

namespace Norbedex.Game.Launcher
{
    public partial class MainWindow : Window
    {
        // static HttpClient
        private static readonly HttpClient http = new HttpClient();

        /// <summary>
        /// Base address for every download; it ends with a slash and the relative paths below do
        /// not start with one, so plain string concatenation yields a single separator.
        /// </summary>
        private const string downloadUrl = "https://files.example/downloads/";
        private const string downloadGamePath = "Files/Game/Game.zip";
        /// <summary>
        /// Fetched twice: GetServerGameVersionAsync reads it to compare versions, and
        /// DownloadGameAsync saves it as the local Version.txt once the install has finished.
        /// </summary>
        private const string downloadGameVersionPath = "Files/Game/Version.txt";
        private const string downloadLauncherPath = "Files/Launcher/Launcher.zip";
        private const string downloadLauncherVersionPath = "Files/Launcher/Version.txt";
        // game file
        private const string gameFileName = "Game.zip";
        // game
        private const string gameExec = "NorbedexGameClient.exe";

        // game state
        public enum GameState
        {
            Unknown,     // Initial state before we know if local game exists
            NotInstalled, // Installation step
            /// <summary>
            /// Installing and Updating are the busy states; SetGameState disables the Play button
            /// in both, so a second download cannot be started from it.
            /// </summary>
            Installing,
            NeedUpdate,   // Update step
            Updating,
            Ready        // Play step
        }

        /// <summary>
        /// Install root under Program Files (x86), where writing usually needs elevated rights,
        /// which is why folder creation and file writes below catch UnauthorizedAccessException.
        /// </summary>
        private readonly string projectDestinationPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86) + "\\Norbedex";
        /// <summary>
        /// Change this only through SetGameState, so the button text and enabled flag match it.
        /// </summary>
        private GameState gameState = GameState.Unknown;

        // NEWS
        private readonly INewsService _newsService = new NewsService();
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so ShowNextNews can set NewsImage
        /// directly.
        /// </summary>
        private readonly DispatcherTimer _newsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        private List<NorbedexLibrary.ModelDtos.NewsDto> _latestNews = new List<NorbedexLibrary.ModelDtos.NewsDto>();
        /// <summary>
        /// Kept index-aligned with _latestNews: entry i is the image for news i, or null when that
        /// item has no usable image.
        /// </summary>
        private readonly List<BitmapImage> _newsImages = new List<BitmapImage>();
        private int _currentNewsIndex = 0;



        /// <summary>
        /// InitializeComponent must run first because the version methods and SetGameState write to
        /// named controls.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
            // Sets Ready or NotInstalled only from whether a local Version.txt exists; the
            // comparison with the server happens later, in MainWindow_Loaded.
            GetCurrentGameVersion();
            GetCurrentLauncherVersion();
            // LoadNews is async void and is not awaited; the Tick handler attached next is in
            // place long before the first 10-second tick.
            LoadNews();
            _newsTimer.Tick += (_, _) => ShowNextNews();
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await CheckForGameUpdatesAsync();
        }

        // PUBLIC METHODS

        private async void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            // Unknown, Installing and Updating have no case, so a click in those states does
            // nothing; SetGameState disables the button for all three.
            switch (gameState)
            {
                case GameState.Ready:
                    try
                    {
                        LaunchGame();
                        // The launcher closes only if Process.Start returned normally; a
                        // Win32Exception, such as a missing executable, keeps the window open and
                        // shows the message.
                        this.Close();
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Launch failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    break;

                case GameState.NeedUpdate:
                    // Unlike the automatic update, this path does not delete the Game folder
                    // first; extraction overwrites the existing files one entry at a time.
                    if (await DownloadGameAsync(true))
                    {
                        // Re-reads the Version.txt that the download has just written, which moves
                        // the state to Ready.
                        GetCurrentGameVersion();
                    }

                    break;
                case GameState.NotInstalled:
                    if (await DownloadGameAsync())
                    {
                        GetCurrentGameVersion();
                    }

                    break;
            }


        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DragBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Returns true only when the zip has been downloaded, extracted and deleted and
        /// Version.txt has been written. Progress uses 0–85% for the download and 85–100% for
        /// extraction. On a caught failure the message goes into the progress label and the state
        /// falls back to NeedUpdate or NotInstalled, so the button can retry.
        /// </summary>
        public async Task<bool> DownloadGameAsync(bool isUpdate = false)
        {
            // Download progress bar
            DownloadProgressBar.Value = 0;
            DownloadProgressLabel.Content = "Download Progress: 0%";
            // Setting the busy state before the first await disables the Play button for the whole
            // operation.
            SetGameState(isUpdate ? GameState.Updating : GameState.Installing);

            // Create game dir
            try
            {
                Directory.CreateDirectory(GetOutputGamePath());
            }
            catch (UnauthorizedAccessException ex)
            {
                DownloadProgressLabel.Content = ex.Message;
                SetGameState(isUpdate ? GameState.NeedUpdate : GameState.NotInstalled);
                return false;
            }


            try
            {
                // Ouvrir un flux HTTP avec ResponseHeadersRead
                using var responseGame = await http.GetAsync($"{downloadUrl}{downloadGamePath}", HttpCompletionOption.ResponseHeadersRead);
                // A non-success status throws HttpRequestException, which is handled by the catch
                // below.
                responseGame.EnsureSuccessStatusCode();

                // When the server sends no Content-Length this is 0, the download loop reports no
                // progress and the bar stays at 0 until extraction starts.
                var totalBytes = responseGame.Content.Headers.ContentLength ?? 0;
                var receivedBytes = 0L;

                // Ouvrir le stream HTTP
                using var inputStream = await responseGame.Content.ReadAsStreamAsync();

                // Préparer le fichier de sortie
                string destinationPath = Path.Combine(GetOutputGamePath(), gameFileName);
                // File.Create truncates any leftover Game.zip; the block closes the stream before
                // ZipFile.OpenRead reopens the file.
                using (var outputStream = File.Create(destinationPath))
                {
                    // Buffer 1MB
                    byte[] buffer = new byte[1024 * 1024];
                    int bytesRead;

                    // Copier avec progression
                    while ((bytesRead = await inputStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await outputStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                        receivedBytes += bytesRead;

                        if (totalBytes > 0)
                        {
                            // Scales download progress into 0–85; for example, 50 MB received of
                            // 200 MB gives 0.25 × 85 = 21.25, shown as "21%".
                            var progress = (double)receivedBytes / totalBytes * 85;
                            DownloadProgressBar.Value = progress;
                            DownloadProgressLabel.Content = $"Download Progress: {progress:F0}%";
                        }
                    }
                }

                // Fichier temporaire du game
                using var zipFile = ZipFile.OpenRead(destinationPath);

                // On garde la racine du ZIP comme racine du projet
                var totalEntryBytes = zipFile.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).Sum(e => e.Length);
                // totalEntryBytes sums the uncompressed lengths of file entries only; directory
                // entries, whose Name is empty, are excluded here and skipped in the loop.
                long extractedBytes = 0;

                foreach (var entry in zipFile.Entries)
                {
                    // Entries whose full name ends in a separator have an empty Name and are
                    // directories, which get created on demand through CreateDirectory below.
                    if (string.IsNullOrEmpty(entry.Name)) continue; // dossier

                    // Découpe robuste du chemin
                    var parts = entry.FullName.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    // Splitting on both slash kinds and dropping empty segments turns a leading
                    // slash into a relative path, so Path.Combine cannot treat the entry as
                    // rooted.
                    var relativePath = string.Join(Path.DirectorySeparatorChar, parts);
                    // The trailing separator is trimmed so that appending one in the check below
                    // gives exactly one.
                    var outputRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(this.GetOutputGamePath()));
                    var entryDestinationPath = Path.GetFullPath(Path.Combine(outputRoot, relativePath));
                    // The resolved path must lie strictly inside the output root; for example,
                    // "../x.dll" resolves to the Norbedex folder itself, lacks the "…\Game\"
                    // prefix and aborts the install through the IOException catch. The comparison
                    // ignores case, as Windows paths do.
                    if (!entryDestinationPath.StartsWith(outputRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException($"Invalid archive entry: {entry.FullName}");
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(entryDestinationPath));
                    // Extraction non bloquante pour l'UI
                    await Task.Run(() => entry.ExtractToFile(entryDestinationPath, overwrite: true));

                    // Counts uncompressed bytes, matching how totalEntryBytes was summed.
                    extractedBytes += entry.Length;
                    if (totalEntryBytes > 0)
                    {
                        // Maps extraction into 85–100; for example, 40 of 100 bytes extracted
                        // gives 85 + 0.4 × 15 = 91, shown as "91%".
                        var extractProgress = 85 + (double)extractedBytes / totalEntryBytes * 15;
                        DownloadProgressBar.Value = extractProgress;
                        DownloadProgressLabel.Content = $"Download Progress: {extractProgress:F0}%";
                    }
                    else
                    {
                        // Only reached when every file entry has length zero, so the bar jumps
                        // straight to 100.
                        DownloadProgressBar.Value = 100;
                        DownloadProgressLabel.Content = "Download Progress: 100%";
                    }
                }
                // Releases the archive's file handle now, because File.Delete on the next line
                // would fail while the zip is still open.
                zipFile.Dispose();

                File.Delete(destinationPath);

                // Version.txt is written last, so its presence marks a completed install; a
                // failure earlier leaves no new version file, and TryGetLocalGameVersion then
                // reports the game as not installed when the folder was emptied beforehand.
                using var responseVersionGame = await http.GetAsync($"{downloadUrl}{downloadGameVersionPath}", HttpCompletionOption.ResponseHeadersRead);
                responseVersionGame.EnsureSuccessStatusCode();
                // Ouvrir le stream HTTP
                using var inputVersionStream = await responseVersionGame.Content.ReadAsStreamAsync();
                using var outputVersionStream = File.Create(Path.Combine(GetOutputGamePath(), "Version.txt"));
                await inputVersionStream.CopyToAsync(outputVersionStream);

                DownloadProgressBar.Value = 100;
                DownloadProgressLabel.Content = "Download Progress: 100%";

                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                DownloadProgressLabel.Content = ex.Message;
            }
            catch (HttpRequestException ex)
            {
                DownloadProgressLabel.Content = ex.Message;
            }
            catch (IOException ex)
            {
                DownloadProgressLabel.Content = ex.Message;
            }
            catch (InvalidDataException ex)
            {
                DownloadProgressLabel.Content = ex.Message;
            }

            // Reached only after one of the four caught exception types; any other exception
            // propagates to the caller.
            SetGameState(isUpdate ? GameState.NeedUpdate : GameState.NotInstalled);
            return false;
        }

        // PRIVATE METHODS
        private bool IsGameFileExist()
        {
            // Checks only that the Game folder exists, not what it contains.
            return Directory.Exists(GetOutputGamePath());
        }

        private string GetOutputGamePath()
        {
            return Path.Combine(projectDestinationPath, "Game");
        }

        private string GetOutputLauncherPath()
        {
            return Path.Combine(projectDestinationPath, "Launcher");
        }

        /// <summary>
        /// Any non-empty Version.txt content counts as Ready; no comparison with the server is made
        /// here.
        /// </summary>
        private void GetCurrentGameVersion()
        {
            var localVersion = TryGetLocalGameVersion();
            if (!string.IsNullOrEmpty(localVersion))
            {
                GameVersionLabel.Content = $"Game : {localVersion}";
                SetGameState(GameState.Ready);
            }
            else
            {
                GameVersionLabel.Content = "Game : ?.?.?";
                SetGameState(GameState.NotInstalled);
            }
        }

        private string? TryGetLocalGameVersion()
        {
            try
            {
                var localVersionPath = Path.Combine(GetOutputGamePath(), "Version.txt");
                if (!File.Exists(localVersionPath))
                {
                    return null;
                }

                // Trimming removes a trailing newline, so the value compares equal to the server
                // version, which is trimmed the same way.
                return File.ReadAllText(localVersionPath).Trim();
            }
            catch
            {
                // Any read error is treated as not installed.
                return null;
            }
        }

        /// <summary>
        /// Runs once after the window loads and acts only when both versions are known and differ.
        /// The test is case-insensitive string equality, not ordering, so a lower server version
        /// also triggers the update. For example, local "1.0.0" against server "1.0.1" deletes the
        /// Game folder and reinstalls it.
        /// </summary>
        private async Task CheckForGameUpdatesAsync()
        {
            var serverVersion = await GetServerGameVersionAsync();
            if (string.IsNullOrWhiteSpace(serverVersion))
            {
                return; // Can't compare, keep current state
            }

            var localVersion = TryGetLocalGameVersion();
            if (string.IsNullOrWhiteSpace(localVersion))
            {
                return; // GetCurrentGameVersion treat not installed
            }

            if (string.Equals(localVersion, serverVersion, StringComparison.OrdinalIgnoreCase))
            {
                return; // Already up to date
            }

            SetGameState(GameState.Updating);
            DownloadProgressBar.Value = 0;
            DownloadProgressLabel.Content = "Preparing update...";

            // The whole Game folder is removed before downloading; if removal fails, a message box
            // is shown and the user is left with the Update button.
            if (!TryRemoveExistingInstallation())
            {
                SetGameState(GameState.NeedUpdate);
                return;
            }

            var updated = await DownloadGameAsync(true);
            if (updated)
            {
                GetCurrentGameVersion();
            }
        }

        private async Task<string?> GetServerGameVersionAsync()
        {

            try
            {
                // GetStringAsync throws on network errors or a non-success status; returning null
                // makes the caller keep the current state, so the launcher still works offline.
                var versionText = await http.GetStringAsync($"{downloadUrl}{downloadGameVersionPath}");
                return versionText.Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private bool TryRemoveExistingInstallation()
        {
            try
            {
                var gamePath = GetOutputGamePath();
                if (Directory.Exists(gamePath))
                {
                    Directory.Delete(gamePath, true); // cleanup old files before update
                }

                return true;
            }
            catch (Exception cleanupEx)
            {
                MessageBox.Show(cleanupEx.Message, "Update failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private void GetCurrentLauncherVersion()
        {
            try
            {
                // Unlike the game version, this text is not trimmed, so a trailing newline in the
                // file ends up in the label.
                LauncherVersionLabel.Content = $"Launcher : {File.ReadAllText(Path.Combine(GetOutputLauncherPath(), "Version.txt"))}";
            }
            catch (Exception)
            {
                LauncherVersionLabel.Content = "Launcher : ?.?.?";
            }
        }

        private void GetServerVersions()
        {

        }

        // NEWS METHODS
        private async void LoadNews()
        {
            try
            {
                var response = await _newsService.GetAllNewsAsync();
                if (response != null && response.IsSuccess && response.Result != null)
                {
                    // Result is converted to its string form and parsed as a JSON array of
                    // NewsDto.
                    var news = JsonConvert.DeserializeObject<List<NorbedexLibrary.ModelDtos.NewsDto>>(Convert.ToString(response.Result!) ?? string.Empty);
                    if (news != null)
                    {
                        // Keeps the three most recent items; for example, five items dated Monday
                        // to Friday leave Friday, Thursday and Wednesday, in that order.
                        _latestNews = news.OrderByDescending(n => n.PublishDate).Take(3).ToList();
                        // Images are built before DisplayNews(0) so that index 0 already has its
                        // entry.
                        PreloadNewsImages();
                    }


                    // If deserialization returned null, _latestNews keeps its previous value,
                    // which is empty on the first load.
                    if (_latestNews.Count > 0)
                    {
                        DisplayNews(0);
                        _newsTimer.Start();
                    }
                    else
                    {
                        NewsImage.Source = null;
                    }
                }
                else
                {
                    NewsImage.Source = null;
                }
            }
            catch (Exception)
            {
                NewsImage.Source = null;
            }
        }

        private void PreloadNewsImages()
        {
            // Clearing first keeps the list aligned with _latestNews when news is loaded again.
            _newsImages.Clear();
            foreach (var n in _latestNews)
            {
                if (!string.IsNullOrEmpty(n.ImageUrl))
                {
                    try
                    {
                        var img = new BitmapImage();
                        img.BeginInit();
                        img.UriSource = new Uri(n.ImageUrl);
                        // OnLoad reads the whole image during EndInit, and freezing makes the
                        // bitmap immutable and usable from other threads.
                        img.CacheOption = BitmapCacheOption.OnLoad;
                        img.EndInit();
                        if (img.CanFreeze) img.Freeze();
                        _newsImages.Add(img);
                    }
                    catch
                    {
                        // A null placeholder keeps the indices aligned when a URI is malformed or
                        // the image cannot be created.
                        _newsImages.Add(null!);
                    }
                }
                else
                {
                    _newsImages.Add(null!);
                }
            }
        }

        private void DisplayNews(int index)
        {
            if (_latestNews.Count == 0) return;
            // The modulo wraps the index; with three items an index of 3 becomes 0.
            _currentNewsIndex = index % _latestNews.Count;
            // ElementAtOrDefault yields null when the image list is shorter, which clears the
            // image instead of throwing.
            NewsImage.Source = _newsImages.ElementAtOrDefault(_currentNewsIndex);
        }

        private void ShowNextNews()
        {
            if (_latestNews.Count == 0) return;
            DisplayNews((_currentNewsIndex + 1) % _latestNews.Count);
        }

        private void ShowPrevNews()
        {
            if (_latestNews.Count == 0) return;
            // Adding Count before the modulo prevents a negative result; with three items, going
            // back from 0 gives (0 − 1 + 3) % 3 = 2.
            DisplayNews((_currentNewsIndex - 1 + _latestNews.Count) % _latestNews.Count);
        }

        private void NewsImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Opens the fixed site in the default browser through the shell; any failure is
                // ignored.
                var psi = new System.Diagnostics.ProcessStartInfo("https://files.example/") { UseShellExecute = true };
                System.Diagnostics.Process.Start(psi);
            }
            catch { }
        }

        private void NextNewsButton_Click(object sender, RoutedEventArgs e)
        {
            // Stopping and restarting resets the 10-second interval, so a manual step is not
            // followed at once by an automatic one.
            _newsTimer.Stop();
            ShowNextNews();
            _newsTimer.Start();
        }

        private void PrevNewsButton_Click(object sender, RoutedEventArgs e)
        {
            _newsTimer.Stop();
            ShowPrevNews();
            _newsTimer.Start();
        }

        // DOWNLOADER/PLAY BUTTON
        private void SetGameState(GameState newGameState)
        {
            gameState = newGameState;
            switch (gameState)
            {
                case GameState.Unknown:
                    DownloadProgressBar.Visibility = Visibility.Hidden;
                    DownloadProgressLabel.Visibility = Visibility.Hidden;
                    PlayButton.Content = "...";
                    PlayButton.IsEnabled = false;
                    break;
                case GameState.NotInstalled:
                    DownloadProgressBar.Visibility = Visibility.Hidden;
                    DownloadProgressLabel.Visibility = Visibility.Hidden;
                    PlayButton.Content = "Install";
                    PlayButton.IsEnabled = true;
                    break;
                case GameState.Installing:
                    DownloadProgressBar.Visibility = Visibility.Visible;
                    DownloadProgressLabel.Visibility = Visibility.Visible;
                    PlayButton.Content = "Installing..";
                    PlayButton.IsEnabled = false;
                    break;
                case GameState.NeedUpdate:
                    DownloadProgressBar.Visibility = Visibility.Hidden;
                    DownloadProgressLabel.Visibility = Visibility.Hidden;
                    PlayButton.Content = "Update";
                    PlayButton.IsEnabled = true;
                    break;
                case GameState.Updating:
                    DownloadProgressBar.Visibility = Visibility.Visible;
                    DownloadProgressLabel.Visibility = Visibility.Visible;
                    PlayButton.Content = "Updating..";
                    PlayButton.IsEnabled = false;
                    break;
                case GameState.Ready:
                    DownloadProgressBar.Visibility = Visibility.Hidden;
                    DownloadProgressLabel.Visibility = Visibility.Hidden;
                    PlayButton.Content = "Play";
                    PlayButton.IsEnabled = true;
                    break;
            }
        }

        private void LaunchGame()
        {
            // Starts Game\WindowsClient\NorbedexGameClient.exe through the shell; a missing file
            // raises a Win32Exception, which PlayButton_Click catches.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
            {
                FileName = Path.Combine(GetOutputGamePath(), "WindowsClient", gameExec),
                UseShellExecute = true
            });
        }
    }
}
