/*
 * Shows post images in a gallery overlay and a circular profile-picture preview. Bytes come from
 * the profile's client and are decoded off the UI thread, and the result is shown only if the view
 * is still current afterwards. ShowPostImageAsync tags each navigation with a new gallery epoch so
 * that late results from earlier pages are dropped. AppendProfilePicture checks the photo status
 * both before and after the download. Both paths zero the downloaded bytes in their finally
 * blocks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Valbenix.Desktop;
public partial class MainWindow
{
    bool postGallerySaveOpen;
    async Task ShowPostImageAsync(PersonalPostView state, PersonalPost post, Grid overlay,StackPanel images, TextBlock count, Button previous, Button next,(Grid, Grid, StackPanel layout) layout,List<PersonalPostAttachment> entries, int index, bool reveal, int epoch, PostImageGallery gallery)
    {
        // Each call increments the gallery's epoch and keeps its own copy, so any later navigation
        // makes this call stale; every check after an await compares the two.
        var request=++gallery.navigationEpoch;
        // The previous image's discussion is closed before its layout is cleared, and the
        // reference is reset so it is never closed twice.
        state.CloseImageDiscussion?.Invoke();state.CloseImageDiscussion=null;layout.layout.Children.Clear();
        // For example, index 0 of 3 entries disables Previous, enables Next and shows "1 / 3".
        images.Children.Clear();previous.IsEnabled=index>0;next.IsEnabled=index<entries.Count-1;count.Text=$"{index+1} / {entries.Count}";
        var attachment=entries[index];
        var bytes=Array.Empty<byte>();BitmapImage? bitmap=null;
        // A failure replaces the content with an error message only if this request is still the
        // current one for the same overlay.
        try
        {
            images.Children.Add(AdminText("Loading picture…"));
            bytes=await state.Profile.Client.PostBytes($"api/posts/{post.Id}/images/{attachment.Id}/open",new PersonalPostImageOpen(post.Revision,post.ImageVisibility,reveal,false),state.Profile.Cancellation.Token);
            bitmap=await Task.Run(()=>ProfileBitmap(bytes));
            // The check is repeated after PostImageStillCurrent because that call also awaits, and
            // the user may navigate or close the overlay meanwhile.
            if(request!=gallery.navigationEpoch||state.PostImageOverlay!=overlay)return;
            // If the post no longer passes the current-image check, the whole gallery closes
            // instead of only skipping this image.
            if(!await PostImageStillCurrent(state,post,reveal,epoch)){ClosePostImageGallery(state);return;}
            if(request!=gallery.navigationEpoch||state.PostImageOverlay!=overlay)return;
            images.Children.Clear();
            // The height leaves 250 pixels of window space but never drops below 180; an 800-high
            // window gives 550, and a 300-high window gives 180.
            images.Children.Add(new Image{Source=bitmap,Stretch=System.Windows.Media.Stretch.Uniform,MaxHeight=Math.Max(180,state.Profile.Window.ActualHeight-250),Margin=new(4)});
            if(!string.IsNullOrWhiteSpace(attachment.Caption))images.Children.Add(AdminText(attachment.Caption!));
            // The discussion gets the same liveness test, so it stops applying once another image
            // or overlay takes over.
            state.CloseImageDiscussion=MountImageDiscussion(state,post,attachment.Id,layout.layout,()=>request==gallery.navigationEpoch&&state.PostImageOverlay==overlay,reveal);
            // Downloads also require the personal view and the image epoch to be unchanged.
            ImageDownloadControls(images,state.Profile.Client,$"api/posts/{post.Id}/images/{attachment.Id}/download-consent",
                ()=>state.Profile.Client.PostBytes($"api/posts/{post.Id}/images/{attachment.Id}/download",new PersonalPostImageOpen(post.Revision,post.ImageVisibility,reveal,false),state.Profile.Cancellation.Token),
                ()=>PersonalCurrent(state)&&state.ImageEpoch==epoch&&request==gallery.navigationEpoch&&state.PostImageOverlay==overlay,true);
            bitmap=null;
        }
        catch(Exception exception){if(request==gallery.navigationEpoch&&state.PostImageOverlay==overlay){images.Children.Clear();images.Children.Add(AdminText(Friendly(exception)));}}
        finally{CryptographicOperations.ZeroMemory(bytes);}
    }
    /// <summary>
    /// A null label falls back to "Download".
    /// </summary>
    static Button DownloadButton(string? label,string? toolTip,bool enabled){var button=ChatButton(label??"Download");button.ToolTip=toolTip;button.IsEnabled=enabled;return button;}
    async Task AppendProfilePicture(PersonalPostView state,PersonalPost post,Panel panel,int epoch){
        var note=AdminText("Checking picture…");note.FontSize=13;panel.Children.Add(note);
        // The ellipse's centre and radius of 105 match the 210-pixel square, so the image is
        // cropped to a circle.
        var picture=new Image{Width=210,Height=210,Stretch=System.Windows.Media.Stretch.UniformToFill,Margin=new(0,12,0,8),IsHitTestVisible=false,Clip=new EllipseGeometry(new(105,105),105,105)};panel.Children.Add(picture);
        // This button stays disabled until a picture has actually been displayed.
        var open=DownloadButton(null,null,false);open.Content="Open Larger";open.IsEnabled=false;panel.Children.Add(open);
        open.Click+=async(_,_)=>await OpenProfilePostPhoto(state,post,false);
        // It is called here only with reveal false; a one-time reveal instead goes through
        // OpenProfilePostPhoto.
        async Task LoadPicture(bool reveal){
            var bytes=Array.Empty<byte>();BitmapImage? bitmap=null;
            try{
                var status=await state.Profile.Client.Get<ProfilePhotoStatus>($"api/posts/{post.Id}/profile-photo/status",state.Profile.Cancellation.Token);
                if(!PersonalCurrent(state)||epoch!=state.ImageEpoch)return;
                // A revision differing from the post's means the photo was replaced or removed
                // after the post was loaded.
                if(status.Revision!=post.ProfilePhotoRevision||!status.HasPhoto)
                {note.Text="This profile picture is no longer available.";return;}
                // A hidden picture offers a review button only when the status allows revealing
                // it.
                if(!status.Visible&&!reveal)
                {
                    note.Text="This profile picture is hidden by your image preferences.";
                    if(!status.CanReveal)return;
                    var review=ChatButton("Review Picture");panel.Children.Add(review);
                    review.Click+=(_,_)=>{
                        review.IsEnabled=false;
                        StackPanel prompt=new();
                        prompt.Children.Add(AdminText("Show this profile picture once? Your settings will stay the same."));
                        var show=ChatButton("Show Once");var keepHidden=ChatButton("Keep Hidden");
                        prompt.Children.Add(ValbenixDialog.Actions(show,keepHidden));
                        panel.Children.Add(prompt);
                        keepHidden.Click+=(_,_)=>{panel.Children.Remove(prompt);review.IsEnabled=true;};
                        // Show Once opens the larger view with reveal set, leaving preferences
                        // unchanged, and re-enables the review button after that returns.
                        show.Click+=async(_,_)=>{panel.Children.Remove(prompt);await OpenProfilePostPhoto(state,post,true);review.IsEnabled=true;};
                    };
                    return;
                }
                bytes=await state.Profile.Client.GetBytes($"api/posts/{post.Id}/profile-photo?revision={post.ProfilePhotoRevision}",state.Profile.Cancellation.Token);
                bitmap=await Task.Run(()=>ProfileBitmap(bytes));
                // The status is fetched again after downloading, so a picture replaced or hidden
                // meanwhile is not shown; with reveal, CanReveal must hold instead of Visible.
                var current=await state.Profile.Client.Get<ProfilePhotoStatus>($"api/posts/{post.Id}/profile-photo/status",state.Profile.Cancellation.Token);
                if(!PersonalCurrent(state)||epoch!=state.ImageEpoch||current.Revision!=post.ProfilePhotoRevision||!(reveal?current.CanReveal:current.Visible))return;
                picture.Source=bitmap;open.IsEnabled=true;note.Text="";bitmap=null;
            }
            catch{if(PersonalCurrent(state)&&epoch==state.ImageEpoch)note.Text="Profile picture unavailable.";}
            finally{CryptographicOperations.ZeroMemory(bytes);}
        }
        await LoadPicture(false);
    }
}
