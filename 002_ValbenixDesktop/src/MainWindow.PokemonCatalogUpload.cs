/*
 * Backs the main window's message, invitation and Pokémon catalog actions: a modal edit dialog,
 * message deletion, signup links, friend invitations, single picture uploads and bulk CSV import.
 * Each async handler passes its work and its own name to Run. The imageFile field links the two
 * upload handlers: ChooseImage_Click sets it and AddPokemon_Click reads and then clears it.
 * Catalog changes go through api.Upload, and RefreshCollection(true) runs afterwards so the window
 * shows the new cards.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Returns the box's text only when Save sets DialogResult to true; Cancel or closing the
    /// window gives null.
    /// </summary>
    private string EditText(string initial)
    {
        Window dialog = ValbenixDialog.Create(this, "Edit Message", 450, 280, "EditText");
        dialog.ResizeMode = ResizeMode.NoResize;
        StackPanel panel = new() { Margin = new Thickness(18) };
        // AcceptsReturn allows line breaks, and MaxLength caps typed text at 180 characters.
        TextBox text = new() { Text = initial, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MaxLength = 180, Height = 100 };
        MessageMarkup.EnableComposer(text);
        panel.Children.Add(text);
        Button save = new() { Content = "Save Edit" };
        save.Click += (_, _) => dialog.DialogResult = true;
        Button cancel = new() { Content = "Cancel" };
        cancel.Click += (_, _) => dialog.DialogResult = false;
        panel.Children.Add(ValbenixDialog.Actions(save, cancel));
        dialog.Content = panel;
        return dialog.ShowDialog() == true ? text.Text : null;
    }

    private async void Delete_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        HistoryEntry message = ActionMessage(sender) ?? throw new InvalidOperationException("Select a message first.");
        // A cancelled send exists only locally, so it and its draft attachment are dropped without
        // any server call.
        if (message.SendCancelled)
        {
            local.Data.History.Remove(message);
            if (message.LocalAttachmentId is { } attachmentId) local.Attachments.RemoveDraft(attachmentId);
            await local.SaveAsync();
            RefreshHistory();
            Status("Saved draft discarded.");
        }
        else if (message.PendingSend)
        {
            await RequestSendCancellation(message);
        }
        else if (message.From != account.UserId)
        {
            // The message is archived locally first, and local data is removed only after the
            // server remove call returns.
            await ArchiveLocal(message);
            await api.Post($"api/history/messages/{message.Id}/remove", new { });
            local.Remove(message.Id);
            RefreshHistory();
            Status("Received message removed from your history on all your devices.");
        }
        else
        {
            // Own sent messages are not removed here; they are flagged DeletePending, saved, and a
            // poll runs right away.
            message.DeletePending = true;
            local.Save();
            RefreshHistory();
            await Poll(false);
            Status("Message deleted. Your friend's app removes its copy when it connects.");
        }
    }, nameof(Delete_Click));

    private async void CopySignupLink_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        SignupLink link = await api.Post<SignupLink>("api/invitations/signup-link", new { });
        SignupLinkText.Text = link.Url; SignupLinkText.Visibility = Visibility.Visible;
        Clipboard.SetText(link.Url);
        Status("Copied a private signup link.");
    }, nameof(CopySignupLink_Click));

    private async void Invite_Click(object sender, RoutedEventArgs e) =>
        await Run(SendFriendInvitation, nameof(Invite_Click));

    private void ChooseImage_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog d = new() { Filter = "Pokémon pictures|*.png;*.jpg;*.jpeg" };
        if (ValbenixDialog.ShowFileDialog(d, this, "pokemon-image-upload") == true)
        {
            imageFile = d.FileName;
            ImageFileLabel.Text = Path.GetFileName(imageFile);
        }
    }

    private async void AddPokemon_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        // After a successful add imageFile becomes empty and fails this check, so each new card
        // needs a newly chosen picture.
        if (!File.Exists(imageFile)) throw new InvalidOperationException("Choose a picture first.");
        PokemonCard card = await api.Upload(
            NewPokemonName.Text.Trim(),
            NewPokemonRegion.Text.Trim(),
            imageFile,
            NewPokemonGender.Text.Trim(),
            NewPokemonBall.SelectedItem as string ?? "Poké Ball");
        // The form is cleared only after the upload and refresh succeed, so a failure leaves the
        // inputs filled.
        await RefreshCollection(true);
        NewPokemonName.Clear();
        NewPokemonRegion.Clear();
        NewPokemonGender.Clear();
        imageFile = "";
        ImageFileLabel.Text = "No picture selected";
        Status($"{card.Name} added to the catalog for future unlocks.");
    }, nameof(AddPokemon_Click));

    private async void Import_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        OpenFileDialog dialog = new() { Filter = "Pokémon CSV|*.csv" };
        if (ValbenixDialog.ShowFileDialog(dialog, this, "pokemon-import") != true) return;
        using TextFieldParser parser = new(dialog.FileName);
        parser.TextFieldType = FieldType.Delimited;
        parser.SetDelimiters(",");
        parser.HasFieldsEnclosedInQuotes = true;
        string[] first = parser.ReadFields();
        // Accepts either header layout, compared case-insensitively; an empty file gives a null
        // first row and fails both checks.
        bool hasGender = first?.SequenceEqual(["Name", "Region", "Gender", "Image"], StringComparer.OrdinalIgnoreCase) == true;
        if (!hasGender && first?.SequenceEqual(["Name", "Region", "Image"], StringComparer.OrdinalIgnoreCase) != true)
            throw new InvalidOperationException("The CSV header must be Name,Region,Gender,Image (or Name,Region,Image).");
        // Fetched once and extended with each uploaded card, so repeated names later in the same
        // file are also skipped.
        List<PokemonCard> catalog = await api.Get<List<PokemonCard>>("api/pokemon/catalog");
        int count = 0;
        int skipped = 0;
        while (!parser.EndOfData)
        {
            string[] fields = parser.ReadFields();
            if (fields == null || fields.Length != (hasGender ? 4 : 3))
                throw new InvalidDataException($"Row {count + skipped + 2} needs Name,Region,Image. {count} Pokémon already imported.");
            if (catalog.Any(p => p.Name.Equals(fields[0].Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                skipped++;
                continue;
            }
            // Image paths are resolved against the CSV's folder; a rooted path in the field is
            // used as is by Path.Combine.
            string imagePath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(dialog.FileName)!, fields[hasGender ? 3 : 2]));
            try
            {
                // Without a Gender column the gender is an empty string, and every imported card
                // uses Poké Ball.
                catalog.Add(await api.Upload(fields[0].Trim(), fields[1].Trim(), imagePath, hasGender ? fields[2].Trim() : "", "Poké Ball"));
                Status($"Imported {++count} Pokémon…");
            }
            catch (Exception ex)
            {
                // Refreshing before rethrowing shows the cards already imported, and a rerun skips
                // them by name.
                await RefreshCollection(true);
                throw new InvalidOperationException($"Imported {count}; stopped at {fields[0]}: {Friendly(ex)}. Fix that row and import again; existing names are skipped.");
            }
        }
        await RefreshCollection(true);
        Status($"Imported {count} Pokémon; skipped {skipped} existing names.");
    }, nameof(Import_Click));
}
