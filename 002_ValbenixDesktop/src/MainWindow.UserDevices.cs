/*
 * The window lists the people the user has blocked, shows the user's open and closed sign-in
 * sessions with rename, sign-out and revoke-and-block actions, registers the local history vault
 * for support recovery, and pages through an audit of recovery access. Every async path captures
 * the current account and ApiClient before its first await and checks them again afterwards, so a
 * response that arrives after a sign-out or account switch is dropped. The two session and
 * blocked-people loaders also compare a generation counter, so that only the newest request may
 * update the UI. One recovery registration task is kept at a time, together with its cancellation
 * source and owning store; it is started, observed for failure, and reused or restarted on demand.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Valbenix.Desktop;

public partial class MainWindow : Window {
	/// <summary>
	/// With append false this fetches offset 0 and replaces the list; with append true it fetches
	/// from the Next value of the previous page and adds rows below the existing ones, 30 per
	/// request.
	/// </summary>
	async Task LoadBlockedPeople(bool append) {
		Account? owner = account;
		ApiClient? client = api;
		if (owner is null || client is null || blockedPeopleLoading) return;
		// Anything that increments blockedPeopleGeneration while this request is in flight makes
		// its result stale, and the checks after the await then ignore it.
		int generation = ++blockedPeopleGeneration;
		blockedPeopleLoading = true;
		blockedPeopleMore.IsEnabled = false;
		blockedPeopleStatus.Text = append ? "Loading more blocked people…" : "Loading blocked people…";
		try {
			var page = await client.Get<BlockedPeoplePage>("api/blocks?offset=" + (append ? blockedPeopleNext : 0) + "&limit=30");
			// Drops the page if the signed-in user or client changed, or if a newer load started,
			// so rows from another account never appear.
			if (account?.UserId != owner.UserId || api != client || generation != blockedPeopleGeneration) return;
			if (!append) blockedPeopleList.Children.Clear();
			foreach (var item in page.Items) {
				// Each listed person is recorded in ownBlockChoices as blocked before their card
				// is built.
				ownBlockChoices[item.UserId] = true;
				var row = new StackPanel();
				row.Children.Add(AdminText(item.DisplayName + " (@" + item.Username + ")", true));
				row.Children.Add(AdminText("Blocked " + item.ChangedAtUtc.ToLocalTime().ToString("g"), false));
				row.Children.Add(UserBlockButton(item.UserId, item.DisplayName));
				// The card's Tag holds the blocked user's id.
				var card = AdminCard(row); card.Tag = item.UserId;
				blockedPeopleList.Children.Add(card);
			}
			blockedPeopleNext = page.Next;
			blockedPeopleMore.Visibility = page.HasMore ? Visibility.Visible : Visibility.Collapsed;
			// The count comes from the list's children, so it includes earlier appended pages: 30
			// rows and then 12 more reads "Showing 42 blocked people."
			blockedPeopleStatus.Text = blockedPeopleList.Children.Count == 0 ? "You have not blocked anyone." : "Showing " + blockedPeopleList.Children.Count + " blocked people.";
		} catch (Exception ex) {
			if (account?.UserId == owner.UserId && api == client && generation == blockedPeopleGeneration)
				blockedPeopleStatus.Text = Friendly(ex);
		} finally {
			// Only the current generation clears the loading flag and re-enables the button,
			// because a newer load that started since then owns that state.
			if (generation == blockedPeopleGeneration) {
				blockedPeopleLoading = false;
				blockedPeopleMore.IsEnabled = true;
			}
		}
	}

	/// <summary>
	/// Builds the Sessions expander into the account section and attaches the click handlers to
	/// long-lived fields, so running it twice would attach duplicate handlers.
	/// </summary>
	private void InitializeUserDevicesUI() {
		var content = new StackPanel { MaxWidth = 680, HorizontalAlignment = HorizontalAlignment.Left };
		content.Children.Add(ScreenHelp.Heading("Sessions", "Review open and closed sign-ins. New devices or network addresses trigger an email alert. Revoke And Block stops the recorded device and IP address from signing into your account; other accounts are unaffected. IP addresses can be shared, and client descriptions are not proof of identity. This does not erase already downloaded content.", 16));
		var buttons = new WrapPanel();
		buttons.Children.Add(userDevicesRefresh);
		buttons.Children.Add(userDevicesOthers);
		content.Children.Add(buttons);
		// A polite live setting lets screen readers announce status changes without interrupting.
		AutomationProperties.SetLiveSetting(userDevicesStatus, AutomationLiveSetting.Polite);
		content.Children.Add(userDevicesStatus);
		content.Children.Add(userDevicesList);
		var section = new Expander { Header = "Sessions", Content = content, Margin = new Thickness(0, 20, 0, 0) };
		SetupAccountSection.Children.Add(section);
		// The device list reloads each time the section is expanded, not only the first time.
		section.Expanded += async (_, _) => await LoadUserDevices();
		userDevicesRefresh.Click += async (_, _) => await LoadUserDevices();
		// The confirmation is inserted at the top of the device list, and the owner and client are
		// captured here so the confirm handler can abort if the sign-in has changed meanwhile.
		userDevicesOthers.Click += (_, _) => {
			if (account is null || api is null || userDevicesLoading) return;
			Account owner = account;
			ApiClient client = api;
			var confirm = new StackPanel();
			confirm.Children.Add(AdminText("Sign out every other device? This device will stay signed in.", false));
			var cancel = new Button { Content = "Cancel" }; var yes = new Button { Content = "Sign Out Other Devices" };
			// Disabling the button while the confirmation is shown stops a second confirmation
			// from being stacked on top.
			confirm.Children.Add(ValbenixDialog.Actions(yes, cancel)); userDevicesList.Children.Insert(0, confirm); userDevicesOthers.IsEnabled = false;
			cancel.Click += (_, _) => { userDevicesList.Children.Remove(confirm); userDevicesOthers.IsEnabled = true; };
			yes.Click += async (_, _) => {
				// Ignores the click if a different account or client is now active.
				if (account?.UserId != owner.UserId || api != client) return;
				yes.IsEnabled = cancel.IsEnabled = false;
				try {
					await client.Post("api/account/devices/sign-out-others", new { });
					if (account?.UserId != owner.UserId || api != client) return;
					// The success text is set after the reload because LoadUserDevices writes its
					// own count message, which would otherwise replace it.
					await LoadUserDevices(); userDevicesStatus.Text = "Other devices have been signed out.";
				} catch (Exception ex) {
					// Buttons are re-enabled only on failure so the user can retry; on success the
					// list reload replaces the confirmation.
					if (account?.UserId == owner.UserId && api == client) { userDevicesStatus.Text = Friendly(ex); yes.IsEnabled = cancel.IsEnabled = true; }
				}
			};
		};
	}

	/// <summary>
	/// Incrementing the generation makes any in-flight device load stale; the loading flag is
	/// cleared here because that stale load's finally block will skip it.
	/// </summary>
	private void ResetUserDevicesUI() {
		userDevicesGeneration++;
		userDevicesLoading = false;
		userDevicesList.Children.Clear();
		userDevicesStatus.Text = "";
		userDevicesRefresh.IsEnabled = userDevicesOthers.IsEnabled = true;
	}

	/// <summary>
	/// Each call rebuilds the whole list, with an "Open Sessions" heading and the open devices
	/// first, then a "Closed Sessions" heading and the closed devices.
	/// </summary>
	async Task LoadUserDevices() {
		Account? owner = account;
		ApiClient? client = api;
		if (owner is null || client is null || userDevicesLoading) return;
		int generation = ++userDevicesGeneration;
		userDevicesLoading = true;
		userDevicesRefresh.IsEnabled = userDevicesOthers.IsEnabled = false;
		userDevicesStatus.Text = "Loading signed-in devices…";
		try {
			var page = await client.Get<UserSessionDevices>("api/account/devices");
			if (account?.UserId != owner.UserId || api != client || generation != userDevicesGeneration) return;
			userDevicesList.Children.Clear();
			userDevicesList.Children.Add(AdminText("Open Sessions", true));
			foreach (var device in page.Items) userDevicesList.Children.Add(UserDeviceCard(device, owner, client));
			userDevicesList.Children.Add(AdminText("Closed Sessions", true));
			// ClosedItems may be null, and an empty list is substituted so the loop simply adds
			// nothing.
			foreach (var device in page.ClosedItems ?? new()) userDevicesList.Children.Add(UserDeviceCard(device, owner, client));
			if (page.ClosedItems is null || page.ClosedItems.Count == 0) userDevicesList.Children.Add(AdminText("No closed sessions.", false));
			// HasMore shows the fixed 100-device message; otherwise zero items gives "No active
			// devices.", one gives "1 signed-in device." and three gives "3 signed-in devices."
			userDevicesStatus.Text = page.HasMore ? "Showing 100 devices. Sign out devices you no longer use, or sign out all other devices." : page.Items.Count == 0 ? "No active devices." : $"{page.Items.Count} signed-in device{(page.Items.Count == 1 ? "" : "s")}.";
		} catch (Exception ex) {
			if (account?.UserId == owner.UserId && api == client && generation == userDevicesGeneration) userDevicesStatus.Text = Friendly(ex);
		} finally {
			// Same rule as the blocked-people loader: only the newest generation releases the
			// loading flag and buttons.
			if (generation == userDevicesGeneration) { userDevicesLoading = false; userDevicesRefresh.IsEnabled = userDevicesOthers.IsEnabled = true; }
		}
	}

	/// <summary>
	/// The owner and client passed in are the ones captured by the loader, and every handler on the
	/// card compares them with the current state before it acts.
	/// </summary>
	private Border UserDeviceCard(UserSessionDevice device, Account owner, ApiClient client) {
		var panel = new StackPanel();
		// This heading must stay at panel.Children[0], because the rename handler casts that child
		// to TextBlock to update it.
		panel.Children.Add(AdminText(device.Name + (device.IsCurrent ? " · This Device" : ""), true));
		// A null LastActiveAtUtc shows a fallback text, and the extra sign-ins line appears only
		// when ActiveSessions is 2 or more.
		panel.Children.Add(AdminText("Signed in: " + device.SignedInAtUtc.ToLocalTime().ToString("g") + "\nLast active: " + (device.LastActiveAtUtc?.ToLocalTime().ToString("g") ?? "Not recorded for this older sign-in") + (device.ActiveSessions > 1 ? $"\n{device.ActiveSessions} active sign-ins on this device" : ""), false));
		if (device.ClosedAtUtc is DateTime closed) panel.Children.Add(AdminText((device.CloseReason ?? "Closed") + ": " + closed.ToLocalTime().ToString("g"), false));
		panel.Children.Add(AdminText("IP Address: " + (device.IpAddress ?? "Not recorded") + "\nApp Version: " + (device.ClientVersion ?? "Not recorded") + (device.Platform is null ? "" : "\nPlatform: " + device.Platform) + (device.UserAgent is null ? "" : "\nDevice Description: " + device.UserAgent), false));
		if (device.VersionHistory is { Count: > 0 } changes) {
			var versions = new StackPanel();
			versions.Children.Add(AdminText("Client-reported running versions; separate app instances may differ.", false));
			foreach (var change in changes) versions.Children.Add(AdminText(change.ObservedAtUtc.ToLocalTime().ToString("g") + " · " + (change.PreviousVersion ?? "Previously unknown") + " → " + change.Version, false));
			panel.Children.Add(new Expander { Header = "Reported Running Versions", Content = versions });
		}
		if (device.AccessBlocked) panel.Children.Add(AdminText("Blocked For Your Account", true));
		// Device names are limited to 64 characters in the box.
		var name = new TextBox { Text = device.Name, MaxLength = 64, MinWidth = 180, MaxWidth = 360, HorizontalAlignment = HorizontalAlignment.Left };
		AutomationProperties.SetName(name, "Private name for " + device.Name);
		panel.Children.Add(name);
		var feedback = AdminText("", false); AutomationProperties.SetLiveSetting(feedback, AutomationLiveSetting.Polite);
		var controls = new WrapPanel();
		var rename = new Button { Content = "Save Name" }; var sign = new Button { Content = device.IsCurrent ? "Sign Out This Device" : "Sign Out Device" };
		// Closed sessions get no rename or sign-out button and their name box is hidden; the
		// handlers below are still attached but cannot be reached.
		if (device.ClosedAtUtc is null) {
			controls.Children.Add(rename); controls.Children.Add(sign);
		} else {
			name.Visibility = Visibility.Collapsed;
		}
		// The block action is offered only when the server allows blocking and the device is not
		// already blocked.
		if (device.CanBlock && !device.AccessBlocked) {
			var block = new Button { Content = "Revoke And Block Access" };
			controls.Children.Add(block);
			block.Click += (_, _) => {
				if (account?.UserId != owner.UserId || api != client) return;
				var confirm = new StackPanel();
				confirm.Children.Add(AdminText("Block this device and its recorded IP address from your account? Other devices using that network may also be signed out. Other accounts are unaffected.", false));
				var cancel = new Button { Content = "Cancel" }; var yes = new Button { Content = "Revoke And Block" };
				confirm.Children.Add(ValbenixDialog.Actions(yes, cancel));
				panel.Children.Add(confirm);
				// The block button stays disabled while its confirmation is open, so only one
				// confirmation can be added.
				block.IsEnabled = false;
				cancel.Click += (_, _) => { panel.Children.Remove(confirm); block.IsEnabled = true; };
				yes.Click += async (_, _) => {
					Button yesButton = yes, cancelButton = cancel; yesButton.IsEnabled = cancelButton.IsEnabled = false;
					try {
						// Local data is saved first because the block may revoke this PC's own
						// session, after which SignedOut runs.
						if (local is not null) await local.SaveAsync();
						UserSessionRevokeResult result = await client.Post<UserSessionRevokeResult>($"api/account/devices/{device.SessionId}/block", new UserSessionBlock(true, true));
						if (account?.UserId != owner.UserId || api != client) return;
						// When the server reports that this device's session was revoked, the
						// window signs out instead of reloading a list it can no longer fetch.
						if (result.CurrentSessionRevoked) {
							SignedOut(); Status("Access blocked. This device was signed out too.");
						} else {
							await LoadUserDevices();
						}
					} catch (Exception ex) {
						if (account?.UserId == owner.UserId && api == client) { feedback.Text = Friendly(ex); yesButton.IsEnabled = cancelButton.IsEnabled = true; }
					}
				};
			};
		}
		panel.Children.Add(controls); panel.Children.Add(feedback);
		// Renames only the private label; after success the card heading is updated in place
		// rather than reloading the list.
		rename.Click += async (_, _) => {
			if (account?.UserId != owner.UserId || api != client) return;
			string value = name.Text.Trim();
			// Names that are empty or only whitespace are rejected locally, and focus returns to
			// the box.
			if (value.Length == 0) { feedback.Text = "Enter a device name."; name.Focus(); return; }
			rename.IsEnabled = false;
			try {
				await client.Put($"api/account/devices/{device.SessionId}/name", new UserSessionName(value));
				// A result for an account that is no longer signed in is not applied to the card.
				if (account?.UserId != owner.UserId || api != client) return;
				((TextBlock)panel.Children[0]).Text = value + (device.IsCurrent ? " · This Device" : "");
				feedback.Text = "Device name saved.";
			} catch (Exception ex) { if (account?.UserId == owner.UserId && api == client) feedback.Text = Friendly(ex); } finally { rename.IsEnabled = true; }
		};
		// The action buttons are hidden while the sign-out confirmation is open and are shown
		// again on Cancel.
		sign.Click += (_, _) => {
			controls.Visibility = Visibility.Collapsed;
			var confirm = new StackPanel(); confirm.Children.Add(AdminText("Sign out " + device.Name + "?", false));
			var cancel = new Button { Content = "Cancel" }; var yes = new Button { Content = "Sign Out" };
			confirm.Children.Add(ValbenixDialog.Actions(yes, cancel)); panel.Children.Add(confirm);
			cancel.Click += (_, _) => { panel.Children.Remove(confirm); controls.Visibility = Visibility.Visible; };
			yes.Click += async (_, _) => {
				yes.IsEnabled = cancel.IsEnabled = false;
				try {
					// Local data is saved only when the session being signed out is this device's
					// own.
					if (device.IsCurrent && local is not null) await local.SaveAsync();
					UserSessionRevokeResult result = await client.Post<UserSessionRevokeResult>($"api/account/devices/{device.SessionId}/sign-out", new { });
					if (account?.UserId != owner.UserId || api != client) return;
					// Signing out the current session clears the window's signed-in state; any
					// other session just triggers a list reload.
					if (result.CurrentSessionRevoked) { SignedOut(); Status("This device is signed out. Your drafts remain saved on this PC."); }
					else await LoadUserDevices();
				} catch (Exception ex) { if (account?.UserId == owner.UserId && api == client) { feedback.Text = Friendly(ex); yes.IsEnabled = cancel.IsEnabled = true; } }
			};
		};
		return AdminCard(panel);
	}
	/// <summary>
	/// Cancels and disposes any pending registration and forgets its task and store; the observer
	/// then sees OperationCanceledException and reports nothing.
	/// </summary>
	private void CancelVaultRecoveryRegistration() {
		vaultRecoveryCancellation?.Cancel();
		vaultRecoveryCancellation?.Dispose();
		vaultRecoveryCancellation = null;
		vaultRecoveryRegistration = null;
		vaultRecoveryOwner = null;
	}

	/// <summary>
	/// Always cancels the previous registration first, then returns without starting one when the
	/// store has no vault recovery or the client has no installation id, which leaves the
	/// registration null.
	/// </summary>
	private void BeginVaultRecoveryRegistration(Account owner, LocalStore store, ApiClient client) {
		CancelVaultRecoveryRegistration();
		if (!store.HasVaultRecovery || client.InstallationId is not Guid installation) return;
		var cancellation = new CancellationTokenSource();
		vaultRecoveryCancellation = cancellation;
		vaultRecoveryOwner = store;
		vaultRecoveryRegistration = RegisterVaultRecovery(owner, store, client, installation, cancellation.Token);
		// The registration is not awaited here; the observer catches its failures so none go
		// unobserved.
		ObserveVaultRecovery(vaultRecoveryRegistration, owner, store, client);
	}

	async Task ObserveVaultRecovery(Task registration, Account owner, LocalStore store, ApiClient client) {
		try {
			await registration;
		} catch (OperationCanceledException) {
		} catch {
			// The retry message is shown only if the same account, store and client are still
			// active.
			if (account == owner && local == store && api == client)
				Status("Your local history is encrypted. Support recovery could not be registered yet; it will retry when you sign in or attach history to support.");
		}
	}

	async Task RegisterVaultRecovery(Account owner, LocalStore store, ApiClient client, Guid installation, CancellationToken cancellation) {
		var key = await client.Get<VaultRecoveryPublicKey>("api/vaults/recovery-key", cancellation);
		// A changed sign-in is reported as cancellation, so the observer stays silent instead of
		// showing the failure message.
		if (account != owner || local != store || api != client) throw new OperationCanceledException(cancellation);
		// Without a vault id there is nothing to register, and this failure is reported to the
		// user.
		if (store.VaultId is not Guid vault) throw new InvalidOperationException("Local history recovery is not available for this account yet.");
		var registration = store.CreateRecoveryRegistration(key, installation);
		await client.Post($"api/vaults/{vault}/recovery", registration, cancellation);
	}

	/// <summary>
	/// Reuses a registration for the same store that is running or has succeeded, and starts a new
	/// one when none exists or the last attempt faulted or was canceled; an earlier network failure
	/// therefore triggers a fresh attempt.
	/// </summary>
	async Task EnsureVaultRecoveryForSupport(Account owner, LocalStore store, ApiClient client, CancellationToken cancellation) {
		if (vaultRecoveryOwner != store || vaultRecoveryRegistration is null || vaultRecoveryRegistration.IsFaulted || vaultRecoveryRegistration.IsCanceled)
			BeginVaultRecoveryRegistration(owner, store, client);
		Task? registration = vaultRecoveryRegistration;
		// The registration is still null when Begin returned early because recovery or the
		// installation id is unavailable.
		if (registration is null) throw new InvalidOperationException("Local history recovery is not available for this account yet.");
		// WaitAsync lets the caller's token stop the wait without cancelling the shared
		// registration itself.
		await registration.WaitAsync(cancellation);
		if (account != owner || local != store || api != client) throw new OperationCanceledException(cancellation);
	}

	/// <summary>
	/// Adds the recovery access audit as an expander; the More button loads the next page.
	/// </summary>
	private void InitializeVaultRecoveryAudit(StackPanel content) {
		var panel = new StackPanel();
		panel.Children.Add(vaultRecoveryAuditRows);
		panel.Children.Add(vaultRecoveryAuditMore);
		content.Children.Add(new Expander { Header = "Local History Recovery Access", Content = panel, Margin = new Thickness(0, 8, 0, 8) });
		vaultRecoveryAuditMore.Click += async (_, _) => await LoadVaultRecoveryAudit(false);
	}

	/// <summary>
	/// Resets the paging cursor to 0 and hides More; this does not stop a load that is already in
	/// flight.
	/// </summary>
	private void ResetVaultRecoveryAudit() {
		vaultRecoveryAuditBefore = 0;
		vaultRecoveryAuditLoading = false;
		vaultRecoveryAuditRows.Children.Clear();
		vaultRecoveryAuditMore.Visibility = Visibility.Collapsed;
	}

	/// <summary>
	/// With reset true the request uses before=0 and clears the rows; otherwise it continues from
	/// the stored cursor, 50 entries per page.
	/// </summary>
	async Task LoadVaultRecoveryAudit(bool reset) {
		Account? user = account;
		ApiClient? client = api;
		if (user is null || client is null || vaultRecoveryAuditLoading) return;
		vaultRecoveryAuditLoading = true;
		vaultRecoveryAuditMore.IsEnabled = false;
		try {
			var page = await client.Get<AdminPage<VaultRecoveryAuditEntry>>($"api/auditor/vault-recovery?before={(reset ? 0 : vaultRecoveryAuditBefore)}&limit=50");
			if (account?.UserId != user.UserId || api != client) return;
			if (reset) vaultRecoveryAuditRows.Children.Clear();
			foreach (var entry in page.Items) {
				var row = new StackPanel();
				row.Children.Add(AdminText($"{entry.AtUtc.ToLocalTime():g} · @{entry.ActorUsername} opened @{entry.OwnerUsername}'s local history", true));
				row.Children.Add(AdminText($"Actor: {entry.ActorDisplayName} · Owner: {entry.OwnerDisplayName}\nSupport Ticket: {entry.TicketId}\nReason: {entry.Reason}", false));
				vaultRecoveryAuditRows.Children.Add(AdminCard(row));
			}
			// The empty message appears only when the list has no rows at all, including after a
			// reset with no entries.
			if (vaultRecoveryAuditRows.Children.Count == 0) vaultRecoveryAuditRows.Children.Add(AdminText("No local history recovery access has been recorded.", false));
			// The page's Next becomes the cursor for the following More request.
			vaultRecoveryAuditBefore = page.Next;
			vaultRecoveryAuditMore.Visibility = page.HasMore ? Visibility.Visible : Visibility.Collapsed;
		} catch (Exception ex) {
			if (account?.UserId == user.UserId && api == client) vaultRecoveryAuditRows.Children.Add(AdminText(Friendly(ex), false));
		} finally {
			// Unlike the generation-based loaders, this always releases the loading flag and the
			// More button.
			vaultRecoveryAuditLoading = false;
			vaultRecoveryAuditMore.IsEnabled = true;
		}
	}
}
