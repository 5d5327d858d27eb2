/*
 * Builds the main window's whole control tree in code. Each field creates one named control when
 * the window object is constructed. InitializeComponent then wires their event handlers, nests
 * them into panels and grids, and sets MainShell as the window content. Row templates for friends,
 * messages and friend requests are assembled from FrameworkElementFactory parts whose text,
 * visibility and enabled state bind by path to each row's data context. The account view, the
 * tabbed app view and the picker stash share one MainShell cell, so their Visibility values decide
 * which one the person sees. Handlers for message rows check that the client, cache or row they
 * started with is still current before they use late results.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Shapes;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Root grid with four rows: header, environment banner, the shared content cell, and footer.
    /// In the content cell, children added later draw above earlier ones.
    /// </summary>
    internal Grid MainShell = new();
    internal TextBlock AlwaysProgress = new();
    internal TextBlock ConnectionStatus = new();
    internal Button UpdateNowButton = new() { Content = "Update now" };
    internal Button LogoutButton = new() { Content = "Log out", Visibility = Visibility.Collapsed };
    internal Border EnvironmentBanner = new() { Visibility = Visibility.Collapsed };
    internal TextBlock EnvironmentBannerText = new();
    internal ScrollViewer AccountView = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    internal Grid AccountLayout = new();
    internal ColumnDefinition AccountFormColumn = new();
    internal StackPanel AccountIntro = new();
    internal Border AccountForm = new();
    internal TextBox ServerAddress = new();
    internal StackPanel SignInPanel = new();
    internal Border SignInBrandLogoHost = new();
    internal Image SignInBrandLogo = new();
    internal TextBox LoginUsername = new();
    internal PasswordBox LoginPassword = new();
    internal CheckBox RememberUsername = new() { Content = "Remember username" };
    internal CheckBox RememberPassword = new() { Content = "Remember password" };
    /// <summary>
    /// Registration and recovery start collapsed, so only the sign-in panel of the account form
    /// shows until a handler changes their Visibility.
    /// </summary>
    internal StackPanel RegistrationPanel = new() { Visibility = Visibility.Collapsed };
    internal TextBox InviteCode = new();
    internal TextBox RegisterUsername = new();
    internal TextBox DisplayName = new();
    internal TextBox Email = new();
    internal DatePicker RegisterBirthDate = new();
    internal PasswordBox RegisterPassword = new();
    internal PasswordBox RetypeRegisterPassword = new();
    internal StackPanel RecoveryPanel = new() { Visibility = Visibility.Collapsed };
    internal TextBox RecoveryEmail = new();
    internal TextBox ResetCode = new();
    internal PasswordBox ResetPassword = new();
    internal PasswordBox RetypeResetPassword = new();
    /// <summary>
    /// Starts collapsed and sits in the same MainShell row as AccountView and PokemonPickerStash.
    /// </summary>
    internal TabControl AppView = new() { Visibility = Visibility.Collapsed };
    internal TabItem ConversationTab = new() { Header = "Conversations" };
    internal Grid ConversationsLayout = new();
    /// <summary>
    /// The friends sidebar keeps a fixed width of 240. The workspace column beside it takes the
    /// rest.
    /// </summary>
    internal ColumnDefinition ConversationsListColumn = new() { Width = new GridLength(240) };
    internal StackPanel ConversationSidebarHeading = new() { Orientation = Orientation.Horizontal };
    internal TextBlock NoFriendsLabel = new();
    internal ListBox FriendsList = new();
    internal Grid ConversationWorkspace = new();
    /// <summary>
    /// The only row ConversationWorkspace defines. Both the details sidebar and the conversation
    /// body are placed in it.
    /// </summary>
    internal RowDefinition ConversationRailRow = new() { Height = GridLength.Auto };
    internal ColumnDefinition FriendPokemonColumn = new();
    internal ColumnDefinition OwnPokemonColumn = new();
    internal ScrollViewer ConversationDetailsSidebar = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// Two columns put the friend's rail and the person's own rail side by side in row 0. The
    /// second, auto-height row is defined but receives no child here.
    /// </summary>
    internal Grid ConversationPokemonCards = new();
    internal Grid FriendPokemonRail = new();
    internal TextBlock FriendPokemonHeading = new();
    internal Grid FriendPokemonArtwork = new();
    internal Image FriendPokemonImage = new();
    internal TextBlock FriendPokemonName = new();
    internal Grid OwnPokemonRail = new();
    internal Grid OwnPokemonArtwork = new();
    internal Image OwnPokemonImage = new();
    internal TextBlock MessengerLabel = new();
    internal Button ChangeConversationPokemonButton = new() { Content = "Change" };
    internal TextBlock ConversationSharedGender = new();
    internal StackPanel FriendConversationDetails = new();
    /// <summary>
    /// WPF raises ToolTipOpening only when ToolTip is non-null. The empty string lets
    /// ConversationConsent_ToolTipOpening run and supply the real text.
    /// </summary>
    internal Button ConversationConsentSummaryButton = new() { ToolTip = string.Empty };
    internal Button ConversationConsentButton = new() { Content = "Edit consent" };
    internal TextBlock ContentAgreementStatus = new();
    internal Grid ConversationBody = new();
    internal Button PopoutDirectChatButton = new() { Content = "Pop out" };
    internal TextBlock ConversationTitle = new();
    internal StackPanel ConversationCapturePanel = new();
    internal Border StarterBanner = new();
    internal TextBlock StarterEncouragement = new();
    internal Grid ConversationPokemonWatermark = new();
    internal ListBox ConversationList = new();
    internal TextBlock ConversationEmpty = new();
    internal StackPanel ConversationComposerPanel = new();
    internal Border ReplyComposerBanner = new() { Visibility = Visibility.Collapsed };
    internal TextBlock ReplyComposerPerson = new();
    internal TextBlock ReplyComposerText = new();
    internal TextBlock SenderContentLabel = new();
    internal TextBlock ComposerAttachmentLabel = new();
    internal Button RemoveComposerImageButton = new() { Content = "Remove image" };
    /// <summary>
    /// AcceptsReturn is what lets an Enter that MessageDraft_PreviewKeyDown does not handle insert
    /// a line break.
    /// </summary>
    internal TextBox PokeMessage = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
    internal TextBlock NewFriendGreeting = new();
    internal StackPanel ConversationSendActions = new();
    internal Grid ComposerActionsLayout = new();
    internal WrapPanel ComposerSecondaryActions = new();
    internal Grid TradeActionPanel = new();
    internal Button TradeButton = new() { Content = "Trade" };
    /// <summary>
    /// Shares TradeActionPanel's single cell with TradeButton and draws over it. Disabling hit
    /// testing lets clicks pass through to the button underneath.
    /// </summary>
    internal Rectangle TradeAttentionBorder = new() { IsHitTestVisible = false };
    internal StackPanel ComposerPrimaryActions = new() { Orientation = Orientation.Horizontal };
    internal Button SendButton = new() { Content = "Send" };
    internal TextBlock TradeStatus = new();
    /// <summary>
    /// Placed in the same cell as ConversationWorkspace and added after it, so it draws on top when
    /// visible.
    /// </summary>
    internal ContentControl RoomWorkspaceHost = new();
    internal TabItem FriendsTab = new();
    internal Border FriendRequestTabBadge = new();
    internal TextBlock FriendRequestTabCount = new();
    internal TextBlock YourUsernameLabel = new();
    internal TextBox AddFriendUsername = new();
    internal TextBlock IncomingRequestsLabel = new();
    internal ItemsControl IncomingFriendRequests = new();
    internal TextBlock OutgoingRequestsLabel = new();
    internal ItemsControl OutgoingFriendRequests = new();
    internal StackPanel PendingEmailInvitations = new();
    internal TextBox FriendEmail = new();
    internal Button CopySignupLinkButton = new() { Content = "Copy sign-up link" };
    internal TextBlock SignupLinkStatus = new();
    internal TextBox SignupLinkText = new() { IsReadOnly = true };
    internal TabItem SetupTab = new() { Header = "Setup" };
    internal Grid SetupPanel = new();
    internal TabControl SetupCategories = new();
    internal StackPanel SetupProfileSection = new();
    internal ComboBox GenderDropdown = new();
    internal TextBox ProfileGender = new();
    internal CheckBox PronounHe = new() { Content = "He/him" };
    internal CheckBox PronounShe = new() { Content = "She/her" };
    internal CheckBox PronounThey = new() { Content = "They/them" };
    internal CheckBox PronounOther = new() { Content = "Other" };
    internal StackPanel CustomPronouns = new() { Visibility = Visibility.Collapsed };
    internal TextBox PronounSubject = new();
    internal TextBox PronounObject = new();
    internal TextBox PronounAdjective = new();
    internal TextBox PronounPossessive = new();
    internal TextBox PronounReflexive = new();
    internal CheckBox PronounPlural = new() { Content = "Plural" };
    internal TextBlock PronounExamples = new() { TextWrapping = TextWrapping.Wrap };
    internal Grid SetupInterestsSection = new();
    internal TabItem SetupConsentTab = new() { Header = "Consent" };
    internal StackPanel SetupConsentsSection = new();
    internal StackPanel SetupNotificationsSection = new();
    internal CheckBox EnableNotifications = new() { Content = "Enable notifications" };
    internal ComboBox AppMuteDuration = new();
    internal TextBlock AppMuteStatus = new();
    internal StackPanel SetupCelebrationSection = new();
    internal StackPanel SetupPresenceSection = new();
    internal StackPanel SetupAccountSection = new();
    internal CheckBox StartWithWindows = new() { Content = "Start with Windows" };
    internal TabItem OwnerTab = new() { Header = "Owner" };
    internal TextBox NewPokemonName = new();
    internal TextBox NewPokemonRegion = new();
    internal TextBox NewPokemonGender = new();
    internal ComboBox NewPokemonBall = new();
    internal TextBlock ImageFileLabel = new();
    /// <summary>
    /// Starts collapsed. It holds PokemonPickerPanel and is the last child in MainShell's content
    /// cell, so it draws above both views when shown.
    /// </summary>
    internal ContentControl PokemonPickerStash = new() { Visibility = Visibility.Collapsed };
    internal Grid PokemonPickerPanel = new();
    internal TextBlock PokemonProgressLabel = new();
    internal TextBlock PokemonCollectionNotice = new() { TextWrapping = TextWrapping.Wrap };
    internal TextBox PokemonSearch = new();
    internal ListBox PokemonList = new();
    internal Image PokemonPreview = new();
    internal TextBlock StatusText = new();
    internal TextBlock FanNotice = new() { TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Order matters only where a part must exist before it is used. The formatting style is
    /// created before PokeMessage.Style is set. conversationArchiveView is created before its
    /// handler is attached. AppView's custom template replaces the default header strip with
    /// GroupedTabPanel and shows SelectedContent below it. The friend, message and request
    /// templates are built once here and then stamped out by their lists for every item.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Kine";
        Loaded += ConversationLayout_Loaded;
        SizeChanged += MainResponsive_SizeChanged;

        var formattingComposerStyle = new Style(typeof(TextBox));
        formattingComposerStyle.Setters.Add(new EventSetter(LoadedEvent, new RoutedEventHandler(FormattingComposer_Loaded)));
        Resources["FormattingComposerStyle"] = formattingComposerStyle;

        UpdateNowButton.Click += UpdateNow_Click;
        LogoutButton.Click += Logout_Click;
        LoginPassword.KeyDown += LoginPassword_KeyDown;
        RememberUsername.Unchecked += RememberLogin_Unchecked;
        RememberPassword.Checked += RememberPassword_Checked;
        RememberPassword.Unchecked += RememberLogin_Unchecked;
        AppView.SelectionChanged += AppView_SelectionChanged;
        FriendsList.SelectionChanged += FriendsList_SelectionChanged;
        ConversationWorkspace.SizeChanged += ConversationWorkspace_SizeChanged;
        ChangeConversationPokemonButton.Click += ChangeConversationPokemon_Click;
        ConversationConsentSummaryButton.Click += ReviewConversationConsent_Click;
        ConversationConsentSummaryButton.ToolTipOpening += ConversationConsent_ToolTipOpening;
        ConversationConsentButton.Click += EditConversationConsent_Click;
        PopoutDirectChatButton.Click += PopoutDirectChat_Click;
        ConversationList.ContextMenuOpening += ConversationContextMenuOpening;
        RemoveComposerImageButton.Click += RemoveMessageImage_Click;
        PokeMessage.TextChanged += MessageDraft_TextChanged;
        PokeMessage.PreviewKeyDown += MessageDraft_PreviewKeyDown;
        PokeMessage.Style = formattingComposerStyle;
        TradeButton.Click += OpenTrade_Click;
        SendButton.Click += Poke_Click;
        AddFriendUsername.KeyDown += AddFriendUsername_KeyDown;
        CopySignupLinkButton.Click += CopySignupLink_Click;
        GenderDropdown.SelectionChanged += GenderDropdown_SelectionChanged;
        GenderDropdown.DropDownOpened += GenderDropdown_Opened;
        GenderDropdown.PreviewMouseWheel += GenderDropdown_PreviewMouseWheel;
        PronounOther.Checked += PronounOther_Changed;
        PronounOther.Unchecked += PronounOther_Changed;
        EnableNotifications.Click += EnableNotifications_Click;
        StartWithWindows.Click += StartWithWindows_Click;
        PokemonSearch.TextChanged += PokemonSearch_TextChanged;
        PokemonList.SelectionChanged += PokemonList_SelectionChanged;

        EnvironmentBanner.Child = EnvironmentBannerText;

        AccountIntro.Children.Add(CommandButton("Privacy", OpenPrivacy_Click));

        SignInBrandLogoHost.Child = SignInBrandLogo;
        SignInPanel.Children.Add(SignInBrandLogoHost);
        SignInPanel.Children.Add(Field("Username", LoginUsername));
        SignInPanel.Children.Add(Field("Password", LoginPassword));
        SignInPanel.Children.Add(RememberUsername);
        SignInPanel.Children.Add(RememberPassword);
        SignInPanel.Children.Add(CommandButton("Sign in", SignIn_Click));
        SignInPanel.Children.Add(CommandButton("Create an account", ShowRegistration_Click));
        SignInPanel.Children.Add(CommandButton("Forgot password", Forgot_Click));

        RegistrationPanel.Children.Add(Field("Invite code", InviteCode));
        RegistrationPanel.Children.Add(Field("Username", RegisterUsername));
        RegistrationPanel.Children.Add(Field("Display name", DisplayName));
        RegistrationPanel.Children.Add(Field("E-mail", Email));
        RegistrationPanel.Children.Add(Field("Birth date", RegisterBirthDate));
        RegistrationPanel.Children.Add(Field("Password", RegisterPassword));
        RegistrationPanel.Children.Add(Field("Retype password", RetypeRegisterPassword));
        RegistrationPanel.Children.Add(CommandButton("Register", Register_Click));
        RegistrationPanel.Children.Add(CommandButton("Back to sign in", ShowSignIn_Click));

        RecoveryPanel.Children.Add(Field("E-mail", RecoveryEmail));
        RecoveryPanel.Children.Add(CommandButton("Send reset code", Recover_Click));
        RecoveryPanel.Children.Add(Field("Reset code", ResetCode));
        RecoveryPanel.Children.Add(Field("New password", ResetPassword));
        RecoveryPanel.Children.Add(Field("Retype new password", RetypeResetPassword));
        RecoveryPanel.Children.Add(CommandButton("Reset password", Reset_Click));
        RecoveryPanel.Children.Add(CommandButton("Back to sign in", ShowSignIn_Click));

        AccountForm.Child = new StackPanel
        {
            Children =
            {
                Field("Server", ServerAddress),
                SignInPanel,
                RegistrationPanel,
                RecoveryPanel,
                CommandButton("Contact support", ContactSupport_Click)
            }
        };

        AccountLayout.ColumnDefinitions.Add(new ColumnDefinition());
        AccountLayout.ColumnDefinitions.Add(AccountFormColumn);
        AccountLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AccountLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AccountLayout.Children.Add(At(AccountIntro, 0));
        AccountLayout.Children.Add(At(AccountForm, 0, 1));
        AccountView.Content = AccountLayout;

        ConversationSidebarHeading.Children.Add(new TextBlock { Text = "Friends" });
        ConversationSidebarHeading.Children.Add(CommandButton("New conversation", NewConversation_Click));
        conversationArchiveView = new ComboBox { Items = { "Chats", "Archived Chats", "Left Chats" }, SelectedIndex = 0 };
        conversationArchiveView.SelectionChanged += ConversationArchiveView_SelectionChanged;
        ConversationSidebarHeading.Children.Add(conversationArchiveView);

        var friendItemStyle = new Style(typeof(ListBoxItem));
        friendItemStyle.Setters.Add(new EventSetter(ContextMenuOpeningEvent, new ContextMenuEventHandler(FriendContextMenuOpening)));
        friendItemStyle.Setters.Add(new EventSetter(MouseEnterEvent, new System.Windows.Input.MouseEventHandler(UserProfileCard.PointerRested)));
        friendItemStyle.Setters.Add(new EventSetter(MouseLeaveEvent, new System.Windows.Input.MouseEventHandler(UserProfileCard.PointerLeft)));
        FriendsList.ItemContainerStyle = friendItemStyle;
        var friendItem = new FrameworkElementFactory(typeof(DockPanel));
        var friendActions = TemplateButton("...", FriendActions_Click);
        friendActions.SetValue(DockPanel.DockProperty, Dock.Right);
        friendItem.AppendChild(friendActions);
        var friendBadge = Shown(new FrameworkElementFactory(typeof(Border)), "BadgeVisibility");
        friendBadge.SetValue(DockPanel.DockProperty, Dock.Right);
        friendBadge.SetBinding(ToolTipProperty, new Binding("BadgeDescription"));
        friendBadge.AppendChild(BoundText("Badge"));
        friendItem.AppendChild(friendBadge);
        var friendPin = Shown(new FrameworkElementFactory(typeof(TextBlock)), "PinVisibility");
        friendPin.SetValue(TextBlock.TextProperty, "📌");
        friendPin.SetValue(DockPanel.DockProperty, Dock.Right);
        friendItem.AppendChild(friendPin);
        var friendPicture = new FrameworkElementFactory(typeof(Image));
        friendPicture.SetValue(WidthProperty, 32d);
        friendPicture.SetValue(HeightProperty, 32d);
        friendPicture.SetBinding(Image.SourceProperty, new Binding("Picture"));
        friendItem.AppendChild(friendPicture);
        var groupIcon = Shown(new FrameworkElementFactory(typeof(TextBlock)), "GroupIconVisibility");
        groupIcon.SetValue(TextBlock.TextProperty, "👥");
        friendItem.AppendChild(groupIcon);
        var friendText = new FrameworkElementFactory(typeof(StackPanel));
        friendText.AppendChild(BoundText("DisplayName"));
        var newFriend = Shown(new FrameworkElementFactory(typeof(TextBlock)), "NewFriendVisibility");
        newFriend.SetValue(TextBlock.TextProperty, "New Friend — Say Hello");
        friendText.AppendChild(newFriend);
        friendText.AppendChild(BoundText("Preview"));
        var friendPresence = Shown(new FrameworkElementFactory(typeof(StackPanel)), "PresenceVisibility");
        friendPresence.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var presenceDot = new FrameworkElementFactory(typeof(Ellipse));
        presenceDot.SetValue(WidthProperty, 8d);
        presenceDot.SetValue(HeightProperty, 8d);
        presenceDot.SetBinding(Shape.FillProperty, new Binding("PresenceBrush"));
        friendPresence.AppendChild(presenceDot);
        friendPresence.AppendChild(BoundText("Presence"));
        friendText.AppendChild(friendPresence);
        friendItem.AppendChild(friendText);
        FriendsList.ItemTemplate = new DataTemplate { VisualTree = friendItem };

        var conversationSidebar = new DockPanel();
        DockPanel.SetDock(ConversationSidebarHeading, Dock.Top);
        DockPanel.SetDock(NoFriendsLabel, Dock.Top);
        conversationSidebar.Children.Add(ConversationSidebarHeading);
        conversationSidebar.Children.Add(NoFriendsLabel);
        conversationSidebar.Children.Add(FriendsList);

        FriendPokemonArtwork.Children.Add(FriendPokemonImage);
        FriendPokemonRail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        FriendPokemonRail.RowDefinitions.Add(new RowDefinition());
        FriendPokemonRail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        FriendPokemonRail.Children.Add(At(FriendPokemonHeading, 0));
        FriendPokemonRail.Children.Add(At(FriendPokemonArtwork, 1));
        FriendPokemonRail.Children.Add(At(FriendPokemonName, 2));

        OwnPokemonArtwork.Children.Add(OwnPokemonImage);
        OwnPokemonRail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        OwnPokemonRail.RowDefinitions.Add(new RowDefinition());
        OwnPokemonRail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        OwnPokemonRail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        OwnPokemonRail.Children.Add(At(MessengerLabel, 0));
        OwnPokemonRail.Children.Add(At(OwnPokemonArtwork, 1));
        OwnPokemonRail.Children.Add(At(ChangeConversationPokemonButton, 2));

        FriendConversationDetails.Children.Add(ConversationConsentSummaryButton);
        FriendConversationDetails.Children.Add(ConversationConsentButton);
        FriendConversationDetails.Children.Add(ContentAgreementStatus);
        FriendConversationDetails.Children.Add(ConversationSharedGender);

        ConversationPokemonCards.ColumnDefinitions.Add(FriendPokemonColumn);
        ConversationPokemonCards.ColumnDefinitions.Add(OwnPokemonColumn);
        ConversationPokemonCards.RowDefinitions.Add(new RowDefinition());
        ConversationPokemonCards.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ConversationPokemonCards.Children.Add(At(FriendPokemonRail, 0, 0));
        ConversationPokemonCards.Children.Add(At(OwnPokemonRail, 0, 1));
        ConversationDetailsSidebar.Content = new StackPanel { Children = { ConversationPokemonCards, FriendConversationDetails } };

        var conversationHeader = new DockPanel();
        var conversationHeaderActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                PopoutDirectChatButton,
                CommandButton("Search", SearchConversation_Click)
            }
        };
        DockPanel.SetDock(conversationHeaderActions, Dock.Right);
        conversationHeader.Children.Add(conversationHeaderActions);
        conversationHeader.Children.Add(ConversationTitle);

        StarterBanner.Child = StarterEncouragement;
        ConversationCapturePanel.Children.Add(StarterBanner);

        // The bubble keeps its name: direct read receipts measure how much of "MessageBubble" is in view.
        var messageBubble = new FrameworkElementFactory(typeof(Border), "MessageBubble");
        messageBubble.SetBinding(Border.BackgroundProperty, new Binding("Bubble"));
        messageBubble.SetBinding(HorizontalAlignmentProperty, new Binding("Side"));
        var message = new FrameworkElementFactory(typeof(StackPanel));
        messageBubble.AppendChild(message);
        message.AppendChild(BoundText("Caption"));
        var messageReply = Shown(new FrameworkElementFactory(typeof(StackPanel)), "ReplyVisibility");
        messageReply.AppendChild(BoundText("ReplyPerson"));
        messageReply.AppendChild(BoundText("ReplyText"));
        message.AppendChild(messageReply);
        var messageText = Shown(new FrameworkElementFactory(typeof(TextBlock)), "BodyVisibility");
        messageText.SetBinding(MessageMarkup.SourceProperty, new Binding("Text"));
        messageText.SetBinding(TextBlock.TextDecorationsProperty, new Binding("AuthorTextDecorations"));
        messageText.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        message.AppendChild(messageText);
        var messageEdits = Shown(new FrameworkElementFactory(typeof(Expander)), "EditsVisibility");
        messageEdits.SetValue(HeaderedContentControl.HeaderProperty, "Previous versions");
        var previousVersions = BoundText("PreviousVersions");
        previousVersions.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        messageEdits.AppendChild(previousVersions);
        message.AppendChild(messageEdits);
        var messageEditor = Shown(new FrameworkElementFactory(typeof(StackPanel)), "EditorVisibility");
        var messageEditText = new FrameworkElementFactory(typeof(TextBox));
        messageEditText.SetBinding(TextBox.TextProperty, new Binding("Edit.Text") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        messageEditor.AppendChild(messageEditText);
        messageEditor.AppendChild(BoundText("Edit.Error"));
        messageEditor.AppendChild(Enabled(TemplateButton("Cancel", CancelInlineEdit_Click), "Edit.CanChange"));
        messageEditor.AppendChild(Enabled(TemplateButton("Save", SaveInlineEdit_Click), "Edit.CanChange"));
        message.AppendChild(messageEditor);
        message.AppendChild(TemplateButton("...", MessageActions_Click));
        var messageLinks = new FrameworkElementFactory(typeof(StackPanel));
        messageLinks.AddHandler(LoadedEvent, new RoutedEventHandler(MessageLinks_Loaded));
        message.AppendChild(messageLinks);
        var messageAttachment = Shown(new FrameworkElementFactory(typeof(StackPanel)), "AttachmentVisibility");
        var messagePicture = Shown(new FrameworkElementFactory(typeof(Image)), "AttachmentThumbnailVisibility");
        messagePicture.SetValue(MaxHeightProperty, 240d);
        messagePicture.SetBinding(Image.SourceProperty, new Binding("AttachmentPicture"));
        messageAttachment.AppendChild(messagePicture);
        messageAttachment.AppendChild(Shown(TemplateButton("Open attachment", OpenAttachment_Click), "AttachmentThumbnailVisibility"));
        var messageAttachmentClosed = Shown(new FrameworkElementFactory(typeof(StackPanel)), "AttachmentClosedVisibility");
        messageAttachmentClosed.AppendChild(BoundText("AttachmentNotice"));
        messageAttachmentClosed.AppendChild(Enabled(Shown(TemplateButton("Open", OpenAttachment_Click), "AttachmentPromptVisibility"), "CanOpenAttachment"));
        messageAttachmentClosed.AppendChild(Shown(TemplateButton("Keep closed", KeepAttachmentClosed_Click), "AttachmentConfirmationVisibility"));
        messageAttachmentClosed.AppendChild(Shown(TemplateButton("Open anyway", ConfirmAttachment_Click), "AttachmentConfirmationVisibility"));
        messageAttachment.AppendChild(messageAttachmentClosed);
        message.AppendChild(messageAttachment);
        var messageReactions = new FrameworkElementFactory(typeof(WrapPanel));
        messageReactions.AddHandler(LoadedEvent, new RoutedEventHandler(MessageReactions_Loaded));
        messageReactions.AddHandler(LoadedEvent, new RoutedEventHandler(TrackMessageReactionsDataContext));
        message.AppendChild(messageReactions);
        message.AppendChild(Shown(TemplateButton("Reveal", RevealContent_Click), "RevealVisibility"));
        message.AppendChild(Enabled(Shown(TemplateButton("Cancel", CancelQueuedMessage_Click), "CancelSendVisibility"), "CanCancelSend"));
        message.AppendChild(Shown(TemplateButton("Retry", RetryQueuedMessage_Click), "RetryVisibility"));
        message.AppendChild(Shown(TemplateButton("Restore draft", RestoreCancelledDraft_Click), "RestoreDraftVisibility"));
        var messageTrade = Enabled(Shown(TemplateButton("Trade", HistoryTrade_Click), "TradeVisibility"), "CanOpenTrade");
        messageTrade.SetBinding(ContentControl.ContentProperty, new Binding("TradeButtonText"));
        message.AppendChild(messageTrade);
        // Rows take the list's width, so a bubble wraps and sits on its side instead of running past the view.
        ConversationList.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        ScrollViewer.SetHorizontalScrollBarVisibility(ConversationList, ScrollBarVisibility.Disabled);
        ConversationList.ItemTemplate = new DataTemplate { VisualTree = messageBubble };

        ReplyComposerBanner.Child = new DockPanel
        {
            Children =
            {
                CommandButton("Cancel reply", CancelReply_Click),
                ReplyComposerPerson,
                ReplyComposerText
            }
        };

        TradeActionPanel.Children.Add(TradeButton);
        TradeActionPanel.Children.Add(TradeAttentionBorder);
        ComposerSecondaryActions.Children.Add(TradeActionPanel);
        ComposerSecondaryActions.Children.Add(CommandButton("Clear", ClearMessageText_Click));
        ComposerPrimaryActions.Children.Add(CommandButton("Image", ChooseMessageImage_Click));
        ComposerPrimaryActions.Children.Add(SendButton);
        ComposerActionsLayout.ColumnDefinitions.Add(new ColumnDefinition());
        ComposerActionsLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ComposerActionsLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ComposerActionsLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ComposerActionsLayout.Children.Add(At(ComposerSecondaryActions, 0, 0));
        ComposerActionsLayout.Children.Add(At(ComposerPrimaryActions, 0, 1));
        ConversationSendActions.Children.Add(ComposerActionsLayout);

        ConversationComposerPanel.Children.Add(ReplyComposerBanner);
        ConversationComposerPanel.Children.Add(SenderContentLabel);
        ConversationComposerPanel.Children.Add(ComposerAttachmentLabel);
        ConversationComposerPanel.Children.Add(RemoveComposerImageButton);
        ConversationComposerPanel.Children.Add(PokeMessage);
        ConversationComposerPanel.Children.Add(NewFriendGreeting);
        ConversationComposerPanel.Children.Add(ConversationSendActions);
        ConversationComposerPanel.Children.Add(TradeStatus);

        ConversationBody.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ConversationBody.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ConversationBody.RowDefinitions.Add(new RowDefinition());
        ConversationBody.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ConversationBody.Children.Add(At(conversationHeader, 0));
        ConversationBody.Children.Add(At(ConversationCapturePanel, 1));
        ConversationBody.Children.Add(At(ConversationPokemonWatermark, 2));
        ConversationBody.Children.Add(At(ConversationList, 2));
        ConversationBody.Children.Add(At(ConversationEmpty, 2));
        ConversationBody.Children.Add(At(ConversationComposerPanel, 3));

        ConversationWorkspace.RowDefinitions.Add(ConversationRailRow);
        ConversationWorkspace.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ConversationWorkspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        ConversationWorkspace.ColumnDefinitions.Add(new ColumnDefinition());
        ConversationWorkspace.Children.Add(At(ConversationDetailsSidebar, 0));
        ConversationWorkspace.Children.Add(At(ConversationBody, 0, 2));

        ConversationsLayout.ColumnDefinitions.Add(ConversationsListColumn);
        ConversationsLayout.ColumnDefinitions.Add(new ColumnDefinition());
        ConversationsLayout.Children.Add(At(conversationSidebar, 0, 0));
        ConversationsLayout.Children.Add(At(ConversationWorkspace, 0, 1));
        ConversationsLayout.Children.Add(At(RoomWorkspaceHost, 0, 1));
        ConversationTab.Content = ConversationsLayout;

        FriendRequestTabBadge.Child = FriendRequestTabCount;
        FriendsTab.Header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { new TextBlock { Text = "Friends" }, FriendRequestTabBadge }
        };

        var incomingRequest = new FrameworkElementFactory(typeof(StackPanel));
        incomingRequest.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        incomingRequest.AppendChild(BoundText("DisplayName"));
        incomingRequest.AppendChild(BoundText("Username", "@{0}"));
        incomingRequest.AppendChild(TemplateButton("Decline", DeclineFriend_Click));
        incomingRequest.AppendChild(TemplateButton("Accept", AcceptFriend_Click));
        incomingRequest.AppendChild(TemplateButton("Profile", FriendProfile_Click));
        incomingRequest.AppendChild(FriendRequestOriginButton());
        IncomingFriendRequests.ItemTemplate = new DataTemplate { VisualTree = incomingRequest };

        var outgoingRequest = new FrameworkElementFactory(typeof(StackPanel));
        outgoingRequest.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        outgoingRequest.AppendChild(BoundText("DisplayName"));
        outgoingRequest.AppendChild(BoundText("Username", "@{0}"));
        outgoingRequest.AppendChild(TemplateButton("Cancel", CancelFriend_Click));
        outgoingRequest.AppendChild(TemplateButton("Profile", FriendProfile_Click));
        outgoingRequest.AppendChild(FriendRequestOriginButton());
        OutgoingFriendRequests.ItemTemplate = new DataTemplate { VisualTree = outgoingRequest };

        PendingEmailInvitations.Children.Add(Field("Friend's e-mail", FriendEmail));
        PendingEmailInvitations.Children.Add(CommandButton("Invite", Invite_Click));
        PendingEmailInvitations.Children.Add(CopySignupLinkButton);
        PendingEmailInvitations.Children.Add(SignupLinkStatus);
        PendingEmailInvitations.Children.Add(SignupLinkText);

        FriendsTab.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Children =
                {
                    YourUsernameLabel,
                    CommandButton("Add friend", AddFriend_Click),
                    AddFriendUsername,
                    IncomingRequestsLabel,
                    IncomingFriendRequests,
                    OutgoingRequestsLabel,
                    OutgoingFriendRequests,
                    PendingEmailInvitations
                }
            }
        };

        CustomPronouns.Children.Add(Field("Subject", PronounSubject));
        CustomPronouns.Children.Add(Field("Object", PronounObject));
        CustomPronouns.Children.Add(Field("Adjective", PronounAdjective));
        CustomPronouns.Children.Add(Field("Possessive", PronounPossessive));
        CustomPronouns.Children.Add(Field("Reflexive", PronounReflexive));
        CustomPronouns.Children.Add(PronounPlural);

        var appearance = new StackPanel();
        appearance.Loaded += Appearance_Loaded;

        SetupProfileSection.Children.Add(Field("Gender", GenderDropdown));
        SetupProfileSection.Children.Add(ProfileGender);
        SetupProfileSection.Children.Add(PronounHe);
        SetupProfileSection.Children.Add(PronounShe);
        SetupProfileSection.Children.Add(PronounThey);
        SetupProfileSection.Children.Add(PronounOther);
        SetupProfileSection.Children.Add(CustomPronouns);
        SetupProfileSection.Children.Add(CommandButton("Save pronouns", SavePronouns_Click));
        SetupProfileSection.Children.Add(PronounExamples);
        SetupProfileSection.Children.Add(appearance);

        SetupConsentTab.Content = SetupConsentsSection;

        SetupNotificationsSection.Children.Add(EnableNotifications);
        SetupNotificationsSection.Children.Add(Field("Mute for", AppMuteDuration));
        SetupNotificationsSection.Children.Add(CommandButton("Mute", MuteApp_Click));
        SetupNotificationsSection.Children.Add(CommandButton("Unmute", UnmuteApp_Click));
        SetupNotificationsSection.Children.Add(AppMuteStatus);

        SetupAccountSection.Children.Add(StartWithWindows);
        SetupAccountSection.Children.Add(CommandButton("About the community", OpenAboutCommunity_Click));
        SetupAccountSection.Children.Add(CommandButton("Privacy", OpenPrivacy_Click));
        InitializePokemonFeatureUI(SetupAccountSection);

        SetupCategories.Items.Add(new TabItem { Header = "Profile", Content = Scrolling(SetupProfileSection) });
        SetupCategories.Items.Add(new TabItem { Header = "Interests", Content = SetupInterestsSection });
        SetupCategories.Items.Add(SetupConsentTab);
        SetupCategories.Items.Add(new TabItem { Header = "Notifications", Content = SetupNotificationsSection });
        SetupCategories.Items.Add(new TabItem { Header = "Celebrations", Content = SetupCelebrationSection });
        SetupCategories.Items.Add(new TabItem { Header = "Presence", Content = SetupPresenceSection });
        SetupCategories.Items.Add(new TabItem { Header = "Account", Content = Scrolling(SetupAccountSection) });
        SetupPanel.Children.Add(SetupCategories);
        SetupTab.Content = SetupPanel;

        OwnerTab.Content = new StackPanel
        {
            Children =
            {
                Field("Name", NewPokemonName),
                Field("Region", NewPokemonRegion),
                Field("Gender", NewPokemonGender),
                Field("Ball", NewPokemonBall),
                CommandButton("Choose image", ChooseImage_Click),
                ImageFileLabel,
                CommandButton("Add", AddPokemon_Click),
                CommandButton("Import", Import_Click)
            }
        };

        AppView.Items.Add(ConversationTab);
        AppView.Items.Add(FriendsTab);
        AppView.Items.Add(SetupTab);
        AppView.Items.Add(OwnerTab);
        // The tab headers are laid out by GroupedTabPanel: everyday tabs, then the administration group.
        var tabHeaders = new FrameworkElementFactory(typeof(GroupedTabPanel));
        tabHeaders.SetValue(Panel.IsItemsHostProperty, true);
        tabHeaders.SetValue(DockPanel.DockProperty, Dock.Top);
        var tabContent = new FrameworkElementFactory(typeof(ContentPresenter));
        tabContent.SetValue(ContentPresenter.ContentSourceProperty, "SelectedContent");
        var tabRoot = new FrameworkElementFactory(typeof(DockPanel));
        tabRoot.AppendChild(tabHeaders);
        tabRoot.AppendChild(tabContent);
        AppView.Template = new ControlTemplate(typeof(TabControl)) { VisualTree = tabRoot };

        PokemonPickerPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        PokemonPickerPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        PokemonPickerPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        PokemonPickerPanel.RowDefinitions.Add(new RowDefinition());
        PokemonPickerPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        PokemonPickerPanel.ColumnDefinitions.Add(new ColumnDefinition());
        PokemonPickerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        PokemonPickerPanel.Children.Add(At(PokemonProgressLabel, 0));
        PokemonPickerPanel.Children.Add(At(PokemonCollectionNotice, 1));
        PokemonPickerPanel.Children.Add(At(PokemonSearch, 2));
        PokemonPickerPanel.Children.Add(At(PokemonList, 3));
        PokemonPickerPanel.Children.Add(At(PokemonPreview, 3, 1));
        PokemonPickerPanel.Children.Add(At(CommandButton("Close", CloseConversationPokemonPicker_Click), 4));
        PokemonPickerPanel.Children.Add(At(CommandButton("Preview", Preview_Click), 4, 1));
        PokemonPickerStash.Content = PokemonPickerPanel;

        var footer = new StackPanel
        {
            Children =
            {
                StatusText,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        CommandButton("Support Valbenix", SupportValbenix_Click),
                        CommandButton("Contact support", ContactSupport_Click)
                    }
                },
                FanNotice
            }
        };

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { AlwaysProgress, ConnectionStatus, UpdateNowButton, LogoutButton }
        };

        MainShell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        MainShell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        MainShell.RowDefinitions.Add(new RowDefinition());
        MainShell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        MainShell.Children.Add(At(header, 0));
        MainShell.Children.Add(At(EnvironmentBanner, 1));
        MainShell.Children.Add(At(AccountView, 2));
        MainShell.Children.Add(At(AppView, 2));
        MainShell.Children.Add(At(PokemonPickerStash, 2));
        MainShell.Children.Add(At(footer, 3));
        Content = MainShell;
    }

    /// <summary>
    /// Removing before adding keeps exactly one DataContextChanged subscription. This matters
    /// because Loaded can fire again for the same reactions panel whenever it re-enters the visual
    /// tree.
    /// </summary>
    private void TrackMessageReactionsDataContext(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement reactions)
            return;

        reactions.DataContextChanged -= MessageReactions_DataContextChanged;
        reactions.DataContextChanged += MessageReactions_DataContextChanged;
    }

    /// <summary>
    /// Shared by the incoming and outgoing request templates. The Loaded handler sets each
    /// instance's label and visibility from its own row.
    /// </summary>
    private FrameworkElementFactory FriendRequestOriginButton()
    {
        var origin = TemplateButton("Origin", FriendRequestOrigin_Click);
        origin.AddHandler(LoadedEvent, new RoutedEventHandler(FriendRequestOrigin_Loaded));
        return origin;
    }

    // Enter sends the message; Shift+Enter starts a new line.
    private void MessageDraft_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // When the mention composer reports it handled the key, the draft logic below does not
        // run.
        if (directMentionComposer?.HandleKey(e) == true) return;
        // Only a plain Enter sends, and only while SendButton is both enabled and visible. With
        // the button disabled, Enter falls through and the TextBox inserts a line break.
        if (e.Key != System.Windows.Input.Key.Enter
            || System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift)
            || !SendButton.IsEnabled || !SendButton.IsVisible) return;
        // Marking the key handled during the preview pass stops the TextBox from also inserting a
        // newline before the send starts.
        e.Handled = true;
        Poke_Click(sender, new RoutedEventArgs());
    }

    private async void ContactSupport_Click(object sender, RoutedEventArgs e) => await OpenSupportContact();

    // The Community Agreement can be read again at any time from Setup.
    private void OpenAboutCommunity_Click(object sender, RoutedEventArgs e) =>
        ShowCommunityConsent("Close", account?.CanExchangeImages == true);

    // Links in a message the person may see get their safe-open buttons and video previews.
    private void MessageLinks_Loaded(object sender, RoutedEventArgs e)
    {
        // The panel, its ConversationMessage row and a live client are all required. The client is
        // captured so later checks can compare against it.
        if (sender is not Panel panel || panel.DataContext is not ConversationMessage row || api is not { } client) return;
        // Cleared first so that a panel loading again does not get a second set of link controls.
        panel.Children.Clear();
        var entry = row.Entry;
        // Sent messages always get links. Incoming ones only do when CanDisplayIncoming allows
        // their entry.
        if (!row.Sent && !CanDisplayIncoming(entry)) return;
        // The friend selected now is captured for the callback below. That callback is true only
        // while the same client, the same loaded panel, the same row and the same friend are still
        // in place.
        var friendId = (FriendsList.SelectedItem as Friend)?.UserId;
        AddMessageLinks(panel, client, entry.Text, new VideoPreviewRequest(entry.Id, ""), entry.Revision, entry.ContentPolicyRevision, "",
            () => ReferenceEquals(api, client) && panel.IsLoaded && ReferenceEquals(panel.DataContext, row)
                && (FriendsList.SelectedItem as Friend)?.UserId == friendId);
    }

    // A held incoming message is shown only after the person chooses to reveal it; the host projects it again.
    private async void RevealContent_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        // The sender's row, reveal permission, client and local cache must all be present. The
        // client and cache are captured for the check after the request.
        if (sender is not FrameworkElement { DataContext: ConversationMessage row } || !CanRevealContent(row.Entry)
            || api is not { } client || local is not { } cache) return;
        // Sends the entry's revision and content-policy revision with the reveal request.
        var page = await client.Post<HistoryPage>($"api/history/messages/{row.Entry.Id}/reveal",
            new { revision = row.Entry.Revision, policyRevision = row.Entry.ContentPolicyRevision });
        // If the client or cache was replaced while the request was in flight, the returned page
        // is dropped without being applied or saved.
        if (!ReferenceEquals(api, client) || !ReferenceEquals(local, cache)) return;
        // Every returned row is applied with the page's policy revision before the cache is saved.
        // The signature is then emptied and the conversation refreshed.
        foreach (var item in page.Items) ApplyContentHistoryRow(item, page.ContentPolicyRevision);
        await cache.SaveAsync();
        conversationSignature = "";
        RefreshConversation();
    }, "RevealContent_Click");

    private void FriendProfile_Click(object sender, RoutedEventArgs e)
    {
        // Only rows whose data context is a FriendRequest open a profile. Other senders are
        // ignored.
        if (sender is FrameworkElement { DataContext: FriendRequest request }) OpenUserProfile(request.UserId, null, false, null);
    }

    // Where a friend request came from (a group chat, a message, a shared interest) opens with the profile.
    private void FriendRequestOrigin_Click(object sender, RoutedEventArgs e)
    {
        // Matches only requests with a non-null Origin. Its kind, room, message and interest key
        // are copied into a new FriendRequestOrigin for the profile.
        if (sender is FrameworkElement { DataContext: FriendRequest { Origin: { } origin } request })
            OpenUserProfile(request.UserId, new FriendRequestOrigin(origin.Kind, origin.RoomId, origin.MessageId, origin.InterestKey), false, null);
    }

    private void FriendRequestOrigin_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        var origin = (button.DataContext as FriendRequest)?.Origin;
        // For example, an origin labelled "Book club" reads "From: Book club". A request without
        // an origin collapses the button.
        button.Content = origin is null ? "Origin" : "From: " + origin.Label;
        button.Visibility = origin is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Returns a factory, not a control. The Click handler is attached to every button the template
    /// later creates from it.
    /// </summary>
    private static FrameworkElementFactory TemplateButton(string text, RoutedEventHandler click)
    {
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetValue(ContentControl.ContentProperty, text);
        button.AddHandler(ButtonBase.ClickEvent, click);
        return button;
    }

    private static FrameworkElementFactory BoundText(string path, string? format = null)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(path) { StringFormat = format });
        return text;
    }

    // A part of a row template shown or collapsed by its view model's Visibility property.
    private static FrameworkElementFactory Shown(FrameworkElementFactory part, string visibility)
    {
        // The path resolves against each row's data context, so every row can collapse this part
        // on its own.
        part.SetBinding(VisibilityProperty, new Binding(visibility));
        return part;
    }

    /// <summary>
    /// Binds IsEnabled to a boolean path on the row's data context. Several template buttons use it
    /// together with Shown.
    /// </summary>
    private static FrameworkElementFactory Enabled(FrameworkElementFactory part, string enabled)
    {
        part.SetBinding(IsEnabledProperty, new Binding(enabled));
        return part;
    }

    /// <summary>
    /// Builds a real control for fixed layout, unlike TemplateButton, which builds a factory for
    /// templates.
    /// </summary>
    private static Button CommandButton(string text, RoutedEventHandler click)
    {
        var button = new Button { Content = text };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Stacks the label text above its input in one vertical panel.
    /// </summary>
    private static StackPanel Field(string label, UIElement input) =>
        new() { Children = { new TextBlock { Text = label }, input } };

    private static ScrollViewer Scrolling(UIElement content) =>
        new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = content };

    /// <summary>
    /// Sets both Grid attached properties, with the column defaulting to 0. It returns the same
    /// element so calls can sit inside Children.Add.
    /// </summary>
    private static T At<T>(T element, int row, int column = 0) where T : UIElement
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        return element;
    }
}
