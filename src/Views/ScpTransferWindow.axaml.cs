/*
 * Lets the user browse, transfer and edit files on the server of one connection profile. All of
 * this goes through an SshScpSession that connects when the window loads and disconnects when it
 * closes. Each remote call runs on a worker thread through Task.Run and reports its outcome in the
 * status line, so a failure leaves the window usable. _currentPath holds the folder on display;
 * uploads go into it, and it is reloaded after uploads and saves. _editingPath holds the file open
 * in the editor panel and is cleared when the panel closes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using SmartTerminal.Models;

namespace SmartTerminal.Views;

public partial class ScpTransferWindow : Window
{
    private readonly ConnectionProfile _profile;
    private readonly GeneralSettingsState? _settings;
    /// <summary>
    /// One session per window, used by every handler; listing only works after OnLoaded has
    /// connected it.
    /// </summary>
    private readonly SshScpSession _session = new();
    /// <summary>
    /// "." lets the server resolve its starting folder; after the first listing with entries this
    /// becomes the absolute path derived from them.
    /// </summary>
    private string _currentPath = ".";
    /// <summary>
    /// Null while no file is open in the editor, in which case Save does nothing.
    /// </summary>
    private string? _editingPath;

    /// <summary>
    /// Parameterless constructor of the kind Avalonia's XAML tooling expects; it uses a profile
    /// named Preview for localhost.
    /// </summary>
    public ScpTransferWindow()
        : this(new ConnectionProfile { Name = "Preview", Host = "localhost", Username = "user", Password = string.Empty })
    {
    }

    public ScpTransferWindow(ConnectionProfile profile, GeneralSettingsState? settings = null)
    {
        InitializeComponent();
        _profile = profile;
        _settings = settings;
        Title = $"SCP File Transfer - {profile.Name}";
        // Connecting waits for Loaded so that the window's controls exist when a status or a
        // listing is shown.
        Loaded += OnLoaded;
        // The SFTP session lives as long as the window.
        Closed += (_, _) => _session.Disconnect();
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Task.Run keeps the blocking SSH handshake off the UI thread; a failure is shown and
            // no listing is attempted.
            await Task.Run(() => _session.Connect(_profile, _settings));
        }
        catch (Exception ex)
        {
            SetStatus("SCP connection failed: " + ex.Message);
            return;
        }

        await LoadDirectoryAsync(".");
    }

    private void SetStatus(string text) => StatusTextBlock.Text = text;

    /// <summary>
    /// Lists a remote folder, folders first; the shown path is the folder's full path as the
    /// server names its entries.
    /// </summary>
    private async Task LoadDirectoryAsync(string path)
    {
        try
        {
            var items = await Task.Run(() => _session.ListDirectory(path));
            FilesListBox.ItemsSource = items;
            // Example: listing "." returns entries such as "/home/user/a.txt", so the current path
            // becomes "/home/user"; an empty folder yields no entries and keeps the path as given.
            _currentPath = items.Count > 0 ? GetParentPath(items[0].FullPath) : path;
            PathTextBox.Text = _currentPath;
            SetStatus($"{items.Count} items in {_currentPath}");
        }
        catch (Exception ex)
        {
            // On failure the previous listing and _currentPath stay as they were.
            SetStatus($"Cannot list '{path}': {ex.Message}");
        }
    }

    /// <summary>
    /// "/home/user/file" gives "/home/user", "/etc" gives "/", and a relative path without a
    /// slash gives its parent as "path/..".
    /// </summary>
    private static string GetParentPath(string path)
    {
        // Trailing slashes go first, so "/home/user/" gives "/home"; "docs" has no slash (index
        // -1) and gives "docs/..", and "." gives "./..".
        var trimmed = path.TrimEnd('/');
        var index = trimmed.LastIndexOf('/');
        return index > 0 ? trimmed[..index] : index == 0 ? "/" : trimmed + "/..";
    }

    /// <summary>
    /// "/" plus "a.txt" gives "/a.txt", and "/home/user/" plus "a.txt" gives "/home/user/a.txt".
    /// </summary>
    private static string CombinePath(string folder, string name) => folder.TrimEnd('/') + "/" + name;

    private ScpFileItem? SelectedItem => FilesListBox.SelectedItem as ScpFileItem;

    private async void PathTextBox_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marked handled before the listing starts, so the text box does not process the Enter
            // key any further.
            e.Handled = true;
            await LoadDirectoryAsync(PathTextBox.Text?.Trim() ?? ".");
        }
    }

    private async void GoButton_OnClick(object? sender, RoutedEventArgs e) => await LoadDirectoryAsync(PathTextBox.Text?.Trim() ?? ".");

    /// <summary>
    /// Uses the resolved _currentPath rather than the text box, so "/home/user" lists "/home" even
    /// if the box was edited.
    /// </summary>
    private async void UpButton_OnClick(object? sender, RoutedEventArgs e) => await LoadDirectoryAsync(GetParentPath(_currentPath));

    private async void OpenButton_OnClick(object? sender, RoutedEventArgs e) => await OpenSelectedAsync();

    private async void FilesListBox_OnDoubleTapped(object? sender, TappedEventArgs e) => await OpenSelectedAsync();

    /// <summary>
    /// A folder is listed, a file is opened in the editor.
    /// </summary>
    private async Task OpenSelectedAsync()
    {
        // With nothing selected, the double tap or button does nothing.
        if (SelectedItem is not { } item)
        {
            return;
        }

        if (item.IsDirectory)
        {
            await LoadDirectoryAsync(item.FullPath);
        }
        else
        {
            await EditAsync(item);
        }
    }

    private async void UploadButton_OnClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Upload file", AllowMultiple = false });
        // A cancelled picker or a file without a local path both give null, and nothing is
        // uploaded.
        var localPath = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (localPath is null)
        {
            return;
        }

        // The file keeps its local name inside the folder on display.
        var remotePath = CombinePath(_currentPath, Path.GetFileName(localPath));
        try
        {
            SetStatus($"Uploading {localPath}...");
            await Task.Run(() => _session.UploadLocalFile(localPath, remotePath));
            // The folder is reloaded so the new file appears; the success status is set after the
            // reload because LoadDirectoryAsync writes its own status.
            await LoadDirectoryAsync(_currentPath);
            SetStatus($"Uploaded to {remotePath}.");
        }
        catch (Exception ex)
        {
            SetStatus("Upload failed: " + ex.Message);
        }
    }

    private async void DownloadButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // The pattern rejects both an empty selection and a folder.
        if (SelectedItem is not { IsDirectory: false } item)
        {
            SetStatus("Select a file to download.");
            return;
        }

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = "Download file", SuggestedFileName = item.Name });
        // A cancelled dialog gives a null file, and nothing is downloaded.
        var localPath = file?.TryGetLocalPath();
        if (localPath is null)
        {
            return;
        }

        try
        {
            SetStatus($"Downloading {item.FullPath}...");
            await Task.Run(() => _session.DownloadToLocalFile(item.FullPath, localPath));
            SetStatus($"Downloaded to {localPath}.");
        }
        catch (Exception ex)
        {
            SetStatus("Download failed: " + ex.Message);
        }
    }

    private async void EditButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (SelectedItem is not { IsDirectory: false } item)
        {
            SetStatus("Select a text file to edit.");
            return;
        }

        await EditAsync(item);
    }

    private async Task EditAsync(ScpFileItem item)
    {
        try
        {
            // The editor state changes only after the read succeeds, so a failed open leaves any
            // earlier file in the panel and in _editingPath.
            var text = await Task.Run(() => _session.DownloadTextFile(item.FullPath));
            _editingPath = item.FullPath;
            EditorPathTextBlock.Text = item.FullPath;
            EditorTextBox.Text = text;
            EditorPanel.IsVisible = true;
            SetStatus($"Editing {item.FullPath}.");
        }
        catch (Exception ex)
        {
            SetStatus("Open failed: " + ex.Message);
        }
    }

    private async void SaveEditorButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_editingPath is not { } path)
        {
            return;
        }

        // The text is read on the UI thread before Task.Run, because controls should not be
        // touched from the worker thread.
        var content = EditorTextBox.Text ?? string.Empty;
        try
        {
            await Task.Run(() => _session.UploadTextFile(path, content));
            // The listing is reloaded before the final status, so "Saved" is the message left
            // showing.
            await LoadDirectoryAsync(_currentPath);
            SetStatus($"Saved {path}.");
        }
        catch (Exception ex)
        {
            SetStatus("Save failed: " + ex.Message);
        }
    }

    private void CloseEditorButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Closing the panel drops unsaved changes; the text stays in the box until the next open
        // replaces it.
        EditorPanel.IsVisible = false;
        _editingPath = null;
    }

    /// <summary>
    /// Closing raises Closed, which disconnects the session.
    /// </summary>
    private void CloseButton_OnClick(object? sender, RoutedEventArgs e) => Close();
}
