using ValnoRen.Kitchen;

namespace ValnoRen.Tests;

/// <summary>The start and the data-folder loop: the host as Program joins it, and orders in the folder become tickets.</summary>
[Collection("host")]
public sealed class HostTests
{
    [Fact]
    public Task SignIn_StartsABoardThatHoldsTheSignedInUser_SignOutClearsIt_AndKeepsThisDevicesChoices() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(signIn: false);
        await h.SignInAsync();
        Assert.Equal(KdsHostHarness.Email, h.Ui.MySub);
        Assert.Equal("Cafe", Assert.Single(h.Ui.Locations).DisplayName);
        var sound = new KitchenSoundPrefs { NewChime = false, LateAlert = true, Volume = 40, RingMode = KitchenRingMode.Continuous };
        h.Board.SetSoundPrefs(sound);
        h.Board.DismissSchemeNotice();

        await h.Host.SignOutAsync();
        Assert.False(h.Host.HumanSignedIn);
        Assert.Null(h.Ui.MySub);
        // The sound choices and the dismissed notice stay as the prefs file holds them, through the next sign-in too.
        await h.SignInAsync();
        Assert.Equal((sound, true), (h.Ui.Sound, h.Ui.SchemeNoticeDismissed));
        Assert.Equal(h.Host.Prefs.Load().Sound, h.Ui.Sound);
    });

    [Fact]
    public Task OpenOrderInTheFolder_IsATicket_AClosedOneIsNot() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h =>
        {
            h.PutOrder("o1", "new", ("l1", "Soup", "queued"));
            h.PutOrder("o2", "paid", ("l1", "Tea", "ready"));
        });
        var ticket = Assert.Single((await h.Until(ui => ui.Tickets.Count > 0)).Tickets);
        Assert.Equal(("o1", "Soup"), (ticket.OrderId, Assert.Single(ticket.Items).Name));
    });
}
