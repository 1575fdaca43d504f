/*
 * Connects the backup settings page to SetupBackupPageViewModel. ApplyViewModelBindings binds each
 * bindable property by name to a view-model property, and each property's change callback copies
 * the new value into one control created by InitializeComponent, such as a label text, a button
 * command, a switch or a panel's visibility. The public CLR getters read the view model directly
 * through the hidden BindingContext rather than the bindable store, so they return fixed defaults
 * when the context is another type. Several view-model properties are bound two or three times so
 * that one value can drive separate controls, such as the paired cloud and local mode panels.
 * Changes going the other way run through event handlers. The mode list's selection handler sets
 * the view model's mode flags and panel visibility. The click handlers parse the interval,
 * keep-count and time entries, adjust the value, store it in the view model and write it back to
 * the entry.
 */
using CommunityToolkit.Maui.Layouts;
using CommunityToolkit.Maui.Markup;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Storage;
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using Wrap.Controls;
using Wrap.Helpers;
using Wrap.ViewModels;
using Wrap.ViewModels.Setup;
using Wrap.Views.Common;
namespace Wrap.Views;

public partial class SetupBackupPage : BaseContentPage
{
    #region public string Title

    /// <summary>
    /// Mirrors the bound title into the _pageTitle label; a null title shows as an empty string
    /// instead of leaving the previous text in place.
    /// </summary>
    public static readonly BindableProperty TitleProperty =
        BindableProperty.Create(
            nameof(Title),
            typeof(string),
            typeof(SetupBackupPage),
            default(string),
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._pageTitle.Text = (n as string) ?? "");
    /// <summary>
    /// Hides the inherited page Title; unlike the other properties here, both accessors go through
    /// the bindable store, so reading it returns the last bound value rather than asking the view
    /// model.
    /// </summary>
    public new string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
    #endregion

    #region public SetupBackupPageViewModel BindingContext
    /// <summary>
    /// Yields null whenever the context is missing or is not a SetupBackupPageViewModel, which is
    /// what makes each getter below fall back to its default (false, 1, 10, "02:00", "Not
    /// connected" or an empty string).
    /// </summary>
    public new SetupBackupPageViewModel? BindingContext => base.BindingContext is SetupBackupPageViewModel _vm ? _vm : null;
    #endregion

    #region public IAsyncRelayCommand RunBackupCommand
    /// <summary>
    /// Hands the bound command straight to _runBackupBtn; because of the as cast, a null value or
    /// one that is not an IAsyncRelayCommand leaves the button with no command.
    /// </summary>
    public static readonly BindableProperty RunBackupCommandProperty =
        BindableProperty.Create(
            nameof(RunBackupCommand),
            returnType: typeof(IAsyncRelayCommand),
            declaringType: typeof(SetupBackupPage),
            default(IAsyncRelayCommand),
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._runBackupBtn.Command = (n as IAsyncRelayCommand));
    public IAsyncRelayCommand? RunBackupCommand => BindingContext?.RunBackupCommand;
    #endregion

    #region public IAsyncRelayCommand HelpCommand
    /// <summary>
    /// The view model's help command is generic over string?, and since the toolkit's generic async
    /// command interface extends IAsyncRelayCommand it still passes the as cast and reaches
    /// _helpBtn unchanged.
    /// </summary>
    public static readonly BindableProperty HelpCommandProperty =
        BindableProperty.Create(
            nameof(HelpCommand),
            returnType: typeof(IAsyncRelayCommand),
            declaringType: typeof(SetupBackupPage),
            default(IAsyncRelayCommand),
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._helpBtn.Command = (n as IAsyncRelayCommand));
    public IAsyncRelayCommand<string?>? HelpCommand => BindingContext?.HelpCommand;
    #endregion

    #region public List<BackupModeItem> BackupModeItems
    /// <summary>
    /// Feeds the list of backup modes to _backupModesCollection; the SelectionChanged handler set
    /// up in the constructor reacts when the user picks one.
    /// </summary>
    public static readonly BindableProperty BackupModeItemsProperty =
        BindableProperty.Create(
            nameof(BackupModeItems),
            typeof(List<SetupBackupPageViewModel.BackupModeItem>),
            typeof(SetupBackupPage),
            default(List<SetupBackupPageViewModel.BackupModeItem>),
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._backupModesCollection.ItemsSource = n as IEnumerable<SetupBackupPageViewModel.BackupModeItem>);
    public List<SetupBackupPageViewModel.BackupModeItem>? BackupModeItems => BindingContext?.BackupModeItems;
    #endregion

    #region public BackupModeItem? SelectedBackupModeItem
    /// <summary>
    /// Runs one way only: the view model's selected mode becomes the collection's SelectedItem, but
    /// the constructor's selection handler never writes the user's pick back to
    /// SelectedBackupModeItem, only the mode flags.
    /// </summary>
    public static readonly BindableProperty SelectedBackupModeItemProperty =
        BindableProperty.Create(
            nameof(SelectedBackupModeItem),
            returnType: typeof(SetupBackupPageViewModel.BackupModeItem),
            declaringType: typeof(SetupBackupPage),
            default(SetupBackupPageViewModel.BackupModeItem),
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._backupModesCollection.SelectedItem = n as SetupBackupPageViewModel.BackupModeItem);
    public SetupBackupPageViewModel.BackupModeItem? SelectedBackupModeItem => BindingContext?.SelectedBackupModeItem;
    #endregion

