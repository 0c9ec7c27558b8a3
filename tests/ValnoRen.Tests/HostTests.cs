using System.Globalization;
using System.Resources;
using ValnoRen.Strings;

namespace ValnoRen.Tests;

/// <summary>The start and the data-folder loop: the host as Program joins it, orders in the folder, a bump applied to the stored order.</summary>
[Collection("host")]
public sealed class HostTests
{
    [Fact]
    public Task SignIn_StartsABoardThatHoldsTheSignedInUser_SignOutClearsIt() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(signIn: false);
        Assert.False(h.Host.Auth.Sessions.IsSignedIn);
        await h.SignInAsync();
        Assert.Equal(KdsHostHarness.Email, h.Ui.MySub);
        Assert.True(h.Host.HumanSignedIn);
        Assert.Equal("Cafe", Assert.Single(h.Ui.Locations).DisplayName);

        await h.Host.SignOutAsync();
        Assert.False(h.Host.HumanSignedIn);
        Assert.False(h.Host.Auth.Sessions.IsSignedIn);
        Assert.Null(h.Ui.MySub);
    });

    [Fact]
    public void StringTable_HasTextForEveryKey()
    {
        var table = new ResourceManager("ValnoRen.Strings.KdsStrings", typeof(KdsStrings).Assembly);
        var missing = KdsStrings.AllKeys.Where(k => string.IsNullOrWhiteSpace(table.GetString(k, CultureInfo.InvariantCulture)));
        Assert.Empty(missing);
        Assert.Matches("^[^{}]*Grill[^{}]*$", KdsStrings.WinStationSetOn("Grill"));
    }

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

    [Fact]
    public Task Bump_LeavesTheStoredItemsReady_AndTheTicketStaysBumpedAfterAReload() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h => h.PutOrder("o1", "in_progress", ("l1", "Steak", "preparing"), ("l2", "Fries", "preparing")));
        h.Board.BumpTicket(Assert.Single((await h.Until(ui => ui.Tickets.Count > 0)).Tickets));
        await h.Until(ui => ui.Tickets.Count == 0);
        await h.Until(_ => h.ReadOrder("o1")["items"]!.AsArray().All(i => (string?)i!["workflowStatus"] == "ready"));
        Assert.Equal("ready", (string?)h.ReadOrder("o1")["status"]);

        h.Board.RefreshOrders();
        await Task.Delay(300);
        await h.Until(ui => !ui.Loading);
        Assert.Empty(h.Ui.Tickets);
        Assert.Null(h.Ui.Toast);
        Assert.Equal("o1", Assert.Single(h.Ui.Recall).OrderId);
    });
}
