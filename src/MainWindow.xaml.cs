/*
 * Builds the main window's entire interface in code. InitializeComponent lays out a DockPanel
 * holding a menu, a status line, a hidden audio player bar, a left sidebar and a TabControl whose
 * tabs come from the Build...Tab methods. Each builder creates its controls, stores them in the
 * fields declared above, and hooks their events to handlers of this partial class. The static
 * helpers MakeButton, MakeMenuItem, MakeTab, Column and Row keep that construction short. Every
 * field starts as null! and is only assigned once InitializeComponent has run, so any code reading
 * these fields must run after it.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace TorroLio;

public partial class MainWindow : Window
{
    // --- Shell ---
    private TextBlock StatusLine = null!;
    /// <summary>
    /// The audio player controls live in one bar that InitializeComponent creates collapsed, so the
    /// player is hidden until its Visibility is changed.
    /// </summary>
    private Border AudioPlayerBar = null!;
    private TextBlock AudioPlayerTitle = null!;
    private Button AudioPlayPauseBtn = null!;
    private TextBlock AudioCurrentTime = null!;
    private Slider AudioSeekSlider = null!;
    private TextBlock AudioDurationTime = null!;
    private Slider AudioVolumeSlider = null!;
    /// <summary>
    /// The engine is a WebView2 sized 0 by 0 and placed inside the player row, so it is part of the
    /// visual tree but takes up no visible space.
    /// </summary>
    private WebView2 AudioEngine = null!;

    // --- Sidebar ---
    private Image HeaderAvatarImage = null!;
    /// <summary>
    /// The placeholder sits under the header image in the sidebar. The whole avatar block,
    /// including AccountLine, handles left clicks through OnAvatarBlockClick.
    /// </summary>
    private TextBlock HeaderAvatarPlaceholder = null!;
    private TextBlock AccountLine = null!;
    private ProgressBar StorageBar = null!;
    private TextBlock StorageLabel = null!;
    private Button SidebarUpgradeBtn = null!;
    private TextBlock SidebarReferralHint = null!;
    private Button SidebarReferralBtn = null!;
    private TextBox SidebarCouponBox = null!;
    private TextBlock SidebarCouponStatus = null!;
    private Button NavExplorerBtn = null!;
    private Button NavMediaBtn = null!;
    private Button NavUploadBtn = null!;
    private Button NavRemoteUploadBtn = null!;
    private Button NavBackupBtn = null!;
    private Button NavSyncBtn = null!;
    private Button NavVaultBtn = null!;
    private Button NavInboxBtn = null!;
    private Button NavTransfersBtn = null!;
    private Button NavTrashBtn = null!;
    /// <summary>
    /// Tabs are added in a fixed order, Upload, Remote upload, Backup, Sync, Vault, Media, Files,
    /// Inbox, Trash, Transfers, Account, Settings, so their indices run from 0 to 11. This order
    /// differs from the order of the sidebar navigation buttons.
    /// </summary>
    private TabControl MainTabs = null!;

    // --- Upload ---
    private TextBlock UploadTabHint = null!;
    /// <summary>
    /// The overlay is created collapsed and is the last child of the upload DockPanel, so once
    /// shown it fills whatever space the top column leaves.
    /// </summary>
    private Border UploadDropZoneOverlay = null!;
    private TextBox RemoteUploadUrlBox = null!;
    private TextBlock RemoteUploadStatus = null!;

    // --- Backup ---
    private TextBlock BackupNotice = null!;
    /// <summary>
    /// JobList selection changes go to OnBackupJobSelected. Double-clicks on the recent-files list
    /// go to OnBackupRecentFileOpen.
    /// </summary>
    private ListView JobList = null!;
    private Border BackupRecentPanel = null!;
    private TextBlock BackupRecentEmptyLabel = null!;
    private ListView BackupRecentFilesList = null!;

    // --- Sync ---
    private CheckBox SyncLiveBox = null!;
    private TextBlock SyncNotice = null!;
    private ListView SyncPairList = null!;
    private Border SyncRecentPanel = null!;
    private TextBlock SyncRecentEmptyLabel = null!;
    private ListView SyncRecentFilesList = null!;

    // --- Vault ---
    private StackPanel VaultLockedPanel = null!;
    /// <summary>
    /// Each vault panel sits in the same column, and none is hidden when built, so all three show
    /// until their Visibility is changed.
    /// </summary>
    private StackPanel VaultSetupPanel = null!;
    private StackPanel VaultActivePanel = null!;
    private TextBlock VaultPathLine = null!;
    private TextBlock VaultStatusLine = null!;
    private Button VaultUnlockBtn = null!;
    private TextBlock VaultNotice = null!;

    // --- Media ---
    private RadioButton MediaCatPhotosBtn = null!;
    /// <summary>
    /// The three category radio buttons have no GroupName and share the same Row panel, so WPF
    /// groups them by parent and checking one unchecks the others.
    /// </summary>
    private RadioButton MediaCatVideoBtn = null!;
    private RadioButton MediaCatAudioBtn = null!;
    private ComboBox MediaSortBox = null!;
    private TextBlock MediaEmptyLabel = null!;
    private ListView MediaList = null!;

    // --- Explorer ---
    private Button PasteButton = null!;
    /// <summary>
    /// All three explorer filter combo boxes report to the same OnFilterChanged handler.
    /// </summary>
    private ComboBox FilterType = null!;
    private ComboBox FilterSize = null!;
    private ComboBox FilterDate = null!;
    private Button ViewToggleButton = null!;
    private TextBlock PathLabel = null!;
    private TextBox SearchBox = null!;
    private TextBlock SearchHint = null!;
    private TextBlock DropHint = null!;
    private Border RecentFilesPanel = null!;
    private ItemsControl RecentFilesList = null!;
    private ListView ItemList = null!;
    private Border DropZoneOverlay = null!;

    // --- Inbox ---
    private CheckBox InboxEnabledBox = null!;
    /// <summary>
    /// The inbox link box is read-only. The rule boxes are plain TextBoxes, so their text arrives
    /// unparsed.
    /// </summary>
    private TextBox InboxUrlBox = null!;
    private TextBox InboxRuleExtBox = null!;
    private TextBox InboxRuleMaxFileMbBox = null!;
    private TextBox InboxRuleMaxFilesBox = null!;
    private TextBox InboxRuleTtlHoursBox = null!;
    private CheckBox InboxRuleRequireNameBox = null!;
    private CheckBox InboxRuleRequireEmailBox = null!;
    private TextBlock InboxRulesStatus = null!;
    private ListView InboxPendingList = null!;

    // --- Trash ---
    private ListView TrashList = null!;

    // --- Transfers ---
    private TextBlock PauseLabel = null!;
    /// <summary>
    /// TransfersSummary sits in the same row as the pause button and both filter combo boxes.
    /// </summary>
    private TextBlock TransfersSummary = null!;
    private ComboBox TransferStatusFilter = null!;
    private ComboBox TransferKindFilter = null!;
    private ListView TransferList = null!;

    // --- Account ---
    private Image AvatarImage = null!;
    /// <summary>
    /// The account tab has its own avatar image at 64 by 64, apart from the 32 by 32 header image
    /// in the sidebar.
    /// </summary>
    private TextBlock AvatarPlaceholder = null!;
    private TextBlock AvatarError = null!;
    private TextBox AccountNameBox = null!;
    private TextBox AccountEmailBox = null!;
    private TextBlock AccountProfileError = null!;
    private PasswordBox CurrentPasswordBox = null!;
    private PasswordBox NewPasswordBox = null!;
    private TextBlock AccountPasswordError = null!;
    private CheckBox TwoFactorEnabledBox = null!;
    private TextBlock TwoFactorStatusLine = null!;
    private CheckBox NotifyOnDownloadBox = null!;
    private CheckBox NotifyExpiringSharesBox = null!;
    private TextBlock NotifyPrefsStatus = null!;
    private TextBox CouponCodeBox = null!;
    private TextBlock CouponStatus = null!;
    private Border ReferralCard = null!;
    private TextBlock ReferralHint = null!;
    private TextBox ReferralUrlBox = null!;
    private TextBlock ReferralStatsLine = null!;
    private Expander PlanExpander = null!;
    private StackPanel PlanDetailsPanel = null!;

    // --- Settings ---
    private CheckBox AutostartBox = null!;
    /// <summary>
    /// UpdateLabel sits directly below the Check for updates button on the Settings tab. That
    /// button uses the same OnCheckUpdate handler as the Help menu item.
    /// </summary>
    private TextBlock UpdateLabel = null!;
    private CheckBox RealTimeBox = null!;
    private ComboBox ScheduleBox = null!;
    private CheckBox SyncLiveSettingsBox = null!;
    private TextBox SpeedBox = null!;

    /// <summary>
    /// Order of adding to the DockPanel decides the layout, because each docked child takes its
    /// edge from the space left by earlier ones. The menu takes the top first. The status line then
    /// takes the full-width bottom, and the audio bar docks top below the menu, also full width.
    /// The sidebar takes the left side between them. MainTabs, added last with no dock, fills the
    /// rest because LastChildFill defaults to true.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new DockPanel();

        // Menu
        var menu = new Menu
        {
            Items =
            {
                new MenuItem
                {
                    Header = "_File",
                    Items =
                    {
                        MakeMenuItem("Decrypt file...", OnDecryptFile),
                        MakeMenuItem("Exit", OnExit),
                    },
                },
                new MenuItem
                {
                    Header = "_View",
                    Items = { MakeMenuItem("Refresh", OnRefreshFiles) },
                },
                new MenuItem
                {
                    Header = "_Account",
                    Items =
                    {
                        MakeMenuItem("Account", OnNavAccount),
                        MakeMenuItem("Settings", OnGoToSettings),
                    },
                },
                new MenuItem
                {
                    Header = "_Help",
                    Items =
                    {
                        MakeMenuItem("Check for updates", OnCheckUpdate),
                        MakeMenuItem("About", OnAbout),
                    },
                },
            },
        };
        DockPanel.SetDock(menu, Dock.Top);
        root.Children.Add(menu);

        // Status line
        StatusLine = new TextBlock();
        DockPanel.SetDock(StatusLine, Dock.Bottom);
        root.Children.Add(StatusLine);

        // Audio player
        AudioPlayerTitle = new TextBlock();
        AudioPlayPauseBtn = MakeButton("Play", OnAudioPlayPause);
        AudioCurrentTime = new TextBlock();
        AudioSeekSlider = new Slider { MinWidth = 200 };
        AudioSeekSlider.PreviewMouseDown += OnAudioSeekDragStart;
        AudioSeekSlider.PreviewMouseUp += OnAudioSeekDragEnd;
        AudioDurationTime = new TextBlock();
        AudioVolumeSlider = new Slider { MinWidth = 80 };
        AudioVolumeSlider.ValueChanged += OnAudioVolumeChanged;
        AudioEngine = new WebView2 { Width = 0, Height = 0 };
        AudioPlayerBar = new Border
        {
            Visibility = Visibility.Collapsed,
            Child = Row(
                AudioPlayerTitle,
                MakeButton("Prev", OnAudioPrev),
                AudioPlayPauseBtn,
                MakeButton("Next", OnAudioNext),
                AudioCurrentTime,
                AudioSeekSlider,
                AudioDurationTime,
                AudioVolumeSlider,
                MakeButton("Close", OnAudioPlayerClose),
                AudioEngine),
        };
        DockPanel.SetDock(AudioPlayerBar, Dock.Top);
        root.Children.Add(AudioPlayerBar);

        // Sidebar
        HeaderAvatarImage = new Image { Width = 32, Height = 32 };
        HeaderAvatarPlaceholder = new TextBlock();
        AccountLine = new TextBlock();
        var avatarBlock = Column(HeaderAvatarImage, HeaderAvatarPlaceholder, AccountLine);
        avatarBlock.MouseLeftButtonUp += OnAvatarBlockClick;
        StorageBar = new ProgressBar { Height = 8 };
        StorageLabel = new TextBlock();
        SidebarUpgradeBtn = MakeButton("Upgrade", OnOpenPricing);
        SidebarReferralHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        SidebarReferralBtn = MakeButton("Copy referral link", OnCopyReferralLink);
        SidebarCouponBox = new TextBox();
        SidebarCouponStatus = new TextBlock();
        NavExplorerBtn = MakeButton("Files", OnNavExplorer);
        NavMediaBtn = MakeButton("Media", OnNavMedia);
        NavUploadBtn = MakeButton("Upload", OnNavUpload);
        NavRemoteUploadBtn = MakeButton("Remote upload", OnNavRemoteUpload);
        NavBackupBtn = MakeButton("Backup", OnNavBackup);
        NavSyncBtn = MakeButton("Sync", OnNavSync);
        NavVaultBtn = MakeButton("Vault", OnNavVault);
        NavInboxBtn = MakeButton("Inbox", OnNavInbox);
        NavTransfersBtn = MakeButton("Transfers", OnNavTransfers);
        NavTrashBtn = MakeButton("Trash", OnNavTrash);
        var sidebar = Column(
            avatarBlock,
            StorageBar,
            StorageLabel,
            SidebarUpgradeBtn,
            SidebarReferralHint,
            SidebarReferralBtn,
            SidebarCouponBox,
            MakeButton("Redeem", OnRedeemCouponSidebar),
            SidebarCouponStatus,
            MakeButton("Sign out", OnSignOut),
            NavExplorerBtn,
            NavMediaBtn,
            NavUploadBtn,
            NavRemoteUploadBtn,
            NavBackupBtn,
            NavSyncBtn,
            NavVaultBtn,
            NavInboxBtn,
            NavTransfersBtn,
            NavTrashBtn);
        sidebar.Width = 200;
        DockPanel.SetDock(sidebar, Dock.Left);
        root.Children.Add(sidebar);

        // Tabs
        MainTabs = new TabControl();
        MainTabs.SelectionChanged += OnMainTabChanged;
        MainTabs.Items.Add(MakeTab("Upload", BuildUploadTab()));
        MainTabs.Items.Add(MakeTab("Remote upload", BuildRemoteUploadTab()));
        MainTabs.Items.Add(MakeTab("Backup", BuildBackupTab()));
        MainTabs.Items.Add(MakeTab("Sync", BuildSyncTab()));
        MainTabs.Items.Add(MakeTab("Vault", BuildVaultTab()));
        MainTabs.Items.Add(MakeTab("Media", BuildMediaTab()));
        MainTabs.Items.Add(MakeTab("Files", BuildExplorerTab()));
        MainTabs.Items.Add(MakeTab("Inbox", BuildInboxTab()));
        MainTabs.Items.Add(MakeTab("Trash", BuildTrashTab()));
        MainTabs.Items.Add(MakeTab("Transfers", BuildTransfersTab()));
        MainTabs.Items.Add(MakeTab("Account", BuildAccountTab()));
        MainTabs.Items.Add(MakeTab("Settings", BuildSettingsTab()));
        root.Children.Add(MainTabs);

        Content = root;
    }

    /// <summary>
    /// Builds the drop target for uploads. The whole DockPanel accepts drops and routes enter,
    /// over, leave and drop to its four handlers, while the overlay can be shown over the empty
    /// area to mark the drop zone.
    /// </summary>
    private UIElement BuildUploadTab()
    {
        // AllowDrop must be true on the panel itself, or WPF raises none of the drag events wired
        // below.
        var panel = new DockPanel { AllowDrop = true };
        panel.Drop += OnUploadTabDrop;
        panel.DragOver += OnUploadTabDragOver;
        panel.DragEnter += OnUploadTabDragEnter;
        panel.DragLeave += OnUploadTabDragLeave;

        UploadTabHint = new TextBlock();
        UploadDropZoneOverlay = new Border { Visibility = Visibility.Collapsed };
        // The Browse button and hint are docked to the top, so they stay visible above the overlay
        // area.
        var top = Column(MakeButton("Browse...", OnUploadTabBrowse), UploadTabHint);
        DockPanel.SetDock(top, Dock.Top);
        panel.Children.Add(top);
        // Added last with no dock, the overlay fills the remaining space of the panel.
        panel.Children.Add(UploadDropZoneOverlay);
        return panel;
    }

    /// <summary>
    /// A URL entered here reaches the handlers two ways: key presses go to OnRemoteUploadUrlKeyDown
    /// and the Fetch button to OnRemoteUploadFetch.
    /// </summary>
    private UIElement BuildRemoteUploadTab()
    {
        RemoteUploadUrlBox = new TextBox();
        RemoteUploadUrlBox.KeyDown += OnRemoteUploadUrlKeyDown;
        RemoteUploadStatus = new TextBlock();
        return Column(RemoteUploadUrlBox, RemoteUploadStatus, MakeButton("Fetch", OnRemoteUploadFetch));
    }

    /// <summary>
    /// Stacks the backup toolbar, the notice, the job list and the recent-files panel vertically.
    /// The recent panel holds both an empty label and a list, and both show until their Visibility
    /// is changed.
    /// </summary>
    private UIElement BuildBackupTab()
    {
        BackupNotice = new TextBlock { TextWrapping = TextWrapping.Wrap };
        JobList = new ListView();
        JobList.SelectionChanged += OnBackupJobSelected;
        BackupRecentEmptyLabel = new TextBlock();
        BackupRecentFilesList = new ListView();
        BackupRecentFilesList.MouseDoubleClick += OnBackupRecentFileOpen;
        BackupRecentPanel = new Border { Child = Column(BackupRecentEmptyLabel, BackupRecentFilesList) };
        return Column(
            Row(
                MakeButton("Add", OnAddBackup),
                MakeButton("Remove", OnRemoveBackup),
                MakeButton("Subfolders...", OnPickSubfolders),
                MakeButton("Back up now", OnBackupNow)),
            BackupNotice,
            JobList,
            BackupRecentPanel);
    }

    /// <summary>
    /// Stacks the sync toolbar, notice, pair list and recent-files panel. Similar in layout to the
    /// backup tab.
    /// </summary>
    private UIElement BuildSyncTab()
    {
        SyncLiveBox = new CheckBox { Content = "Live sync" };
        // Click is used rather than Checked, so the handler runs on user toggles but not when
        // IsChecked is set in code. Settings has a second live-sync box with its own handler.
        SyncLiveBox.Click += OnSyncLiveToggle;
        SyncNotice = new TextBlock { TextWrapping = TextWrapping.Wrap };
        SyncPairList = new ListView();
        SyncPairList.SelectionChanged += OnSyncPairSelected;
        SyncRecentEmptyLabel = new TextBlock();
        SyncRecentFilesList = new ListView();
        SyncRecentFilesList.MouseDoubleClick += OnSyncRecentFileOpen;
        SyncRecentPanel = new Border { Child = Column(SyncRecentEmptyLabel, SyncRecentFilesList) };
        return Column(
            Row(
                MakeButton("Add", OnAddSyncPair),
                MakeButton("Sync now", OnSyncNowSelected),
                MakeButton("Pull from cloud", OnPullFromCloud),
                MakeButton("Remove", OnRemoveSyncPair),
                SyncLiveBox),
            SyncNotice,
            SyncPairList,
            SyncRecentPanel);
    }

    /// <summary>
    /// Builds three alternative vault panels plus a notice in one column: one with a plans button,
    /// one with setup, and an active one with path, status and actions.
    /// </summary>
    private UIElement BuildVaultTab()
    {
        VaultLockedPanel = Column(MakeButton("See plans", OnOpenVaultPricing));
        VaultSetupPanel = Column(MakeButton("Set up vault", OnSetUpVault));
        VaultPathLine = new TextBlock();
        VaultStatusLine = new TextBlock();
        // The unlock button is kept in a field, unlike the other vault buttons, so its state can
        // be reached after construction.
        VaultUnlockBtn = MakeButton("Unlock", OnVaultUnlock);
        VaultActivePanel = Column(
            VaultPathLine,
            VaultStatusLine,
            Row(
                MakeButton("Sync now", OnVaultSyncNow),
                VaultUnlockBtn,
                MakeButton("Remove", OnRemoveVault)));
        VaultNotice = new TextBlock { TextWrapping = TextWrapping.Wrap };
        return Column(VaultLockedPanel, VaultSetupPanel, VaultActivePanel, VaultNotice);
    }

    /// <summary>
    /// Builds the media toolbar with view, refresh, category and sort controls above an empty label
    /// and the media list. No category is checked and the sort box has no items when built.
    /// </summary>
    private UIElement BuildMediaTab()
    {
        MediaCatPhotosBtn = new RadioButton { Content = "Photos" };
        // Checked fires only when a button becomes checked. Switching categories raises it once,
        // on the newly checked button, not on the one that gets unchecked.
        MediaCatPhotosBtn.Checked += OnMediaCategoryChanged;
        MediaCatVideoBtn = new RadioButton { Content = "Video" };
        MediaCatVideoBtn.Checked += OnMediaCategoryChanged;
        MediaCatAudioBtn = new RadioButton { Content = "Audio" };
        MediaCatAudioBtn.Checked += OnMediaCategoryChanged;
        MediaSortBox = new ComboBox();
        MediaSortBox.SelectionChanged += OnMediaFilterChanged;
        MediaEmptyLabel = new TextBlock();
        MediaList = new ListView();
        MediaList.MouseDoubleClick += OnOpenMediaItem;
        return Column(
            Row(
                MakeButton("Grid", OnMediaGridView),
                MakeButton("List", OnMediaListView),
                MakeButton("Refresh", OnRefreshMedia),
                MediaCatPhotosBtn,
                MediaCatVideoBtn,
                MediaCatAudioBtn,
                MediaSortBox),
            MediaEmptyLabel,
            MediaList);
    }

    /// <summary>
    /// Builds the file browser: a toolbar and header docked at the top, then a grid where the item
    /// list and a collapsed drop overlay share one cell. Like the upload tab, the whole panel is a
    /// drop target with its own four drag handlers.
    /// </summary>
    private UIElement BuildExplorerTab()
    {
        var panel = new DockPanel { AllowDrop = true };
        panel.Drop += OnFilesDrop;
        panel.DragOver += OnFilesDragOver;
        panel.DragEnter += OnFilesDragEnter;
        panel.DragLeave += OnFilesDragLeave;

        PasteButton = MakeButton("Paste", OnPasteHere);
        FilterType = new ComboBox();
        FilterType.SelectionChanged += OnFilterChanged;
        FilterSize = new ComboBox();
        FilterSize.SelectionChanged += OnFilterChanged;
        FilterDate = new ComboBox();
        FilterDate.SelectionChanged += OnFilterChanged;
        ViewToggleButton = MakeButton("View", OnToggleView);
        // OnShare and OnDownload are wired both here and in the item context menu, so both paths
        // reach the same handler.
        var toolbar = Row(
            MakeButton("Up", OnUp),
            MakeButton("New folder", OnNewFolder),
            MakeButton("Upload", OnUploadFiles),
            MakeButton("Download", OnDownload),
            MakeButton("Refresh", OnRefreshFiles),
            MakeButton("Share", OnShare),
            PasteButton,
            FilterType,
            FilterSize,
            FilterDate,
            ViewToggleButton);
        DockPanel.SetDock(toolbar, Dock.Top);
        panel.Children.Add(toolbar);

        PathLabel = new TextBlock();
        SearchBox = new TextBox();
        SearchBox.TextChanged += OnSearchChanged;
        // The hint shares a Grid cell with the search box and is drawn on top of it.
        // IsHitTestVisible false lets clicks pass through to the box.
        SearchHint = new TextBlock { IsHitTestVisible = false };
        var searchGrid = new Grid { Children = { SearchBox, SearchHint } };
        DropHint = new TextBlock();
        RecentFilesList = new ItemsControl();
        RecentFilesPanel = new Border { Child = RecentFilesList };
        var header = Column(PathLabel, searchGrid, DropHint, RecentFilesPanel);
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);

        // Actions that act on listed items sit in the context menu, so they apply to whatever
        // ItemList holds when it opens.
        ItemList = new ListView
        {
            ContextMenu = new ContextMenu
            {
                Items =
                {
                    MakeMenuItem("Open", OnOpenFileMenu),
                    MakeMenuItem("Preview", OnPreviewFile),
                    MakeMenuItem("Share", OnShare),
                    MakeMenuItem("Batch link", OnBatchLink),
                    MakeMenuItem("Add to share", OnAddToShare),
                    MakeMenuItem("Protect", OnProtectFile),
                    MakeMenuItem("Rename", OnRename),
                    MakeMenuItem("Move", OnMove),
                    MakeMenuItem("Versions", OnVersions),
                    MakeMenuItem("Download", OnDownload),
                    MakeMenuItem("Delete", OnDelete),
                },
            },
        };
        ItemList.MouseDoubleClick += OnOpenItem;
        // ContextMenuOpening runs before the menu is shown, so OnItemContextMenuOpening can adjust
        // the items first.
        ItemList.ContextMenuOpening += OnItemContextMenuOpening;
        DropZoneOverlay = new Border { Visibility = Visibility.Collapsed };
        // The overlay is added after ItemList in the same cell, so when made visible it draws over
        // the list.
        panel.Children.Add(new Grid { Children = { ItemList, DropZoneOverlay } });
        return panel;
    }

    /// <summary>
    /// Stacks the inbox on/off box, the read-only link with copy and regenerate buttons, the rule
    /// fields, a save button and status, and the pending list with its actions. Rules are only sent
    /// through OnSaveInboxRules, not on each edit.
    /// </summary>
    private UIElement BuildInboxTab()
    {
        InboxEnabledBox = new CheckBox { Content = "Enabled" };
        InboxEnabledBox.Click += OnInboxToggle;
        InboxUrlBox = new TextBox { IsReadOnly = true };
        InboxRuleExtBox = new TextBox();
        InboxRuleMaxFileMbBox = new TextBox();
        InboxRuleMaxFilesBox = new TextBox();
        InboxRuleTtlHoursBox = new TextBox();
        InboxRuleRequireNameBox = new CheckBox { Content = "Require name" };
        InboxRuleRequireEmailBox = new CheckBox { Content = "Require e-mail" };
        InboxRulesStatus = new TextBlock();
        InboxPendingList = new ListView();
        return Column(
            InboxEnabledBox,
            InboxUrlBox,
            Row(MakeButton("Copy link", OnCopyInboxLink), MakeButton("New link", OnRegenerateInboxLink)),
            InboxRuleExtBox,
            InboxRuleMaxFileMbBox,
            InboxRuleMaxFilesBox,
            InboxRuleTtlHoursBox,
            InboxRuleRequireNameBox,
            InboxRuleRequireEmailBox,
            MakeButton("Save rules", OnSaveInboxRules),
            InboxRulesStatus,
            Row(
                MakeButton("Refresh", OnRefreshInboxPending),
                MakeButton("Accept", OnAcceptInboxFile),
                MakeButton("Decline", OnDeclineInboxFile)),
            InboxPendingList);
    }

    /// <summary>
    /// Trash has a refresh, restore and force-delete row over a single list.
    /// </summary>
    private UIElement BuildTrashTab()
    {
        TrashList = new ListView();
        return Column(
            Row(
                MakeButton("Refresh", OnRefreshTrash),
                MakeButton("Restore", OnRestoreFromTrash),
                MakeButton("Delete forever", OnForceDelete)),
            TrashList);
    }

    /// <summary>
    /// Builds the transfers row and list. Both filter combo boxes feed OnTransferFilterChanged.
    /// </summary>
    private UIElement BuildTransfersTab()
    {
        PauseLabel = new TextBlock { Text = "Pause" };
        // The button's content is the PauseLabel TextBlock, so its caption can be changed through
        // PauseLabel.Text without replacing the button's Content.
        var pauseButton = new Button { Content = PauseLabel };
        pauseButton.Click += OnPause;
        TransfersSummary = new TextBlock();
        TransferStatusFilter = new ComboBox();
        TransferStatusFilter.SelectionChanged += OnTransferFilterChanged;
        TransferKindFilter = new ComboBox();
        TransferKindFilter.SelectionChanged += OnTransferFilterChanged;
        TransferList = new ListView();
        return Column(
            Row(pauseButton, TransfersSummary, TransferStatusFilter, TransferKindFilter),
            TransferList);
    }

    /// <summary>
    /// Builds the account page inside a ScrollViewer, since the column is long. Two-factor saves on
    /// each Click of its box. The notification boxes only take effect through their Save button.
    /// </summary>
    private UIElement BuildAccountTab()
    {
        AvatarImage = new Image { Width = 64, Height = 64 };
        AvatarPlaceholder = new TextBlock();
        AvatarError = new TextBlock();
        AccountNameBox = new TextBox();
        AccountEmailBox = new TextBox();
        AccountProfileError = new TextBlock();
        CurrentPasswordBox = new PasswordBox();
        NewPasswordBox = new PasswordBox();
        AccountPasswordError = new TextBlock();
        TwoFactorEnabledBox = new CheckBox { Content = "Two-factor authentication" };
        TwoFactorEnabledBox.Click += OnSaveTwoFactor;
        TwoFactorStatusLine = new TextBlock();
        NotifyOnDownloadBox = new CheckBox { Content = "Notify on download" };
        NotifyExpiringSharesBox = new CheckBox { Content = "Notify on expiring shares" };
        NotifyPrefsStatus = new TextBlock();
        CouponCodeBox = new TextBox();
        CouponStatus = new TextBlock();
        ReferralHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        ReferralUrlBox = new TextBox { IsReadOnly = true };
        ReferralStatsLine = new TextBlock();
        // The referral card's Copy link button uses OnCopyReferralLink, the same handler as the
        // sidebar referral button.
        ReferralCard = new Border
        {
            Child = Column(
                ReferralHint,
                ReferralUrlBox,
                MakeButton("Copy link", OnCopyReferralLink),
                ReferralStatsLine),
        };
        PlanDetailsPanel = new StackPanel();
        PlanExpander = new Expander { Header = "Plan", Content = PlanDetailsPanel };
        // Expanded fires each time the expander is opened, not just the first time.
        PlanExpander.Expanded += OnPlanExpanderOpened;
        return new ScrollViewer
        {
            Content = Column(
                AvatarImage,
                AvatarPlaceholder,
                MakeButton("Change avatar", OnChangeAvatar),
                AvatarError,
                AccountNameBox,
                AccountEmailBox,
                AccountProfileError,
                MakeButton("Save profile", OnSaveProfile),
                CurrentPasswordBox,
                NewPasswordBox,
                AccountPasswordError,
                MakeButton("Change password", OnChangePassword),
                TwoFactorEnabledBox,
                TwoFactorStatusLine,
                NotifyOnDownloadBox,
                NotifyExpiringSharesBox,
                MakeButton("Save", OnSaveNotificationPrefs),
                NotifyPrefsStatus,
                CouponCodeBox,
                MakeButton("Redeem", OnRedeemCoupon),
                CouponStatus,
                ReferralCard,
                MakeButton("Payment history", OnOpenPaymentHistory),
                PlanExpander),
        };
    }

    /// <summary>
    /// Four settings share OnSaveSettings through different events: Click on the two check boxes,
    /// SelectionChanged on the schedule box, and LostFocus on the speed box. The speed box
    /// therefore saves when focus leaves it, not on each keystroke. Live sync here uses its own
    /// handler.
    /// </summary>
    private UIElement BuildSettingsTab()
    {
        AutostartBox = new CheckBox { Content = "Start with Windows" };
        AutostartBox.Click += OnSaveSettings;
        UpdateLabel = new TextBlock();
        RealTimeBox = new CheckBox { Content = "Real-time backup" };
        RealTimeBox.Click += OnSaveSettings;
        ScheduleBox = new ComboBox();
        ScheduleBox.SelectionChanged += OnSaveSettings;
        SyncLiveSettingsBox = new CheckBox { Content = "Live sync" };
        SyncLiveSettingsBox.Click += OnSyncLiveSettingsToggle;
        SpeedBox = new TextBox();
        SpeedBox.LostFocus += OnSaveSettings;
        return Column(
            AutostartBox,
            MakeButton("Check for updates", OnCheckUpdate),
            UpdateLabel,
            RealTimeBox,
            ScheduleBox,
            SyncLiveSettingsBox,
            SpeedBox);
    }

    /// <summary>
    /// Creates a button with the given text as Content and attaches the handler to Click before
    /// returning it.
    /// </summary>
    private static Button MakeButton(string text, RoutedEventHandler handler)
    {
        var button = new Button { Content = text };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Same pattern as MakeButton for menu items, with the text used as Header.
    /// </summary>
    private static MenuItem MakeMenuItem(string header, RoutedEventHandler handler)
    {
        var item = new MenuItem { Header = header };
        item.Click += handler;
        return item;
    }

    /// <summary>
    /// Wraps content in a TabItem whose header is the given text.
    /// </summary>
    private static TabItem MakeTab(string header, UIElement content)
    {
        return new TabItem { Header = header, Content = content };
    }

    /// <summary>
    /// Builds a StackPanel in its default vertical orientation with the children added in argument
    /// order. With no arguments, the panel comes back empty.
    /// </summary>
    private static StackPanel Column(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Reuses Column for the children, then switches the panel to horizontal so they line up left
    /// to right.
    /// </summary>
    private static StackPanel Row(params UIElement[] children)
    {
        var panel = Column(children);
        panel.Orientation = Orientation.Horizontal;
        return panel;
    }
}
