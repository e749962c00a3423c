/*
 * Covers saved-host search, the explorer tree index with collapse and paging, favourites and
 * recent hosts kept as JSON, and the scope key that ties that state to a server and workspace.
 * Each test builds a small workspace with Fx and reads results through the public views.
 */
using Dravonor.Core;

namespace Dravonor.Tests.Core;

public class HostFindingTests
{
    [Fact]
    public void SavedHostSearchMatchesEveryTermRanksNameMatchesFirstAndFiltersProtocol()
    {
        HostGroup prod = Fx.Group("Prod"), web = Fx.Group("Web", prod);
        var cred = Fx.Pw();
        var bastion = Fx.Ssh("bastion", cred: cred);
        var workspace = Fx.Ws([prod, web], [Fx.Ssh("api", group: web.Id, jump: bastion.Id), Fx.Ssh("web", group: web.Id), bastion, Fx.Rdp("webdesk")], [cred]);
        var search = new SavedHostSearch(workspace);

        // "web" hits the names web and webdesk. It hits api only through its group path Prod /
        // Web, so api ranks last.
        var found = search.Find(" web ");
        Assert.Equal(["web", "webdesk", "api"], found.Select(m => m.Name));
        // The route names the jump host and its address:port.
        Assert.Equal(("Prod / Web", "Via bastion (bastion.example:22)"), (found[2].GroupPath, found[2].Route));
        // Every term must match: prod through the group path and API through the name. The host
        // web fails the second term.
        Assert.Equal(["api"], search.Find("prod API").Select(m => m.Name));
        Assert.Equal(["webdesk"], search.Find("", ConnectionProtocol.Rdp).Select(m => m.Name));
        // 201 characters is one over the accepted query length.
        Assert.Throws<ArgumentException>(() => search.Find(new string('x', 201)));
        // A protocol value outside the enum is refused.
        Assert.Throws<ArgumentException>(() => search.Find("", (ConnectionProtocol)9));
    }

    [Fact]
    public void ExplorerListsFoldersBeforeHostsShowsAncestorsOfMatchesAndHidesCollapsedFolders()
    {
        HostGroup prod = Fx.Group("Prod"), web = Fx.Group("web", prod), lab = Fx.Group("Lab");
        Host api = Fx.Ssh("api", group: web.Id), top = Fx.Ssh("top", group: prod.Id), root = Fx.Rdp("desk");
        var index = new HostExplorerIndex(Fx.Ws([prod, web, lab], [api, top, root]));

        var all = index.Filter(null, new HashSet<Guid>());
        // Folders come before hosts at each level: Lab and Prod, then inside Prod the folder web
        // before the host top, with root hosts last.
        Assert.Equal(["Lab", "Prod", "web", "api", "top", "desk"], all.Page(0).Select(Name));
        Assert.Equal([0, 0, 1, 2, 1, 0], all.Page(0).Select(r => r.Depth));
        // Collapsing Prod hides everything beneath it.
        Assert.Equal(["Lab", "Prod", "desk"], index.Filter("", new HashSet<Guid> { prod.Id }).Page(0).Select(Name));
        var search = index.Filter("API", new HashSet<Guid> { prod.Id });
        // A search shows ancestors of matching hosts even inside collapsed folders.
        Assert.Equal(["Prod", "web", "api"], search.Page(0).Select(Name));
        Assert.Equal((1, 1), (search.MatchingHosts, search.VisibleHosts));
        // The folder web matches, so its host api is listed. top in Prod is not.
        Assert.Equal(["web", "api"], index.Filter("WEB", new HashSet<Guid>()).Page(0).Skip(1).Select(Name));
        Assert.Equal(new HashSet<Guid> { api.Id, top.Id }, index.SshHostIds);
        // A parent cycle between Prod and web is rejected.
        Assert.Throws<ArgumentException>(() => new HostExplorerIndex(Fx.Ws([prod with { ParentId = web.Id }, web])));
        // A host whose group is not in the workspace is rejected.
        Assert.Throws<ArgumentException>(() => new HostExplorerIndex(Fx.Ws([], [api])));
    }

    [Fact]
    public void ExplorerPagesHoldTwoHundredRowsAndClampThePage()
    {
        var view = new HostExplorerIndex(Fx.Ws(hosts: Enumerable.Range(0, 401).Select(i => Fx.Ssh($"h{i:000}")))).Filter(null, new HashSet<Guid>());
        // 401 rows at 200 per page make 3 pages, so page 99 clamps to index 2.
        Assert.Equal((3, 2), (view.PageCount, view.ClampPage(99)));
        // Page clamps as well, and the last page holds only the 401st host.
        Assert.Equal("h400", Name(Assert.Single(view.Page(99))));
    }

    /// <summary>
    /// Group rows carry Group. Host rows carry Host instead.
    /// </summary>
    static string Name(HostExplorerRow row) => row.Group?.Name ?? row.Host!.Name;

    [Fact]
    public void NavigationStateRoundTripsFavouritesAndRecentHostsAsJson()
    {
        var ids = Enumerable.Range(0, 25).Select(_ => Guid.NewGuid()).ToArray();
        var state = HostNavigationState.Load(null, ids);
        state.ToggleFavorite(ids[0]); state.ToggleFavorite(ids[1]); state.ToggleFavorite(ids[0]);
        foreach (var id in ids) state.RecordConnected(id);
        // Recent is most recent first and capped at 20. Re-recording ids[10] moves it to the
        // front, and the oldest, ids[0] through ids[4], fall off.
        state.RecordConnected(ids[10]);

        var again = HostNavigationState.Load(state.Serialize(), ids);
        Assert.Equal([ids[1]], again.Favorites);
        Assert.Equal(20, again.Recent.Count);
        Assert.Equal([ids[10], ids[24], ids[23]], again.Recent.Take(3));
        Assert.DoesNotContain(ids[4], again.Recent);

        // The second argument is the set of known hosts. Unknown favourites and recents are
        // dropped on load.
        var pruned = HostNavigationState.Load(state.Serialize(), ids.Skip(2).Where(id => id != ids[10]));
        Assert.Empty(pruned.Favorites);
        Assert.Equal(ids[24], pruned.Recent[0]);
        // Prune keeps only the given ids and also narrows the known set, so ids[24] can no longer
        // be made a favourite.
        pruned.Prune([ids[23]]);
        Assert.Equal([ids[23]], pruned.Recent);
        Assert.Throws<ArgumentException>(() => pruned.ToggleFavorite(ids[24]));
        // Malformed JSON yields an empty state instead of throwing.
        Assert.Empty(HostNavigationState.Load("{not json", ids).Recent);
    }

    [Fact]
    public void ScopeKeyIgnoresTrailingSlashAndRefusesNonHttpsServers()
    {
        var id = Guid.NewGuid();
        // Host case and a trailing slash do not change the key, but the path does.
        Assert.Equal(HostNavigationState.ScopeKey(new("https://vault.example/team/"), id), HostNavigationState.ScopeKey(new("https://VAULT.example/team"), id));
        Assert.NotEqual(HostNavigationState.ScopeKey(new("https://vault.example/team"), id), HostNavigationState.ScopeKey(new("https://vault.example/other"), id));
        Assert.Throws<ArgumentException>(() => HostNavigationState.ScopeKey(new("http://vault.example"), id));
        // Plain http, addresses carrying user info and an empty workspace Guid are refused.
        Assert.Throws<ArgumentException>(() => HostNavigationState.ScopeKey(new("https://user@vault.example"), id));
        Assert.Throws<ArgumentException>(() => HostNavigationState.ScopeKey(new("https://vault.example"), Guid.Empty));
    }
}
