/*
 * Nested helper classes that hold the state and event handlers for MainWindow's mutual-consent
 * review dialog and its content-preferences editor, plus a history-row matcher and a staleness
 * check for contribution activity. The dialog helpers capture the account and API client (the
 * editor also the local store) when they are created. Before and after each await they compare
 * these with MainWindow's current ones, and they drop the result when the session has changed.
 * Render must run before the checkbox and accept handlers, because those read the agreement it
 * stores in shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    private sealed partial class ContentAgreementReview
    {
        public MainWindow main;

        /// <summary>
        /// Account captured when the dialog opened; each async step compares its UserId with
        /// main.account to detect a sign-out or account switch.
        /// </summary>
        public Account owner;

        /// <summary>
        /// Compared by reference with main.api, so a replaced client makes pending results stale.
        /// </summary>
        public ApiClient client;

        public Friend friend;

        public Window dialog;

        public StackPanel panel;

        public ContentControl table;

        public TextBlock introduction;

        public TextBlock feedback;

        public CheckBox reviewed;

        public Button accept;

        public Button edit;

        public Button baseline;

        /// <summary>
        /// Agreement last passed to Render; the checkbox, accept and finally logic all read it.
        /// </summary>
        public ContentAgreement shown;

        /// <summary>
        /// Version last rendered; an empty value means nothing has been shown yet, so the first
        /// Render does not report a change.
        /// </summary>
        public string shownRevision = "";

        /// <summary>
        /// True while the acknowledgment post is in flight; it blocks a second submission and keeps
        /// the checkbox disabled.
        /// </summary>
        public bool submitting;

        internal void Render(ContentAgreement agreement)
        {
            shown = agreement;
            this.panel.Children.Remove(table);
            // Removing the table before inserting it means repeated renders never add it twice; it
            // goes first (index 0) for an adult talking to a teen and second otherwise.
            this.panel.Children.Insert(!agreement.AdultTalkingToTeen ? 1 : 0, table);
            introduction.Text = (!agreement.AdultTalkingToTeen ? "Your default choices are already in place. Review what you both allow; you do not need to change anything to chat." : "This person is under 18. Keep this conversation age-appropriate. Do not send sexual content or proposals, request private images, pressure them to keep secrets, arrange unsafe meetings, or encourage them to leave home. Teen safety restrictions always apply.");
            // A new version clears the checkbox so an earlier tick never counts as consent to
            // changed choices.
            if (agreement.Version != shownRevision)
            {
                if (shownRevision.Length > 0) feedback.Text = "Your shared choices changed. Review the current choices before agreeing.";
                shownRevision = agreement.Version;
                reviewed.IsChecked = false;
            }
            bool needsAgreement = agreement.RequiresAgreement || agreement.AdultTalkingToTeen;
            // Example: RequiresAgreement false and AdultTalkingToTeen true give needsAgreement
            // true, and with AgeSetupRequired false canAgree is true; if age setup is required,
            // the checkbox and button are hidden.
            bool canAgree = needsAgreement && !agreement.AgeSetupRequired;
            reviewed.Content = new TextBlock { Text = agreement.AdultTalkingToTeen ? "I understand that this person is under 18, and I will keep our conversation safe and age-appropriate." : "I have reviewed our mutual choices and agree to respect these boundaries.", TextWrapping = TextWrapping.Wrap };
            edit.Visibility = baseline.Visibility = agreement.AdultTalkingToTeen ? Visibility.Collapsed : Visibility.Visible;
            reviewed.Visibility = accept.Visibility = canAgree ? Visibility.Visible : Visibility.Collapsed;
            reviewed.IsEnabled = canAgree && !agreement.YouAcknowledged && !submitting;
            // Accept needs both an enabled checkbox and a tick.
            accept.IsEnabled = reviewed.IsEnabled && reviewed.IsChecked == true;
            table.Content = agreement.AdultTalkingToTeen ? AdminText(AgreementStatusText(agreement), true) : main.BuildMutualConsentReviewBody(agreement);
        }

        internal void Reviewed_Checked(object sender, RoutedEventArgs e)
        {
            // Recomputes the agreement condition from shown instead of reading reviewed.IsEnabled.
            accept.IsEnabled = (shown.RequiresAgreement || shown.AdultTalkingToTeen) && !shown.AgeSetupRequired && !shown.YouAcknowledged && !this.submitting;
        }

        internal void Reviewed_Unchecked(object sender, RoutedEventArgs e)
        {
            accept.IsEnabled = false;
        }

        internal async void Accept_Click(object sender, RoutedEventArgs e)
        {
            // Snapshot taken before the await, so the version acknowledged is the one the user
            // reviewed even if shown changes meanwhile.
            ContentAgreement agreement = shown;
            // Ignores clicks without a tick, after acknowledgment, during a submission, or when
            // the session no longer matches the one captured.
            if (reviewed.IsChecked != true || shown.YouAcknowledged || this.submitting || this.main.account?.UserId != owner.UserId || this.main.api != client) return;
            this.submitting = true;
            accept.IsEnabled = false;
            reviewed.IsEnabled = false;
            feedback.Text = "Saving your agreement…";
            try
            {
                // Sends the reviewed version so the acknowledgment is tied to those exact choices.
                ContentAgreement acknowledged = await client.Post<ContentAgreement>($"api/content/friends/{friend.UserId}/agreement/acknowledge", new ContentAgreementAcknowledgment(agreement.Version));
                // Drops the reply if the account, client or selected friend changed during the
                // request.
                if (this.main.account?.UserId != owner.UserId || this.main.api != client || (this.main.FriendsList.SelectedItem as Friend)?.UserId != friend.UserId) return;
                // Updates MainWindow's shared agreement state and consent gate before re-rendering
                // this dialog with the server's reply.
                this.main.contentAgreementGeneration++;
                this.main.currentContentAgreement = acknowledged;
                this.main.contentAgreementSignature = "";
                this.main.ContentAgreementStatus.Text = AgreementStatusText(acknowledged);
                this.main.RefreshConversationConsentGate();
                Render(acknowledged);
                feedback.Text = "Your agreement was saved.";
                // History is synced and the conversation redrawn only when the acknowledged
                // agreement permits messaging.
                if (AgreementAllowsMessages(acknowledged))
                {
                    await this.main.SyncServerHistory();
                    this.main.RefreshConversation();
                }
                // The dialog closes only when the reply is for this friend and allows messages;
                // otherwise it stays open showing the saved notice.
                if (acknowledged.FriendId == friend.UserId && AgreementAllowsMessages(acknowledged))
                {
                    dialog.Close();
                    if (this.main.CurrentFriendAllowsMessages()) this.main.ConversationComposerPanel.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                }
            }
            catch (Exception ex)
            {
                // Errors are shown, and the agreement refreshed, only if the session is unchanged.
                if (this.main.account?.UserId == owner.UserId && this.main.api == client)
                {
                    feedback.Text = Friendly(ex);
                    await this.main.RefreshContentAgreement();
                }
            }
            finally
            {
                this.submitting = false;
                // Recomputed from shown, which after a successful Render is the acknowledged
                // agreement, so both controls stay disabled once YouAcknowledged is true.
                reviewed.IsEnabled = (shown.RequiresAgreement || shown.AdultTalkingToTeen) && !shown.AgeSetupRequired && !shown.YouAcknowledged;
                accept.IsEnabled = reviewed.IsEnabled && reviewed.IsChecked == true;
            }
        }

        internal void Baseline_Click(object sender, RoutedEventArgs e)
        {
            dialog.Close();
            this.main.NavigateToConsentDefaults();
        }

        /// <summary>
        /// Closes first; the agreement reopens only when the preferences editor reports a save and
        /// the session is unchanged.
        /// </summary>
        internal async void Edit_Click(object sender, RoutedEventArgs e)
        {
            dialog.Close();
            if (await this.main.OpenContentPreferences(friend, false)) { if (this.main.account?.UserId == owner.UserId && this.main.api == client) await this.main.OpenContentAgreement(); }
        }

        internal async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await this.main.RefreshContentAgreement();
        }

        internal void Close_Click(object sender, RoutedEventArgs e)
        {
            dialog.Close();
        }

        internal void Dialog_Closed(object? sender, EventArgs e)
        {
            // Clears the window references only if they still point to this dialog, so a newer
            // dialog's registration is not erased.
            if (this.main.contentAgreementWindow == dialog) { this.main.contentAgreementWindow = null; this.main.contentAgreementWindowFriend = null; this.main.renderContentAgreement = null; }
        }
    }

    private sealed class ContentPreferencesEditor
    {
        /// <summary>
        /// Visual row for each category id, used to show or hide dependent categories.
        /// </summary>
        public Dictionary<string, FrameworkElement> categoryRows;

        /// <summary>
        /// Category id to mode key ("inherit", "show", "ask", "block") to its radio button.
        /// </summary>
        public Dictionary<string, Dictionary<string, RadioButton>> selections;

        public ContentPreferences current;

        public Window dialog;

        public MainWindow main;

        public Account owner;

        public ApiClient client;

        public LocalStore cache;

        public TextBox phrases;

        public Friend? friend;

        public CheckBox strict;

        public CheckBox profanity;

        public Dictionary<string, RadioButton> basicModes;

        public Button save;

        public TextBlock error;

        public bool saved;

        /// <summary>
        /// A child row is visible only when every parent resolves to "show" or "ask"; "inherit"
        /// resolves to the saved mode, defaulting to "block". Example: parent on inherit and
        /// missing from current.Categories gives "block", so the child is hidden. No checked button
        /// gives a null key, which also hides it.
        /// </summary>
        internal void UpdateCategoryVisibility()
        {
            foreach (ContentCategory child in ContentPolicy.Categories.Where(category => category.Parents.Count > 0 && categoryRows.ContainsKey(category.Id)))
            {
                bool visible = child.Parents.All(parent =>
                {
                    var selected = selections[parent].FirstOrDefault(pair => pair.Value.IsChecked == true);
                    string mode = selected.Key == "inherit"
                        ? current.Categories.GetValueOrDefault(parent, "block")
                        : selected.Key;
                    return mode is "show" or "ask";
                });
                categoryRows[child.Id].Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        internal void Category_Checked(object sender, RoutedEventArgs e)
        {
            UpdateCategoryVisibility();
        }

        internal void Cancel_Click(object sender, RoutedEventArgs e)
        {
            dialog.Close();
        }

        internal async void Save_Click(object sender, RoutedEventArgs e)
        {
            // A changed account, client or store closes the editor without saving.
            if (this.main.account?.UserId != owner.UserId || this.main.api != client || this.main.local != cache) { dialog.Close(); return; }
            var modes = new Dictionary<string, string>();
            foreach ((string category, Dictionary<string, RadioButton> buttons) in selections)
            {
                string mode = buttons.FirstOrDefault(button => button.Value.IsChecked == true).Key;
                // "inherit" or no selection leaves the category out, so it keeps its default.
                if (mode is "show" or "ask" or "block") modes[category] = mode;
            }
            // One phrase per line, trimmed, blanks removed, duplicates removed ignoring case;
            // example: "Foo", "", " foo " yields just "Foo".
            var blockedPhrases = phrases.Text.Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Copy, so editing an override does not alter current.
            var overrides = current.FriendOverrides.ToDictionary(pair => pair.Key, pair => pair.Value);
            ContentPreferences preferences;
            // Global save; the basic mode falls back to "show" when no button is checked.
            if (friend is null) preferences = new ContentPreferences(modes, strict.IsChecked == true, blockedPhrases, overrides, current.Revision, profanity.IsChecked == true, true, basicModes.FirstOrDefault(pair => pair.Value.IsChecked == true).Key ?? "show");
            else
            {
                // Friend save replaces only that friend's override and keeps everything else from
                // current.
                overrides[friend.UserId] = new FriendContentPreferences(modes, false, blockedPhrases, strict.IsChecked == true);
                preferences = current with { FriendOverrides = overrides };
            }
            save.IsEnabled = false;
            error.Text = "Saving your receiving preferences…";
            // Flag is set before the post and cleared before RefreshContentPreferences so that
            // refresh is not treated as mid-save.
            this.main.contentPreferencesSaving = true;
            this.main.InvalidateContentPreferences();
            try
            {
                await client.Post("api/content/preferences", preferences);
                if (this.main.account?.UserId != owner.UserId || this.main.api != client || this.main.local != cache) { dialog.Close(); return; }
                this.main.contentPreferencesSaving = false;
                await this.main.RefreshContentPreferences();
                saved = true;
                // Clearing the cached agreement before refreshing forces the dialog state to come
                // from the server's updated choices.
                this.main.currentContentAgreement = null;
                await this.main.RefreshContentAgreement();
                this.main.Status("Your consents were saved. Review Mutual Consent with your friend if the shared choices changed.");
                dialog.Close();
            }
            catch (Exception ex)
            {
                if (this.main.account?.UserId == owner.UserId && this.main.api == client) error.Text = "Consents could not be confirmed. " + Friendly(ex);
            }
            finally
            {
                // The flag is cleared only for the same session, so it is not changed for a
                // different account's state.
                if (this.main.account?.UserId == owner.UserId && this.main.api == client && this.main.local == cache) this.main.contentPreferencesSaving = false;
                save.IsEnabled = true;
            }
        }
    }

    private sealed class HistoryRecordMatch
    {
        public HistoryRecord row;

        /// <summary>
        /// Predicate matching a history entry to the captured row by Id.
        /// </summary>
        internal bool MatchesRecord(HistoryEntry x)
        {
            return x.Id == this.row.Id;
        }
    }

    private sealed partial class ContributionActivityScope
    {
        public MainWindow main;

        public ApiClient? client;

        public Account user;

        /// <summary>
        /// Value of contributionActivityGeneration when this scope was created.
        /// </summary>
        public int generation;

        internal bool IsCurrent()
        {
            // True only for the same client reference, user id and session token, while the user
            // is still an administrator and no newer generation has started; any increment of
            // contributionActivityGeneration makes older scopes stale.
            return this.main.api == this.client && this.main.account?.UserId == this.user.UserId && this.main.account?.SessionToken == this.user.SessionToken && (this.main.account?.IsAdministrator ?? false) && this.main.contributionActivityGeneration == this.generation;
        }
    }
}
