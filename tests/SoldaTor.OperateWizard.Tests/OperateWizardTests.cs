using SoldaTor.OperateWizard.KeyboardNavigation;
using SoldaTor.OperateWizard.Search;
using SoldaTor.OperateWizard.State;
using SoldaTor.OperateWizard.Usage;
using Xunit;

namespace SoldaTor.OperateWizard.Tests;

public class OperateWizardTests
{
    [Theory]
    [InlineData("生成轴网")]
    [InlineData("shengchengzhouwang")]
    [InlineData("sczw")]
    public void SearchFindsCommandByNamePinyinAndInitials(string query)
    {
        using var fixture = new Fixture();
        Assert.Empty(fixture.Catalog.Errors);
        var buttons = fixture.Category.Groups.SelectMany(group => group.Buttons).ToList();
        new OperateWizardSearchIndex().Build(buttons);

        var found = buttons.Where(button => OperateWizardSearchIndex.Matches(button, query)).ToList();

        Assert.Equal("ShengChengZhouWang", Assert.Single(found).CommandId);
        Assert.True(new QuickCommandSearchMatcher(query).GetMatchRank(found[0], "轴网") >= 0);
    }

    [Fact]
    public void ExecutedCommandsFillRecentAndFrequentAndFavoritesPersist()
    {
        using var fixture = new Fixture();
        var navigation = new OperateWizardUserNavigationSession(fixture.Store, fixture.Catalog);
        var start = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
        Assert.True(navigation.RecordUsage("structure", "View", start, out _));
        Assert.True(navigation.RecordUsage("structure", "Help", start.AddMinutes(1), out _));
        Assert.True(navigation.RecordUsage("structure", "View", start.AddMinutes(2), out _));
        Assert.True(navigation.TrySetFavorite("structure", "Help", true, out _));

        var reloaded = new OperateWizardUserNavigationSession(fixture.Store, fixture.Catalog).GetCategory("structure");
        var policy = new OperateWizardUsagePolicy(fixture.Catalog.Defaults);

        Assert.Equal(new[] { "View", "Help" }, policy.GetRecent(fixture.Category, reloaded).Select(button => button.CommandId));
        Assert.Equal(new[] { "View" }, policy.GetFrequent(fixture.Category, reloaded, start.AddHours(1)).Select(button => button.CommandId));
        Assert.Equal(new[] { "Help" }, reloaded.FavoriteCommandIds);
    }

    [Fact]
    public void FavoriteBeyondQuickAccessLimitIsRejected()
    {
        using var fixture = new Fixture();
        var navigation = new OperateWizardUserNavigationSession(fixture.Store, fixture.Catalog);
        var commands = fixture.Category.CommandsById.Keys.ToList();
        var limit = fixture.Catalog.Defaults.QuickAccessLimit;
        foreach (var id in commands.Take(limit)) Assert.True(navigation.TrySetFavorite("structure", id, true, out _));

        Assert.False(navigation.TrySetFavorite("structure", commands[limit], true, out var error));
        Assert.NotNull(error);
        Assert.Equal(limit, navigation.GetCategory("structure").FavoriteCommandIds.Count);
    }

    [Fact]
    public void PositionKeysSelectGroupThenCommand()
    {
        using var fixture = new Fixture();
        var mapping = new OperateWizardPositionMappingSession(fixture.Catalog.KeyboardNavigation);
        mapping.SetTargets(fixture.Category.MainTasks, fixture.Category.Groups);
        var now = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);

        var main = mapping.Handle("2", now);
        Assert.Equal(PositionKeyActionKind.ExecuteCommand, main.Kind);
        Assert.Equal("PropertiesPalette", main.Command!.CommandId);

        Assert.Equal(PositionKeyActionKind.EnterGroup, mapping.Handle("Q", now).Kind);
        Assert.Equal("axis", mapping.CurrentGroup!.GroupId);
        var command = mapping.Handle("3", now.AddSeconds(1));
        Assert.Equal(PositionKeyActionKind.ExecuteCommand, command.Kind);
        Assert.Equal("ShengChengZhouWang", command.Command!.CommandId);
        Assert.False(mapping.HasSequence);
    }

    [Fact]
    public void PositionSequenceRejectsUnknownKeyAndExpires()
    {
        using var fixture = new Fixture();
        var mapping = new OperateWizardPositionMappingSession(fixture.Catalog.KeyboardNavigation);
        mapping.SetTargets(fixture.Category.MainTasks, fixture.Category.Groups);
        var now = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
        mapping.Handle("W", now);

        Assert.Equal(PositionKeyActionKind.Invalid, mapping.Handle("9", now).Kind);
        Assert.True(mapping.Expire(now + mapping.SequenceTimeout));
        Assert.Equal(PositionKeyActionKind.Expired, mapping.Handle("1", now + mapping.SequenceTimeout).Kind);
    }

    [Fact]
    public void SavedLayoutProfileIsAppliedToToolbars()
    {
        using var fixture = new Fixture();
        var toolbars = new GroupToolbarUserStateSession(fixture.Store);
        Assert.True(toolbars.RecordPlacement("structure", "axis", GroupToolbarPlacementAnchor.Top, 120, 8, out _));
        var profiles = new GroupToolbarLayoutProfileSession(fixture.Store);
        Assert.True(profiles.SaveNew(" 出图 ", new GroupToolbarLayoutSnapshot { Toolbars = toolbars.State.Toolbars }, out _));
        Assert.True(toolbars.RecordPlacement("structure", "axis", GroupToolbarPlacementAnchor.Left, 0, 300, out _));

        var saved = Assert.Single(new GroupToolbarLayoutProfileSession(fixture.Store).GetProfiles());
        Assert.Equal("出图", saved.Name);
        Assert.True(toolbars.RecordLayout(saved.Layout.Toolbars, true, out _));

        Assert.True(toolbars.TryGet("structure", "axis", out var entry));
        Assert.Equal(GroupToolbarPlacementAnchor.Top, entry!.Anchor);
        Assert.Equal(120, entry.OffsetXDip);
        Assert.False(profiles.SaveNew("出图", new GroupToolbarLayoutSnapshot(), out _));
    }
}
