/*
 * Lists files under a directory given by navigation parameters and sends the user's pick back to
 * the previous page. OnNavigatedTo reads "path" and "fileFilter", then RefreshData fills
 * FilesInDir, newest first. ChooseFile returns SelectedFile together with a NoChange command.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Wrap.Helpers;
using Wrap.Properties;
using Wrap.Services;

namespace Wrap.ViewModels;

//ViewModel in MVVM: slouzi k prevedeni Modelu na View = MVC Controller
public partial class BasicChooseFileInDirectoryViewModel : BaseViewModel
{
    private string path;
    private string filefilter;
    private FileListItem selectedFile;

    public override string HelpKeyRef => HelpKeys.ForSlug("choose-file");

    public BasicChooseFileInDirectoryViewModel()
    {
        Title = AppResources.TitleSarahLogs;
    }

    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        base.OnNavigatedTo(parameters);

        // A missing parameter becomes an empty string, so the refresh never splits a null filter.
        Path = (string)parameters.GetValue<string>("path") ?? string.Empty;
        FileFilter = (string)parameters.GetValue<string>("fileFilter") ?? string.Empty;
        RefreshData();
    }

    public override void OnNavigatedFrom(INavigationParameters parameters)
    {
        base.OnNavigatedFrom(parameters);
    }

    public string Path
    {
        get => path;
        set => SetProperty(ref path, value);
    }

    public string FileFilter
    {
        get => filefilter;
        set => SetProperty(ref filefilter, value);
    }

    public FileListItem SelectedFile
    {
        get => selectedFile;
        set => SetProperty(ref selectedFile, value);
    }

    [RelayCommand]
    public void ChooseFile()
    {
        // With no selection nothing is sent back and the page stays open.
        if (SelectedFile is null)
            return;

        var NavParameters = new NavigationParameters
            {
                { "filePicked", SelectedFile },
                { "command", NavigationCommand.NoChange },
            };
        NavigationService.GoBackAsync(NavParameters);
    }

    ObservableCollection<FileListItem> _files;
    public ObservableCollection<FileListItem> FilesInDir
    {
        get
        {
            // The collection is created on first read, so the refresh can call Clear and Add
            // without a null check.
            _files ??= new ObservableCollection<FileListItem>();

            return _files;
        }
        set => SetProperty(ref _files, value);
    }

    [RelayCommand]
    void RefreshData() => RefreshFilesList(this, EventArgs.Empty);

    private void RefreshFilesList(object sender, EventArgs e)
    {
        // Clearing first makes a refresh replace the list instead of appending to it.
        FilesInDir.Clear();

        try
        {
            var logsDirectory = new DirectoryInfo(Path);

            // For example, "*.log; *.txt" gives "*.log" and "*.txt" after trimming, each searched
            // through all subdirectories. A file matching both patterns appears twice. An empty
            // filter yields no files.
            var filtered = FileFilter.Split(';', StringSplitOptions.RemoveEmptyEntries)
                                    .SelectMany(filter => logsDirectory.GetFiles(filter.Trim(), SearchOption.AllDirectories))
                                    .OrderByDescending(f => f.LastWriteTime)
                                    .ToList();

            foreach (var file in filtered)
            {
                FilesInDir.Add(new FileListItem(file));
            }
        }
        catch (Exception ex)
        {
            // Items are added only after ToList has run, so an exception from the directory query
            // leaves the list empty.
            var msg = ex.Message;
        }
    }
}