    #region public bool IsBackupIncludeLogsVisible
    /// <summary>
    /// Drives only the visibility of the include-logs check box; its checked state comes from
    /// BackupIncludeLogsProperty below.
    /// </summary>
    public static readonly BindableProperty IsBackupIncludeLogsVisibleProperty =
        BindableProperty.Create(
            nameof(IsBackupIncludeLogsVisible),
            returnType: typeof(bool),
            declaringType: typeof(SetupBackupPage),
            defaultValue: false,
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo).BackupIncludeLogsCheckBox.IsVisible = (bool?)n ?? false);
    /// <summary>
    /// True only when a view model exists and its flag is true; a missing context reads as false,
    /// as with every bool getter here.
    /// </summary>
    public bool IsBackupIncludeLogsVisible => BindingContext?.IsBackupIncludeLogsVisible == true;
    #endregion

    #region public bool BackupIncludeLogs
    /// <summary>
    /// Sets the check box's checked state from the view model; nothing in this class copies a
    /// user's tick back.
    /// </summary>
    public static readonly BindableProperty BackupIncludeLogsProperty =
        BindableProperty.Create(
            nameof(BackupIncludeLogs),
            returnType: typeof(bool),
            declaringType: typeof(SetupBackupPage),
            defaultValue: false,
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo).BackupIncludeLogsCheckBox.IsChecked = (bool?)n ?? false);
    public bool BackupIncludeLogs => BindingContext?.BackupIncludeLogs == true;
    #endregion

    #region public bool IsAutomaticBackup
    /// <summary>
    /// Sets the _autoBackup switch from the view model's IsAutomaticBackup.
    /// </summary>
    public static readonly BindableProperty IsAutomaticBackupProperty =
        BindableProperty.Create(
            nameof(IsAutomaticBackup),
            returnType: typeof(bool),
            declaringType: typeof(SetupBackupPage),
            defaultValue: false,
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._autoBackup.IsOn = (bool?)n ?? false);
    public bool IsAutomaticBackup => BindingContext?.IsAutomaticBackup == true;
    #endregion

    #region public bool LocalBackupAutoEnabled
    /// <summary>
    /// First of three bindable properties that follow the view model's LocalBackupAutoEnabled; this
    /// one sets the _autoLocal switch, while LocalBackupAutoEnabled2Property and
    /// LocalBackupAutoEnabledProperty2 drive other controls from the same value.
    /// </summary>
    public static readonly BindableProperty LocalBackupAutoEnabledProperty =
        BindableProperty.Create(
            nameof(LocalBackupAutoEnabled),
            returnType: typeof(bool),
            declaringType: typeof(SetupBackupPage),
            defaultValue: false,
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._autoLocal.IsOn = (bool?)n ?? false);
    #endregion

    #region public bool IsAutomaticLocal
    /// <summary>
    /// Has no change callback, so the bound value is only stored and no control is touched from
    /// here.
    /// </summary>
    public static readonly BindableProperty IsAutomaticLocalProperty =
        BindableProperty.Create(
            nameof(IsAutomaticLocal),
            returnType: typeof(bool),
            declaringType: typeof(SetupBackupPage),
            defaultValue: false);
    public bool IsAutomaticLocal => BindingContext?.IsAutomaticLocal == true;
    #endregion

    #region public string LocalBackupFolderDisplay
    /// <summary>
    /// Shows the chosen folder in _entryLocalBackupFolder; a null path becomes an empty string so
    /// the entry is cleared rather than left stale.
    /// </summary>
    public static readonly BindableProperty LocalBackupFolderDisplayProperty =
        BindableProperty.Create(
            nameof(LocalBackupFolderDisplay),
            returnType: typeof(string),
            declaringType: typeof(SetupBackupPage),
            defaultValue: null,
            propertyChanged: (bo, o, n) => { var p = (SetupBackupPage)bo; p._entryLocalBackupFolder.Text = (n as string) ?? string.Empty; });
    public string LocalBackupFolderDisplay => (BindingContext?.LocalBackupFolderDisplay) ?? string.Empty;
    #endregion


    #region public IAsyncRelayCommand PickLocalBackupFolderCommand
    /// <summary>
    /// Wires the folder picker command to _BrowseLocalFolderButton each time the view model's
    /// command changes.
    /// </summary>
    public static readonly BindableProperty PickLocalBackupFolderCommandProperty =
        BindableProperty.Create(
            nameof(PickLocalBackupFolderCommand),
            returnType: typeof(IAsyncRelayCommand),
            declaringType: typeof(SetupBackupPage),
            default(IAsyncRelayCommand),
            propertyChanged: (bo, o, n) => 
            {
                var p = (SetupBackupPage)bo;
                p._BrowseLocalFolderButton.Command = (n as IAsyncRelayCommand);
            });
    public IAsyncRelayCommand? PickLocalBackupFolderCommand => BindingContext?.PickLocalBackupFolderCommand;
    #endregion

    #region Google Drive Backup Properties
    #region public bool IsAutomaticGoogleDrive
    /// <summary>
    /// Sets the _autoGoogle switch from the view model's IsAutomaticGoogleDrive.
    /// </summary>
    public static readonly BindableProperty IsAutomaticGoogleDriveProperty =
        BindableProperty.Create(
            nameof(IsAutomaticGoogleDrive),
            returnType: typeof(bool),
            declaringType: typeof(SetupBackupPage),
            defaultValue: false,
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._autoGoogle.IsOn = (bool?)n ?? false);
    public bool IsAutomaticGoogleDrive => BindingContext?.IsAutomaticGoogleDrive == true;
    #endregion

    #region public string GoogleDriveStatusText
    /// <summary>
    /// The default and the null fallback are the same "Not connected" text, and the getter below
    /// uses it too, so the status label never goes blank.
    /// </summary>
    public static readonly BindableProperty GoogleDriveStatusTextProperty =
        BindableProperty.Create(
            nameof(GoogleDriveStatusText),
            returnType: typeof(string),
            declaringType: typeof(SetupBackupPage),
            defaultValue: "Not connected",
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._lblGoogleDriveStatus.Text = n as string ?? "Not connected");
    public string GoogleDriveStatusText => BindingContext?.GoogleDriveStatusText ?? "Not connected";
    #endregion

    #region public bool IsGoogleDriveConnected
    /// <summary>
    /// Disables the connect button once the account is connected, since the button is enabled only
    /// when the value is not true; IsBusyGoogleDriveProperty writes the same IsEnabled flag, so the
    /// button reflects whichever of the two changed last.
    /// </summary>
    public static readonly BindableProperty IsGoogleDriveConnectedProperty =
        BindableProperty.Create(
            nameof(IsGoogleDriveConnected),
            returnType: typeof(bool),
            declaringType: typeof(SetupBackupPage),
            defaultValue: false,
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._btnConnectGoogleDrive.IsEnabled = (bool?)n != true);
    public bool IsGoogleDriveConnected => BindingContext?.IsGoogleDriveConnected == true;
    #endregion

    #region public bool IsBusyGoogleDrive
    /// <summary>
    /// Disables the connect button while the view model reports a Google Drive operation as busy,
    /// sharing the IsEnabled flag with IsGoogleDriveConnectedProperty.
    /// </summary>
    public static readonly BindableProperty IsBusyGoogleDriveProperty =
        BindableProperty.Create(
            nameof(IsBusyGoogleDrive),
            returnType: typeof(bool),
            declaringType: typeof(SetupBackupPage),
            defaultValue: false,
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._btnConnectGoogleDrive.IsEnabled = (bool?)n != true);
    public bool IsBusyGoogleDrive => BindingContext?.IsBusyGoogleDrive == true;
    #endregion

    #region public bool IsGoogleDriveConnected2
    /// <summary>
    /// Bound to the same view-model property as IsGoogleDriveConnectedProperty but without a
    /// callback, so it only holds the value.
    /// </summary>
    public static readonly BindableProperty IsGoogleDriveConnected2Property =
        BindableProperty.Create(
            nameof(IsGoogleDriveConnected2),
            returnType: typeof(bool),
            declaringType: typeof(SetupBackupPage),
            defaultValue: false);
    public bool IsGoogleDriveConnected2 => BindingContext?.IsGoogleDriveConnected == true;
    #endregion

    #region public IAsyncRelayCommand ConnectGoogleDriveCommand
    /// <summary>
    /// Attaches the connect command to _btnConnectGoogleDrive.
    /// </summary>
    public static readonly BindableProperty ConnectGoogleDriveCommandProperty =
        BindableProperty.Create(
            nameof(ConnectGoogleDriveCommand),
            returnType: typeof(IAsyncRelayCommand),
            declaringType: typeof(SetupBackupPage),
            default(IAsyncRelayCommand),
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._btnConnectGoogleDrive.Command = (n as IAsyncRelayCommand));
    public IAsyncRelayCommand? ConnectGoogleDriveCommand => BindingContext?.ConnectGoogleDriveCommand;
    #endregion

    #region public bool LocalBackupAutoEnabled2
    /// <summary>
    /// Follows the view model's LocalBackupAutoEnabled and rebuilds the automatic-backup status
    /// block: the _switchAutomatski switch, the check or remove icon and the summary label.
    /// </summary>
    public static readonly BindableProperty LocalBackupAutoEnabled2Property =
        BindableProperty.Create(
            nameof(LocalBackupAutoEnabled2),
            returnType: typeof(bool),
            declaringType: typeof(SetupBackupPage),
            defaultValue: false,
            propertyChanged: (bo, o, n) =>
            {
                var p = (SetupBackupPage)bo;
                p._switchAutomatski.IsOn = (bool?)n == true;

                // Exactly one of the two status images is visible, because the new value is a bool
                // and so is either true or false.
                p._imgCheckStatus.IsVisible = (bool?)n == true;
                p._imgRemoveStatus.IsVisible = (bool?)n == false;
                // The summary reads the interval and time through the page getters, which ask the
                // view model at this moment; it is rebuilt only when this flag changes, not when
                // the interval or time change later. With 3 days and "02:00" it reads "Automatic:
                // Every 3 Days at 02:00"; when off it reads "Done".
                p._lblAutomatskiStatus.Text = (bool?)n == true ? $"Automatic: Every {p.LocalBackupIntervalDays} Days at {p.LocalBackupTime}" : "Done";

            });
    public bool LocalBackupAutoEnabled2 => BindingContext?.LocalBackupAutoEnabled == true;
    #endregion

    #region public int LocalBackupIntervalDays
    /// <summary>
    /// Shows the interval in _autoPeriodEntry as text; the default of 1 matches the getter's
    /// fallback below.
    /// </summary>
    public static readonly BindableProperty LocalBackupIntervalDaysProperty =
        BindableProperty.Create(
            nameof(LocalBackupIntervalDays),
            returnType: typeof(int),
            declaringType: typeof(SetupBackupPage),
            defaultValue: 1,
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._autoPeriodEntry.Text = n?.ToString() ?? "1");
    public int LocalBackupIntervalDays => BindingContext?.LocalBackupIntervalDays ?? 1;
    #endregion

    #region public string LocalBackupTime
    /// <summary>
    /// The default "02:00" is also the fallback in the getter and in Btn_Time_Clicked, so all three
    /// agree when no time is set.
    /// </summary>
    public static readonly BindableProperty LocalBackupTimeProperty =
        BindableProperty.Create(
            nameof(LocalBackupTime),
            returnType: typeof(string),
            declaringType: typeof(SetupBackupPage),
            defaultValue: "02:00",
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._autoTimeEntry.Text = n as string ?? "02:00");
    public string LocalBackupTime => BindingContext?.LocalBackupTime ?? "02:00";
    #endregion

    #region public bool LocalBackupAutoEnabled
    /// <summary>
    /// Registered under the same name as LocalBackupAutoEnabledProperty and bound to the same
    /// view-model property; this one drives _autoLocalSwitch.
    /// </summary>
    public static readonly BindableProperty LocalBackupAutoEnabledProperty2 =
        BindableProperty.Create(
            nameof(LocalBackupAutoEnabled),
            returnType: typeof(bool),
            declaringType: typeof(SetupBackupPage),
            defaultValue: false,
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._autoLocalSwitch.IsOn = (bool?)n ?? false);
    public bool LocalBackupAutoEnabled => BindingContext?.LocalBackupAutoEnabled == true;
    #endregion

    #region public int LocalBackupKeepCount
    /// <summary>
    /// Shows the number of backups to keep in _autoLocalEntry; the default of 10 matches the getter
    /// and the parse fallback in the keep-count click handlers.
    /// </summary>
    public static readonly BindableProperty LocalBackupKeepCountProperty =
        BindableProperty.Create(
            nameof(LocalBackupKeepCount),
            returnType: typeof(int),
            declaringType: typeof(SetupBackupPage),
            defaultValue: 10,
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._autoLocalEntry.Text = n?.ToString() ?? "10");
    public int LocalBackupKeepCount => BindingContext?.LocalBackupKeepCount ?? 10;
    #endregion

    #region public IAsyncRelayCommand SaveLocalSettingsCommand
    /// <summary>
    /// Attaches the save command for the automatic local settings to _btnSaveAutomatski.
    /// </summary>
    public static readonly BindableProperty SaveLocalSettingsCommandProperty =
        BindableProperty.Create(
            nameof(SaveLocalSettingsCommand),
            returnType: typeof(IAsyncRelayCommand),
            declaringType: typeof(SetupBackupPage),
            default(IAsyncRelayCommand),
            propertyChanged: (bo, o, n) => { var p = ((SetupBackupPage)bo); p._btnSaveAutomatski.Command = (n as IAsyncRelayCommand); });
    public IAsyncRelayCommand? SaveLocalSettingsCommand => BindingContext?.SaveLocalSettingsCommand;
    #endregion

    #region public string? LastBackupInfo
    /// <summary>
    /// Stored without a callback; no control is updated from this property.
    /// </summary>
    public static readonly BindableProperty LastBackupInfoProperty =
        BindableProperty.Create(
            nameof(LastBackupInfo),
            returnType: typeof(string),
            declaringType: typeof(SetupBackupPage),
            defaultValue: null);
    /// <summary>
    /// Never null despite the nullable type, because a missing view model or a null value both give
    /// an empty string.
    /// </summary>
    public string? LastBackupInfo => BindingContext?.LastBackupInfo ?? string.Empty;
    #endregion
    #endregion

    #region public IEnumerable<JobDetailState> Jobs
    /// <summary>
    /// Only stores the bound job sequence; no control is set from here.
    /// </summary>
    public static readonly BindableProperty JobsProperty =
        BindableProperty.Create(
            nameof(Jobs),
            typeof(IEnumerable<JobDetailState>),
            typeof(SetupBackupPage),
            default(IEnumerable<JobDetailState>));
    public IEnumerable<JobDetailState>? Jobs => BindingContext?.Jobs;
    #endregion

    #region public bool IsModeCloude
    /// <summary>
    /// IsModeCloudeProperty and IsModeCloude2Property are both bound to the view model's
    /// IsModeCloude, so one flag shows or hides the two cloud panels _modeCloude and _modeCloude2
    /// together.
    /// </summary>
    public static readonly BindableProperty IsModeCloudeProperty =
        BindableProperty.Create(
            nameof(IsModeCloude),
            typeof(bool),
            typeof(SetupBackupPage),
            false,
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._modeCloude.IsVisible = (bool?)n == true);
    public bool IsModeCloude => BindingContext?.IsModeCloude == true;
    #endregion

    #region public bool IsModeCloude2
    public static readonly BindableProperty IsModeCloude2Property =
        BindableProperty.Create(
            nameof(IsModeCloude2),
            typeof(bool),
            typeof(SetupBackupPage),
            false,
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._modeCloude2.IsVisible = (bool?)n == true);
    public bool IsModeCloude2 => BindingContext?.IsModeCloude == true;
    #endregion

    #region public bool IsBusyJobs
    /// <summary>
    /// Bound without a callback; IsBusyJobs2, IsBusyJobsLocal and IsBusyJobs3 hold this same
    /// view-model IsBusyJobs value.
    /// </summary>
    public static readonly BindableProperty IsBusyJobsProperty =
        BindableProperty.Create(
            nameof(IsBusyJobs),
            typeof(bool),
            typeof(SetupBackupPage),
            false);
    public bool IsBusyJobs => BindingContext?.IsBusyJobs == true;
    #endregion

    #region public IAsyncRelayCommand RunBackupApiCommand
    /// <summary>
    /// Attaches the cloud backup command to _btnCreteBackup.
    /// </summary>
    public static readonly BindableProperty RunBackupApiCommandProperty =
        BindableProperty.Create(
            nameof(RunBackupApiCommand),
            typeof(IAsyncRelayCommand),
            typeof(SetupBackupPage),
            default(IAsyncRelayCommand),
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._btnCreteBackup.Command = n as IAsyncRelayCommand);
    public IAsyncRelayCommand RunBackupApiCommand => BindingContext?.RunBackupApiCommand;
    #endregion

    #region public bool IsBusyJobs2
    public static readonly BindableProperty IsBusyJobs2Property =
        BindableProperty.Create(
            nameof(IsBusyJobs2),
            typeof(bool),
            typeof(SetupBackupPage),
            false);
    public bool IsBusyJobs2 => BindingContext?.IsBusyJobs == true;
    #endregion

    #region public IAsyncRelayCommand ChooseRestoreBackupApiCommand
    /// <summary>
    /// Attaches the restore-file chooser command to _btnChooseRestoreBackupFile.
    /// </summary>
    public static readonly BindableProperty ChooseRestoreBackupApiCommandProperty =
        BindableProperty.Create(
            nameof(ChooseRestoreBackupApiCommand),
            typeof(IAsyncRelayCommand),
            typeof(SetupBackupPage),
            default(IAsyncRelayCommand),
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._btnChooseRestoreBackupFile.Command = n as IAsyncRelayCommand);
    public IAsyncRelayCommand ChooseRestoreBackupApiCommand => BindingContext?.ChooseRestoreBackupApiCommand;
    #endregion

    #region public bool IsModeLocal
    /// <summary>
    /// Local counterpart of the cloud pair: both IsModeLocal properties follow the view model's
    /// IsModeLocal and toggle _modeLocal and _modeLocal2.
    /// </summary>
    public static readonly BindableProperty IsModeLocalProperty =
       BindableProperty.Create(
           nameof(IsModeLocal),
           typeof(bool),
           typeof(SetupBackupPage),
           false,
           propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._modeLocal.IsVisible = (bool?)n == true);
    public bool IsModeLocal => BindingContext?.IsModeLocal == true;
    #endregion

    #region public bool IsModeLocal2
    public static readonly BindableProperty IsModeLocal2Property =
       BindableProperty.Create(
           nameof(IsModeLocal2),
           typeof(bool),
           typeof(SetupBackupPage),
           false,
           propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._modeLocal2.IsVisible = (bool?)n == true);
    public bool IsModeLocal2 => BindingContext?.IsModeLocal == true;
    #endregion

    #region public bool IsBusyJobsLocal
    public static readonly BindableProperty IsBusyJobsLocalProperty =
        BindableProperty.Create(
            nameof(IsBusyJobsLocal),
            typeof(bool),
            typeof(SetupBackupPage),
            false);
    public bool IsBusyJobsLocal => BindingContext?.IsBusyJobs == true;
    #endregion

    #region public IAsyncRelayCommand RunBackupLocalCommand
    /// <summary>
    /// Attaches the local backup command to _btnCreteBackupApi2.
    /// </summary>
    public static readonly BindableProperty RunBackupLocalCommandProperty =
        BindableProperty.Create(
            nameof(RunBackupLocalCommand),
            typeof(IAsyncRelayCommand),
            typeof(SetupBackupPage),
            default(IAsyncRelayCommand),
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._btnCreteBackupApi2.Command = n as IAsyncRelayCommand);
    public IAsyncRelayCommand RunBackupLocalCommand => BindingContext?.RunBackupLocalCommand;
    #endregion

    #region public string? LastBackupInfoLocal
    public static readonly BindableProperty LastBackupInfoLocalProperty =
        BindableProperty.Create(
            nameof(LastBackupInfoLocal),
            returnType: typeof(string),
            declaringType: typeof(SetupBackupPage),
            defaultValue: null);
    /// <summary>
    /// Reads the same view-model LastBackupInfo as the LastBackupInfo getter, with the same
    /// empty-string fallback.
    /// </summary>
    public string? LastBackupInfoLocal => BindingContext?.LastBackupInfo ?? string.Empty;
    #endregion

    #region public bool IsBusyJobs3
    public static readonly BindableProperty IsBusyJobs3Property =
        BindableProperty.Create(
            nameof(IsBusyJobs3),
            typeof(bool),
            typeof(SetupBackupPage),
            false);
    public bool IsBusyJobs3 => BindingContext?.IsBusyJobs == true;
    #endregion

    #region public IAsyncRelayCommand RunRestoreBackupApiCommand
    /// <summary>
    /// Attaches the restore command to _btnRestoreBackupApi.
    /// </summary>
    public static readonly BindableProperty RunRestoreBackupApiCommandProperty =
        BindableProperty.Create(
            nameof(RunRestoreBackupApiCommand),
            typeof(IAsyncRelayCommand),
            typeof(SetupBackupPage),
            default(IAsyncRelayCommand),
            propertyChanged: (bo, o, n) => ((SetupBackupPage)bo)._btnRestoreBackupApi.Command = n as IAsyncRelayCommand);
    public IAsyncRelayCommand RunRestoreBackupApiCommand => BindingContext?.RunRestoreBackupApiCommand;
    #endregion

    /// <summary>
    /// Creates the controls before ApplyViewModelBindings runs, since every change callback writes
    /// into a control field that InitializeComponent sets up.
    /// </summary>
    public SetupBackupPage()
    {
        InitializeComponent();

        ApplyViewModelBindings();

        PageTitleControl = _pageTitle;

        // Places the help button's container in row 0 of column 2, spanning two rows and one
        // column.
        if (_helpBtn != null)
        {
            GridHelper.SetRow(_helpBtn.Container, 0);
            GridHelper.SetRowSpan(_helpBtn.Container, 2);
            GridHelper.SetColumn(_helpBtn.Container, 2);
            GridHelper.SetColumnSpan(_helpBtn.Container, 1);
        }

        // Handles the user's mode choice. Only the first selected item counts, and an empty
        // selection or any item other than Cloud3 or Local3 falls to default and changes nothing.
        _backupModesCollection.SelectionChanged += (_, e) =>
        {
            var _vm = BindingContext as SetupBackupPageViewModel;
            switch (e.CurrentSelection.FirstOrDefault() as SetupBackupPageViewModel.BackupModeItem)
            {
                // For Cloud3, raises the cloud flag and lowers the local one on the view model,
                // and also sets all four panels directly so the cloud panels show and the local
                // panels hide at once.
                case SetupBackupPageViewModel.BackupModeItem item when item == SetupBackupPageViewModel.BackupModeItem.Cloud3:
                    _vm.IsModeCloude = true;
                    _vm.IsModeLocal = false;
                    _modeCloude.IsVisible = true;
                    _modeLocal.IsVisible = false;
                    _modeCloude2.IsVisible = true;
                    _modeLocal2.IsVisible = false;
                    break;
                // Local3 mirrors the cloud case, showing both local panels and hiding both cloud
                // panels.
                case SetupBackupPageViewModel.BackupModeItem item when item == SetupBackupPageViewModel.BackupModeItem.Local3:
                    _vm.IsModeCloude = false;
                    _vm.IsModeLocal = true;
                    _modeCloude.IsVisible = false;
                    _modeLocal.IsVisible = true;
                    _modeCloude2.IsVisible = false;
                    _modeLocal2.IsVisible = true;
                    break;
                default:
                    break;
            }
        };
    }
    /// <summary>
    /// Binds each page property by path to the view-model property named through nameof, resolved
    /// against the page's binding context. No binding mode is given here or when the properties are
    /// created, so every binding is one-way from the view model to the page.
    /// </summary>
    private void ApplyViewModelBindings()
    {
        SetBinding(TitleProperty, new Binding(nameof(SetupBackupPageViewModel.Title)));
        SetBinding(RunBackupCommandProperty, new Binding(nameof(SetupBackupPageViewModel.RunBackupCommand)));
        SetBinding(HelpCommandProperty, new Binding(nameof(SetupBackupPageViewModel.HelpCommand)));
        SetBinding(BackupModeItemsProperty, new Binding(nameof(SetupBackupPageViewModel.BackupModeItems)));
        SetBinding(SelectedBackupModeItemProperty, new Binding(nameof(SetupBackupPageViewModel.SelectedBackupModeItem)));
        SetBinding(IsBackupIncludeLogsVisibleProperty, new Binding(nameof(SetupBackupPageViewModel.IsBackupIncludeLogsVisible)));
        SetBinding(BackupIncludeLogsProperty, new Binding(nameof(SetupBackupPageViewModel.BackupIncludeLogs)));
        SetBinding(IsAutomaticBackupProperty, new Binding(nameof(SetupBackupPageViewModel.IsAutomaticBackup)));
        SetBinding(LocalBackupAutoEnabledProperty, new Binding(nameof(SetupBackupPageViewModel.LocalBackupAutoEnabled)));
        SetBinding(IsAutomaticLocalProperty, new Binding(nameof(SetupBackupPageViewModel.IsAutomaticLocal)));
        SetBinding(LocalBackupFolderDisplayProperty, new Binding(nameof(SetupBackupPageViewModel.LocalBackupFolderDisplay)));
        SetBinding(PickLocalBackupFolderCommandProperty, new Binding(nameof(SetupBackupPageViewModel.PickLocalBackupFolderCommand)));
        SetBinding(IsAutomaticGoogleDriveProperty, new Binding(nameof(SetupBackupPageViewModel.IsAutomaticGoogleDrive)));
        SetBinding(GoogleDriveStatusTextProperty, new Binding(nameof(SetupBackupPageViewModel.GoogleDriveStatusText)));
        SetBinding(IsGoogleDriveConnectedProperty, new Binding(nameof(SetupBackupPageViewModel.IsGoogleDriveConnected)));
        SetBinding(IsBusyGoogleDriveProperty, new Binding(nameof(SetupBackupPageViewModel.IsBusyGoogleDrive)));
        SetBinding(IsGoogleDriveConnected2Property, new Binding(nameof(SetupBackupPageViewModel.IsGoogleDriveConnected)));
        SetBinding(ConnectGoogleDriveCommandProperty, new Binding(nameof(SetupBackupPageViewModel.ConnectGoogleDriveCommand)));
        SetBinding(LocalBackupAutoEnabled2Property, new Binding(nameof(SetupBackupPageViewModel.LocalBackupAutoEnabled)));
        SetBinding(LocalBackupIntervalDaysProperty, new Binding(nameof(SetupBackupPageViewModel.LocalBackupIntervalDays)));
        SetBinding(LocalBackupTimeProperty, new Binding(nameof(SetupBackupPageViewModel.LocalBackupTime)));
        SetBinding(LocalBackupAutoEnabledProperty2, new Binding(nameof(SetupBackupPageViewModel.LocalBackupAutoEnabled)));
        SetBinding(LocalBackupKeepCountProperty, new Binding(nameof(SetupBackupPageViewModel.LocalBackupKeepCount)));
        SetBinding(SaveLocalSettingsCommandProperty, new Binding(nameof(SetupBackupPageViewModel.SaveLocalSettingsCommand)));
        SetBinding(LastBackupInfoProperty, new Binding(nameof(SetupBackupPageViewModel.LastBackupInfo)));
        SetBinding(JobsProperty, new Binding(nameof(SetupBackupPageViewModel.Jobs)));
        SetBinding(IsModeCloudeProperty, new Binding(nameof(SetupBackupPageViewModel.IsModeCloude)));
        SetBinding(IsModeCloude2Property, new Binding(nameof(SetupBackupPageViewModel.IsModeCloude)));
        SetBinding(IsBusyJobsProperty, new Binding(nameof(SetupBackupPageViewModel.IsBusyJobs)));
        SetBinding(RunBackupApiCommandProperty, new Binding(nameof(SetupBackupPageViewModel.RunBackupApiCommand)));
        SetBinding(IsBusyJobs2Property, new Binding(nameof(SetupBackupPageViewModel.IsBusyJobs)));
        SetBinding(ChooseRestoreBackupApiCommandProperty, new Binding(nameof(SetupBackupPageViewModel.ChooseRestoreBackupApiCommand)));
        SetBinding(IsModeLocalProperty, new Binding(nameof(SetupBackupPageViewModel.IsModeLocal)));
        SetBinding(IsModeLocal2Property, new Binding(nameof(SetupBackupPageViewModel.IsModeLocal)));
        SetBinding(IsBusyJobsLocalProperty, new Binding(nameof(SetupBackupPageViewModel.IsBusyJobs)));
        SetBinding(RunBackupLocalCommandProperty, new Binding(nameof(SetupBackupPageViewModel.RunBackupLocalCommand)));
        SetBinding(LastBackupInfoLocalProperty, new Binding(nameof(SetupBackupPageViewModel.LastBackupInfo)));
        SetBinding(IsBusyJobs3Property, new Binding(nameof(SetupBackupPageViewModel.IsBusyJobs)));
        SetBinding(RunRestoreBackupApiCommandProperty, new Binding(nameof(SetupBackupPageViewModel.RunRestoreBackupApiCommand)));
    }
    /// <summary>
    /// Checks the typed keep count. Text that does not parse, and any value of zero or below,
    /// becomes 10, so "abc" or "-3" gives 10 while "25" stays 25. The value goes to the view model
    /// and is then read back into the entry.
    /// </summary>
    private async void SaveMin1_Clicked(object sender, EventArgs e)
    {
        var _vm = BindingContext as SetupBackupPageViewModel;
        var p = int.TryParse(_autoLocalEntry.Text, out int value) ? value : 10;
        if (p <= 0) p = 10;
        _vm.LocalBackupKeepCount = p;
        _autoLocalEntry.Text = _vm.LocalBackupKeepCount.ToString();
    }
    /// <summary>
    /// Lowers the interval by one day but never below 1, so "5" becomes 4 and "1" stays 1; text
    /// that does not parse counts as 0, which the guard leaves as it is and stores.
    /// </summary>
    private async void LocalBackupIntervalDaysMinus_Clicked(object sender, EventArgs e)
    {
        var _vm = BindingContext as SetupBackupPageViewModel;
        var p = int.TryParse(_autoPeriodEntry.Text, out int value) ? value : 0;
        if (p > 1) p--;
        _vm.LocalBackupIntervalDays = p;
        _autoPeriodEntry.Text = _vm.LocalBackupIntervalDays.ToString();
    }
    /// <summary>
    /// Raises the interval by one day, stopping at 90: "89" becomes 90 and "90" stays 90, while
    /// text that does not parse counts as 0 and becomes 1.
    /// </summary>
    private async void LocalBackupIntervalDays_Clicked(object sender, EventArgs e)
    {
        var _vm = BindingContext as SetupBackupPageViewModel;
        var p = int.TryParse(_autoPeriodEntry.Text, out int value) ? value : 0;
        if (p < 90) p++;
        _vm.LocalBackupIntervalDays = p;
        _autoPeriodEntry.Text = _vm.LocalBackupIntervalDays.ToString();
    }
    /// <summary>
    /// Caps the typed keep count. Text that does not parse becomes 10, and any value above 1000
    /// resets to 1, so "1500" gives 1. All other values, including zero and negatives, pass through
    /// unchanged.
    /// </summary>
    private async void SaveMin10_Clicked(object sender, EventArgs e)
    {
        var p = int.TryParse(_autoLocalEntry.Text, out int value) ? value : 10;
        if (p > 1000) p = 1;
        var _vm = BindingContext as SetupBackupPageViewModel;
        _vm.LocalBackupKeepCount = p;
        _autoLocalEntry.Text = _vm.LocalBackupKeepCount.ToString();
    }
    /// <summary>
    /// Steps the interval up by one day and wraps past 90 back to 1: "90" gives 91, which wraps to
    /// 1, and text that does not parse counts as 0 and gives 1.
    /// </summary>
    private async void SaveIntervalMin1_Clicked(object sender, EventArgs e)
    {
        var _vm = BindingContext as SetupBackupPageViewModel;
        var p = (int.TryParse(_autoPeriodEntry.Text, out int value) ? value : 0) + 1;
        if (p > 90) p = 1;
        _vm.LocalBackupIntervalDays = p;
        _autoPeriodEntry.Text = _vm.LocalBackupIntervalDays.ToString();
    }
    /// <summary>
    /// Advances the stored backup time by one minute, wraps at midnight, and writes the hh:mm
    /// result to both the view model and the entry.
    /// </summary>
    private async void Btn_Time_Clicked(object sender, EventArgs e)
    {
        var _vm = BindingContext as SetupBackupPageViewModel;
        // The current time is read from the view model rather than the entry; a null value or
        // anything not matching hh:mm falls back to 02:00.
        if (!TimeSpan.TryParseExact(_vm.LocalBackupTime ?? "", @"hh\:mm", null, out var tm))
            TimeSpan.TryParseExact("02:00", @"hh\:mm", null, out tm);

        // There are three cases: 23:59 wraps to 00:00, any other minute 59 moves to the next full
        // hour (09:59 becomes 10:00), and otherwise only the minute goes up (14:05 becomes 14:06).
        if (tm.Hours == 23 && tm.Minutes == 59)
        {
            tm = new TimeSpan(00, 00, 00);
        }
        else if(tm.Minutes == 59)
        {
            tm = new TimeSpan((tm.Hours + 1), 00, 00);
        }
        else
        {
            tm = new TimeSpan(tm.Hours, (tm.Minutes + 1), 00);
        }

        // Formats hours and minutes as two digits each, so 7 hours 5 minutes becomes "07:05", the
        // same shape the parse above expects on the next click.
        var t = $"{tm.Hours:D2}:{tm.Minutes:D2}";

        _vm.LocalBackupTime = t;
        // Copies the stored time into the entry, showing 02:00 if the view model holds null.
        _autoTimeEntry.Text = _vm.LocalBackupTime ?? "02:00";
    }

}
