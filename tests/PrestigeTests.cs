/*
 * Checks the prestige leaderboard the plug-in extends: the card header's Experience and Exo Form
 * buttons and their chat commands, the merging of a board sent in numbered parts, the order of
 * board types, and the layout of a row. The wire format is flags, then '|'-separated sections of a
 * type followed by name and value pairs, then a trailer "!part/total".
 */
using System.Linq;
using Eclipse.Services;
using Eclipse.Services.CharacterMenu.Tabs;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Eclipse.Services.DataService;

namespace EclipseFixes.Tests;

[Collection("plugin")]
public class PrestigeTests
{
    private const string Card = "PrestigeTab/LeaderboardCard/";

    [Fact]
    public void LeaderboardCard_HasExperienceAndExoFormButtons()
    {
        Transform canvas = Host.Canvas();
        // Building the card adds the EF_ buttons to its header; Host.Click returns the chat lines
        // they send.
        new PrestigeTab(canvas).ShowLeaderboard("Experience");
        Assert.Equal("Experience", Host.Text(canvas, Card + "CardHeader/EF_BoardExperience/Label"));
        Assert.Contains("[chat] .prestige me experience", Host.Click(canvas, Card + "CardHeader/EF_BoardExperience"));
        Assert.Contains("[chat] .prestige me exo", Host.Click(canvas, Card + "CardHeader/EF_BoardExoForm"));
    }

    [Fact]
    public void Leaderboard_PartsAreMergedAndTheOrderHoldsEveryPrestigeType()
    {
        // Parts 1/2 and 2/2 merge into one set of boards, while the order still lists every type
        // in PrestigeTypeOrder.All.
        ParsePrestigeLeaderboardData("true,true|Experience,Alice,40,Bob,25|!1/2");
        ParsePrestigeLeaderboardData("true,true|RogueLegacy,Dave,7|!2/2");
        Assert.Equal(new[] { "Alice", "Bob" }, _prestigeLeaderboards["Experience"].Select(e => e.Name));
        Assert.Equal("Dave", Assert.Single(_prestigeLeaderboards["RogueLegacy"]).Name);
        Assert.Equal(PrestigeTypeOrder.All, _prestigeLeaderboardOrder);

        // A single 1/1 part replaces the boards; the empty-named ",,3" entry is skipped, leaving
        // Carol and Bob.
        ParsePrestigeLeaderboardData("true,true|RogueLegacy,Dave,7|SwordExpertise,Carol,12,,3,Bob,9|!1/1");
        Assert.Equal(new[] { "Carol", "Bob" }, _prestigeLeaderboards["SwordExpertise"].Select(e => e.Name));
        Assert.Equal(new[] { "Experience", "Exo", "RogueLegacy", "SwordExpertise", "AxeExpertise" }, _prestigeLeaderboardOrder.Take(5));
        // Same members as All: the order is rearranged or kept, never grown or shrunk, by known
        // types.
        Assert.Equal(PrestigeTypeOrder.All.Order(), _prestigeLeaderboardOrder.Order());
    }

    [Fact]
    public void Leaderboard_AFirstPartRestartsPresentTypesKeepTheirPlaceAndDisabledBoardsAreLeft()
    {
        ParsePrestigeLeaderboardData("true,true|Experience,Alice,40|!1/2");
        // A second part numbered 1 restarts the merge, so Experience from the first part is gone.
        ParsePrestigeLeaderboardData("true,true|SwordExpertise,Carol,12|!1/2");
        ParsePrestigeLeaderboardData("true,true|Custom,Eve,3,,5,Zed,0|!2/2");
        Assert.Equal(new[] { "SwordExpertise", "Custom" }, _prestigeLeaderboards.Keys);
        Assert.Equal("Eve", Assert.Single(_prestigeLeaderboards["Custom"]).Name);
        // An unknown type such as Custom is appended after the known order.
        Assert.Equal(PrestigeTypeOrder.All.Append("Custom"), _prestigeLeaderboardOrder);

        // With the first flag false, the order becomes only Experience.
        ParsePrestigeLeaderboardData("false,true|Experience,Alice,40|!1/1");
        Assert.Equal(new[] { "Experience" }, _prestigeLeaderboardOrder);
    }

    [Fact]
    public void LeaderboardRow_RankNameAndValueArePinnedLeftMiddleRight()
    {
        ParsePrestigeLeaderboardData("true,true|Experience,Alice,40|!1/1");
        Transform canvas = Host.Canvas();
        new PrestigeTab(canvas).ShowLeaderboard("Experience");
        // Rank, name and value are the row's first three children, in that order.
        Transform row = Host.Find(canvas, Card + "Rows/PrestigeRow");
        var (rank, name, value) = ((RectTransform)row.GetChild(0), (RectTransform)row.GetChild(1), (RectTransform)row.GetChild(2));
        Assert.Equal(new Vector2(0f, 0.5f), rank.anchorMin);
        Assert.Equal(new Vector2(10f, 0f), rank.anchoredPosition);
        // Name stretches across the row, 42 in from the left and 76 in from the right, 20 high.
        Assert.Equal(new Vector2(42f, -10f), name.offsetMin);
        Assert.Equal(new Vector2(-76f, 10f), name.offsetMax);
        Assert.Equal(new Vector2(1f, 0.5f), value.anchorMax);
        Assert.Equal(new Vector2(-10f, 0f), value.anchoredPosition);
        // Value is pinned by its anchors, so any layout group on the row must not move it.
        Assert.True(value.GetComponent<LayoutElement>().ignoreLayout);
    }
}
