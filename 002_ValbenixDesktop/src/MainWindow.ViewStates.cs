/*
 * Holds the mutable state objects that MainWindow keeps for its profile, personal post, post feed,
 * room chat, presence, retained history and safety management screens, most of them plain fields
 * with no logic of their own. The objects link to each other by reference. A ProfileView can own
 * PersonalPostView instances, and each of those points back to its ProfileView. A PostFeedSurface
 * can carry one PersonalPostView and one in-progress PostFeedBatch, which queues
 * PostFeedThreadBatch work. RoomHistoryAccessView and RoomPresenceView each wrap a RoomChat. The
 * only derived values are the Dirty checks, the room draft lookup and the moderator gate.
 */
using System.Drawing.Imaging;
using System.IO.Packaging;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using Point = System.Windows.Point;
using ListViewItem = System.Windows.Controls.ListViewItem;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DateTime = System.DateTime;
using DragDropEffects = System.Windows.DragDropEffects;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using Keyboard = System.Windows.Input.Keyboard;
using Label = System.Windows.Controls.Label;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using NavigationEventArgs = System.Windows.Navigation.NavigationEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using StackPanel = System.Windows.Controls.StackPanel;
using TabItem = System.Windows.Controls.TabItem;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using TreeView = System.Windows.Controls.TreeView;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using UserControl = System.Windows.Controls.UserControl;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Paging, draft and image state for one list of personal posts. It holds the root rows,
    /// per-thread paging, reply drafts and any pending edits, all tied to the profile that shows
    /// them.
    /// </summary>
    private sealed class PersonalPostView
    {
        public required ProfileView Profile;
        /// <summary>
        /// When set, this delegate sits alongside the view's own loading; its bool argument is
        /// passed by whoever calls it.
        /// </summary>
        public Func<bool,Task>? LoadOverride;
        public Action? RowsRendered;
        public readonly StackPanel Root=new();
        public readonly StackPanel Rows=new(),Composer=new();
        public readonly TextBlock Status=AdminText("");
        public readonly Button More=RoomButton("Older Posts");
        /// <summary>
        /// The 15-second interval is set here, but constructing a DispatcherTimer does not start
        /// it.
        /// </summary>
        public readonly DispatcherTimer Timer=new(){Interval=TimeSpan.FromSeconds(15)};
        /// <summary>
        /// The length cap comes from IdentityLimits.PostBodyMaximum, so typing and pasting stop at
        /// that limit. Height grows with wrapped text from 90 up to 220, and past that it scrolls.
        /// </summary>
        public readonly TextBox Draft=new(){MaxLength=IdentityLimits.PostBodyMaximum,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=90,MaxHeight=220,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        public readonly Dictionary<Guid,string> ReplyDrafts=new();
        /// <summary>
        /// Both maps are keyed by a Guid and map it to another Guid. A second assignment to the
        /// same key replaces the first.
        /// </summary>
        public readonly Dictionary<Guid,Guid> ReplyTargets=new(),ReplyImageTargets=new();
        /// <summary>
        /// Pairs the payload text of a reply attempt with the Guid recorded for it, keyed per
        /// reply.
        /// </summary>
        public readonly Dictionary<Guid,(string Payload,Guid Id)> ReplyAttempts=new();
        public PostImageComposer? ImageDraft;
        public readonly Dictionary<Guid,PostImageComposer> ReplyImageDrafts=new();
        public int ImageEpoch;
        public readonly List<Image> PostImageControls=new();
        public readonly HashSet<Guid> PostImageIds=new();
        public Grid? PostImageOverlay,PostImageHost;
        public DispatcherTimer? PostImageTimer;
        public Action? CloseImageDiscussion;
        public bool GalleryOnly;
        public readonly Dictionary<(Guid Root,Guid? Author),string> ImageDiscussionDrafts=new();
        /// <summary>
        /// Each view starts with a fresh Guid and an empty payload, so no attempt state carries
        /// over from another instance.
        /// </summary>
        public Guid DraftAttemptId=Guid.NewGuid();
        public string DraftAttemptPayload="";
        public readonly Dictionary<Guid,PersonalThreadView> Threads=new();
        /// <summary>
        /// Keyed by post id, with a version number beside the edited body. Any entry here makes
        /// Dirty true.
        /// </summary>
        public readonly Dictionary<Guid,(int Version,string Body)> Edits=new();
        public readonly List<PersonalPost> Items=new();
        public CancellationTokenSource? LoadingCancellation;
        public PersonalPost? PinnedPost;
        public long Next;
        public int Epoch;
        /// <summary>
        /// Pages starts at 1, and AutomaticPages defaults to 0.
        /// </summary>
        public int Pages=1,AutomaticPages;
        public bool Loading,HasMore,AutoFillQueued;
        public readonly CheckBox AllowComments=new(){Content="Allow Comments And Replies",IsChecked=true,Margin=new(0,6,0,6)};
        public string Signature="";
        public PersonalPostAudience Audience;
        public readonly TextBlock AudienceLabel=AdminText("Choose who can see this post.");
        /// <summary>
        /// True if anything unsaved exists: main draft text, main image attachments, any reply
        /// image attachments, any reply text, or any edit in progress. A null ImageDraft counts as
        /// zero attachments through the ?? fallback, and empty dictionaries make Any false. For
        /// example, a single reply draft holding "x" is enough to make this true even when the main
        /// draft is empty.
        /// </summary>
        public bool Dirty=>Draft.Text.Length>0||
            (ImageDraft?.Drafts.Count??0)>0||
            ReplyImageDrafts.Values.Any(draft=>draft.Drafts.Count>0)||
            ReplyDrafts.Values.Any(text=>text.Length>0)||
            Edits.Count>0;
    }
    /// <summary>
    /// Paging state for the replies of one thread, with its own cursor, items and page count. Pages
    /// begins at 1.
    /// </summary>
    private sealed class PersonalThreadView
    {
        public long Next;
        public bool HasMore;
        public readonly List<PersonalPost> Items=new();
        public int Pages=1;
    }
    /// <summary>
    /// State for one feed surface, identified by the scope string given at construction. It holds
    /// the time range, the discussion paging, the batch being loaded and the unread indicators.
    /// </summary>
    private sealed class PostFeedSurface(string scope)
    {
        public string Scope { get; } = scope;
        public string Sources="friends";
        /// <summary>
        /// Each initializer calls DateTime.UtcNow separately, so the two values come from the
        /// moment of construction but need not be identical to the tick.
        /// </summary>
        public DateTime AnchorUtc=DateTime.UtcNow,UntilUtc=DateTime.UtcNow;
        public readonly DockPanel Root=new();
        public readonly ScrollViewer Scroll=new()
        {
            VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled
        };
        public readonly StackPanel Host=new();
        /// <summary>
        /// With SelectedValuePath set to Tag, SelectedValue returns the Tag of the chosen item
        /// rather than its displayed content.
        /// </summary>
        public readonly ComboBox Time=new()
        {
            SelectedValuePath="Tag",
            MinWidth=190,
            MaxWidth=240,
            HorizontalAlignment=HorizontalAlignment.Left,
            Margin=new(6,0,12,0)
        };
        public readonly TextBlock End=AdminText(""),Loading=AdminText("");
        public CancellationTokenSource? LoadingNotice;
        public readonly StackPanel Discussions=new();
        public readonly Dictionary<Guid,FrameworkElement> DiscussionRows=new();
        public readonly List<PostFeedDiscussion> DiscussionRefreshItems=new();
        /// <summary>
        /// DiscussionRefreshCursor has no initializer, so it starts as null until assigned; the
        /// same holds for DiscussionCursor below.
        /// </summary>
        public string DiscussionRefreshCursor;
        /// <summary>
        /// DiscussionPages starts at 1, while the refresh, target and merged page counters start at
        /// 0.
        /// </summary>
        public int DiscussionPages=1,DiscussionRefreshPages,DiscussionTargetPages,AutomaticMergedPages;
        public bool DiscussionReady,MergedFillQueued;
        public readonly List<PostFeedDiscussion> DiscussionItems=new();
        public string DiscussionCursor;
        public bool DiscussionBusy,DiscussionHasMore;
        public int DiscussionEpoch;
        public CancellationTokenSource? DiscussionCancellation;
        public PersonalPostView? View;
        public DateTime SinceUtc;
        /// <summary>
        /// Days defaults to 7; SinceUtc stays at default(DateTime) until set.
        /// </summary>
        public int Days=7;
        public PostFeedBatch? Batch;
        /// <summary>
        /// Keys are compared ordinally, so "Friends" and "friends" are two separate indicators.
        /// </summary>
        public readonly Dictionary<string,FeedUnreadIndicator> UnreadIndicators=new(StringComparer.Ordinal);
        public CancellationTokenSource? UnreadCancellation;
        public bool UnreadBusy,SeenQueued;
        public int UnreadEpoch;
    }
    /// <summary>
    /// One pass of loading root posts for a feed. Epoch, WantedPages and Context must be set by the
    /// creator because they are required.
    /// </summary>
    private sealed class PostFeedBatch
    {
        public required int Epoch;
        public required int WantedPages;
        public required string Context;
        public long Before;
        public int LoadedPages;
        public bool RootComplete,ThreadsPrepared;
        public bool Append;
        public List<PersonalPost> Items=new();
        /// <summary>
        /// Thread loads wait here in first-in, first-out order, one PostFeedThreadBatch per root
        /// post.
        /// </summary>
        public readonly Queue<PostFeedThreadBatch> Threads=new();
        /// <summary>
        /// A new batch assumes more pages exist until something sets this to false.
        /// </summary>
        public bool HasMore=true;
    }
    /// <summary>
    /// Paging progress for one thread's replies within a batch. Root and WantedPages are fixed at
    /// construction, and HasMore starts true.
    /// </summary>
    private sealed class PostFeedThreadBatch(Guid root,int wantedPages)
    {
        public Guid Root { get; } = root;
        public int WantedPages { get; } = wantedPages;
        public readonly List<PersonalPost> Items=new();
        public int LoadedPages;
        public long Before;
        public bool HasMore=true;
    }
    /// <summary>
    /// Ties a feed toggle button, its label text and its dot Border to the activity and discussion
    /// items gathered for it. Its cursors, time bounds and range string start empty.
    /// </summary>
    private sealed class FeedUnreadIndicator(
        ToggleButton button,
        string label,
        Border dot)
    {
        public ToggleButton Button { get; } = button;
        public string Label { get; } = label;
        public Border Dot { get; } = dot;
        public readonly List<PostFeedActivityItem>
            Items=new();
        public readonly List<PostFeedDiscussion>
            Discussions=new();
        public string DiscussionCursor;
        public DateTime DiscussionSince;
        public DateTime DiscussionUntil;
        public long Before;
        public long After;
        public DateTime? Until;
        public string Range="";
    }
    /// <summary>
    /// Image attachments being prepared for a post or reply. Drafts holds the pending items, and
    /// the other collections hold upload tracking, decoded previews and captions, all keyed by
    /// Guid.
    /// </summary>
    private sealed class PostImageComposer
    {
        public required ProfileView View;
        public required LocalStore Store;
        public readonly StackPanel Root=new();
        public readonly WrapPanel Previews=new();
        public readonly List<AttachmentDraft> Drafts=new();
        public readonly HashSet<Guid> Uploaded=new();
        public readonly Dictionary<Guid,BitmapSource> Images=new();
        public readonly Dictionary<Guid,string> Captions=new();
        public Button? Browse;
        public bool Busy,Closed;
    }

    /// <summary>
    /// Everything one profile screen needs: the API client, the viewer and target ids, the editors,
    /// the photo and avatar drafts, the overlays and the post views. Each instance creates its own
    /// CancellationTokenSource.
    /// </summary>
    private sealed class ProfileView
    {
        public required Window Window;
        public required ApiClient Client;
        public required Guid Viewer,Target;
        public required Grid Root;
        public readonly StackPanel Body=new();
        public readonly TextBlock Status=AdminText("");
        public UserProfile? Profile;
        public readonly CancellationTokenSource Cancellation=new();
        public Action<bool>? SetupFinished;
        public bool SetupSaved;
        public PersonalPostView? Posts,PhotoDiscussion;
        public ScrollViewer? Scroll;
        public FriendRequestOrigin Origin;
        public TextBox? About,Headline;
        public ComboBox? AboutAudience,PhotoAudience,InterestsAudience;
        public readonly Dictionary<string,ComboBox> InterestAudienceOverrides=new(StringComparer.Ordinal);
        public Button? PrimaryAction,CloseAction;
        public byte[]? PhotoDraft;
        public PokemonCard? PokemonAvatarDraft;
        /// <summary>
        /// A single declaration holds the editing, busy, closing, checking and embedded flags, and
        /// all of them default to false.
        /// </summary>
        public bool PokemonAvatarChanged,RemovePhoto,Editing,Busy,ForceClose,Closed,PhotoChecking,ContentChecking,Embedded;
        public DispatcherTimer? PhotoTimer;
        public Task? PhotoThumbnailTask;
        public int PhotoEpoch;
        public Image? Photo,OverlayImage;
        public TextBlock? PhotoPlaceholder;
        public Button? PhotoRetry,PhotoOpen;
        public long? DisplayedPhotoRevision;
        public Grid? Overlay;
        public StackPanel? Confirmation;
        /// <summary>
        /// A profile that has not loaded is never dirty. Otherwise it is dirty when an editor
        /// differs from the loaded value, when the privacy settings changed, or when a photo,
        /// removal or avatar change is pending. String != compares values, so a null AboutMe
        /// against an empty About box counts as a change.
        /// </summary>
        public bool Dirty=>Profile!=null&&(
            (About!=null&&About.Text!=Profile.AboutMe)||
            (Headline!=null&&Headline.Text!=Profile.Headline)||
            ProfilePrivacyChanged(this)||
            PhotoDraft!=null||RemovePhoto||PokemonAvatarChanged);
    }

    /// <summary>
    /// State for a room's history-access panel. Separate token sources are kept for reads and
    /// writes, and the signature string starts empty.
    /// </summary>
    private sealed class RoomHistoryAccessView
    {
        public required RoomChat Chat;
        public required StackPanel Panel;
        public RoomHistoryAccessState State;
        public CancellationTokenSource? Read,Write;
        public bool Busy;
        public string Signature="";
    }
    /// <summary>
    /// For one document page, holds a measured Height and a list of vertical Top-to-Bottom
    /// intervals.
    /// </summary>
    private sealed class RoomReceiptExposure
    {
        public double Height;
        public List<(double Top,double Bottom)> Ranges=new();
    }
    /// <summary>
    /// State for the retained-history screen. Reveals collects the windows it opens, and
    /// Cancellation is created per instance.
    /// </summary>
    private sealed class RetainedHistoryView
    {
        public required ApiClient Client;
        public required LocalStore Store;
        public required Guid User;
        public required DockPanel Root;
        public required TextBlock Status;
        public readonly CancellationTokenSource Cancellation=new();
        public readonly List<Window> Reveals=new();
        public bool Closed;
        public int Epoch;
        public DispatcherTimer? Timer;
    }
    /// <summary>
    /// Wraps a long in a reference type, so every holder of the same instance reads and writes one
    /// shared value.
    /// </summary>
    private sealed class RoomConsentEpoch
    {
        public long Value;
    }
    /// <summary>
    /// Per-room chat state: identity, the UI elements, loaded messages, paging and change cursors,
    /// receipt tracking, pending sends, consent rendering and the thumbnail cache.
    /// </summary>
    private sealed class RoomChat
    {
        public required RoomSummary Room;
        public required ApiClient Client;
        public required LocalStore Store;
        /// <summary>
        /// Looks up the room's entry in the store's RoomDrafts by room id on every read rather than
        /// keeping a copy.
        /// </summary>
        public RoomDraft Draft=>Store.Data.RoomDrafts[Room.Id];
        public required Guid UserId;
        public required Window Window;
        public bool Detached,ChangingHost;
        public Button? PopOut,ReturnToMessages;
        public Grid? ImageOverlay;
        public Panel? ImageOverlayHost;
        public Action? CloseImageDiscussion;
        public required Grid Root;
        public required StackPanel History;
        public required ScrollViewer Scroll;
        public required TextBox Input;
        public required TextBlock Status,Reply;
        public required WrapPanel Previews;
        public required Button Earlier;
        public Button? ReplyClear;
        public MentionComposer? Mentions;
        public Dictionary<Guid,RoomMessage> Messages=new();
        /// <summary>
        /// Policy starts at -1 while the other counters start at 0.
        /// </summary>
        public long Change,Before,VisibilityEpoch,Policy=-1;
        public string Visibility="";
        public bool Loading,Sending,Closed,Editing;
        public int DraftGeneration;
        public bool ReceiptSyncing,ReceiptReading;
        public long ReceiptPreferenceRevision=-1;
        /// <summary>
        /// MinValue puts the initial check time earlier than any real timestamp.
        /// </summary>
        public DateTime ReceiptCheckedAt=DateTime.MinValue;
        public Dictionary<Guid,MessageReceiptStatus> ReceiptStatuses=new();
        public Dictionary<Guid,TextBlock> ReceiptLabels=new();
        public Dictionary<(Guid Document,int Page),RoomReceiptExposure>
            ReceiptExposure=new();
        public HashSet<(Guid Message,Guid Document,int Page)>
            ReceiptImages=new();
        /// <summary>
        /// The sets hold (message, image) value tuples, which compare by their contents, so adding
        /// the same pair twice leaves one entry.
        /// </summary>
        public HashSet<(Guid Message,int Image)>
            ReceiptReads=new(),
            ReceiptDelivered=new();
        public DispatcherTimer? ReceiptTimer,DraftSaveTimer;
        public int ReceiptStatusScan;
        public Guid? ActiveSendId;
        /// <summary>
        /// The semaphore starts with two free slots. Callers that wait on it get at most two
        /// concurrent holders, and a third waiter blocks until one of them calls Release.
        /// </summary>
        public readonly SemaphoreSlim ImageSlots=new(2);
        public readonly StackPanel PendingSends=new();
        public Action? RenderAccess;
        public RoomConsent Consent;
        public Task? ConsentRefresh;
        public Border? ConsentGate;
        public TextBlock? ConsentText;
        public FrameworkElement? SendActions;
        public Window? ConsentWindow;
        public Action<RoomConsent>? RenderConsent;
        public Action? ConsentUnavailable;
        public string ConsentError="";
        /// <summary>
        /// The cache is keyed by a (Guid, int, long) tuple; the same triple returns the stored
        /// bitmap.
        /// </summary>
        public Dictionary<(Guid,int,long),BitmapSource> Thumbnails=new();
    }
    /// <summary>
    /// State for a room's presence sidebar, with active and elsewhere participant lists each paged
    /// separately. Every instance gets its own ViewId.
    /// </summary>
    private sealed class RoomPresenceView
    {
        public required RoomChat Chat;
        public required Border Sidebar;
        public required ColumnDefinition Column;
        public required Grid Shell;
        public required UIElement Conversation;
        public required RowDefinition SidebarRow;
        public required Button Members;
        public required Panel Actions;
        public required StackPanel Panel;
        public readonly Guid ViewId=Guid.NewGuid();
        public readonly StackPanel Active=new(){Margin=new(16,0,0,8)},
            Elsewhere=new(){Margin=new(16,0,0,8)};
        public readonly Button MoreActive=ChatButton("More Active"),
            MoreElsewhere=ChatButton("More Elsewhere");
        public readonly TextBlock Status=RoomText("");
        /// <summary>
        /// Polls on a 12-second interval once it is started.
        /// </summary>
        public readonly DispatcherTimer Timer=new(){Interval=TimeSpan.FromSeconds(12)};
        public readonly Dictionary<Guid,RoomParticipant> ActivePeople=new(),
            ElsewherePeople=new();
        /// <summary>
        /// Both lists start at page 1; the offsets stay null until set.
        /// </summary>
        public int ActivePages=1,ElsewherePages=1;
        public CancellationTokenSource? PulseCancellation,ReadCancellation,WatchCancellation;
        public long Revision,ParticipantRevision;
        public int? ActiveOffset,ElsewhereOffset;
        public DateTime LastParticipantsRefreshUtc;
        public bool Closed,Loading,Showing;
    }

    private sealed partial class SafetyManagementPanel
    {
        /// <summary>
        /// 32 * 1024 gives 32768, the section size constant.
        /// </summary>
        private const int SectionSize=32*1024;
        private readonly MainWindow owner;
        private readonly bool guidance;
        private readonly StackPanel actions,editor,sections;
        private readonly ListBox rows,history;
        private readonly TextBox title,body,rationale,benign,note;
        private readonly ComboBox category;
        private readonly CheckBox enabled,archived;
        private readonly TextBlock status,section;
        private readonly Button nextPage,previousSection,nextSection,appendSection;
        private List<string> chunks=new();
        private int chunkIndex,epoch;
        private long next,auditNext,revision;
        private bool busy,dirty,filling,loaded;
        private Guid? id;
        private CancellationTokenSource? operation;
        internal readonly TabItem Tab;

        /// <summary>
        /// Both checks compare with == true, so a null account or missing flags leave this false;
        /// only an administrator or a moderator passes.
        /// </summary>
        private bool Allowed=>owner.account?.IsAdministrator==true||
            owner.account?.IsModerator==true;
        /// <summary>
        /// Builds an editor box with a length cap. The default height of 34 gives a single-line
        /// box, and any height above 40 also accepts Enter as a newline. Built-in undo is turned
        /// off.
        /// </summary>
        private static TextBox Input(int max,double height=34)
        {
            TextBox result=new()
            {
                MaxLength=max,
                Height=height,
                AcceptsReturn=height>40,
                TextWrapping=TextWrapping.Wrap,
                VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
                Margin=new(0,4,0,10),
                IsUndoEnabled=false
            };
            return result;
        }
        /// <summary>
        /// Makes a left-aligned button whose Click handler awaits the supplied task factory each
        /// time the button is clicked.
        /// </summary>
        private static Button Button(string text,Func<Task> click)
        {
            Button result=new(){Content=text,Margin=new(0,4,8,4),
                HorizontalAlignment=HorizontalAlignment.Left};
            result.Click+=async(_,_)=>await click();
            return result;
        }
        /// <summary>
        /// Adds a semibold label and then its input to the editor panel, in that order. It also
        /// sets the input's automation name to the same label text, so assistive technology reads
        /// the field by that name.
        /// </summary>
        private void Field(string label,UIElement input)
        {
            editor.Children.Add(new TextBlock{Text=label,
                FontWeight=FontWeights.SemiBold});
            AutomationProperties.SetName(input,label);
            editor.Children.Add(input);
        }
    }
}
