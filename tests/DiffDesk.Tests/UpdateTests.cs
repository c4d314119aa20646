using DiffDesk.Core.Updates;

namespace DiffDesk.Tests;

public class UpdateTests
{
    private static readonly UpdateCheckResult Both = new() { Latest = "1.1.0", DownloadUrl = "https://dl.example/diffdesk", ReleaseNotesUrl = "https://dl.example/notes", Ratchet = true };

    /// <summary>A model with no choices kept yet.</summary>
    private static UpdateNoticeModel Fresh()
    {
        File.Delete(Path.Combine(TestFiles.Dir, "data", "updates.json"));
        return UpdateNoticeModel.ForProduct("1.0.0");
    }

    [Fact]
    public void A_newer_version_gives_its_notice_until_skipped()
    {
        var model = Fresh();
        var notice = model.NoticesFor(Both).Single(n => n.Kind == UpdateNoticeKind.NewVersion);
        Assert.Equal("https://dl.example/notes", notice.ReleaseNotesUrl);
        var link = Assert.Single(UpdateNoticeModel.LinksIn(notice.Text));
        Assert.Equal("https://dl.example/diffdesk", notice.Text.Substring(link.Start, link.Length));
        Assert.Empty(model.NoticesFor(new UpdateCheckResult { Latest = "1.0.0" }));

        model.SkipVersion(notice);
        Assert.DoesNotContain(UpdateNoticeModel.ForProduct("1.0.0").NoticesFor(Both), n => n.Kind == UpdateNoticeKind.NewVersion);
        Assert.Single(model.NoticesFor(new UpdateCheckResult { Latest = "1.2.0" }), n => n.Kind == UpdateNoticeKind.NewVersion);
    }

    [Fact]
    public async Task Messages_off_give_no_notices_and_ask_nothing()
    {
        var model = Fresh();
        model.SetMessages(false, sync: true);
        Assert.Empty(model.NoticesFor(Both));
        Assert.Null(await model.CheckAsync());
        Assert.True(UpdateNoticeModel.ForProduct("1.0.0").MessagesOff);
    }

    [Fact]
    public void The_ratchet_reminder_waits_after_remind_me_later_and_stops_after_dont_show_again()
    {
        var model = Fresh();
        Assert.True(model.NoticesFor(Both).Single(n => n.Kind == UpdateNoticeKind.Ratchet).OfferAddToRatchet);
        model.ReminderShown();
        Assert.DoesNotContain(model.NoticesFor(Both), n => n.Kind == UpdateNoticeKind.Ratchet);

        model = Fresh();
        model.DontShowReminderAgain();
        Assert.DoesNotContain(UpdateNoticeModel.ForProduct("1.0.0").NoticesFor(Both), n => n.Kind == UpdateNoticeKind.Ratchet);
    }
}
